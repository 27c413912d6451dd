// Exemple : la bibliothèque n'a pas de démarrage propre, c'est l'hôte qui crée ses classes. Ce programme
// tient le rôle de l'hôte : un catalogue, un modèle posé comme le designer le pose, une exécution, les
// exports Excel et PDF.
using DevExpress.Spreadsheet;
using TalsaVel.Data;
using TalsaVel.Engine;
using TalsaVel.Functions;
using TalsaVel.Model;

var dossier = args.Length > 0 ? args[0] : "sortie";
Directory.CreateDirectory(dossier);

// 1. Le catalogue : une source objet de quelques ventes.
Vente[] ventes =
[
    new("Nord", "Pommes", 120), new("Sud", "Poires", 80), new("Nord", "Poires", 45.5), new("Est", "Pommes", 60),
];
var catalogue = new ReportSourceCatalog().Add(new ObjectReportSource<Vente>(
    "Ventes", "Ventes de l'année", _ => Task.FromResult<IReadOnlyList<Vente>>(ventes)));

// 2. Le modèle : un en-tête, un bloc des ventes par région, un total dessous, une somme conditionnelle.
var modele = new Workbook();
var feuille = modele.Worksheets[0];
feuille.Cells[0, 0].SetValue("Région");
feuille.Cells[0, 1].SetValue("Montant");
feuille.Cells[3, 0].SetValue("Total");
feuille.Cells[3, 1].FormulaInvariant = "=SUM(B2:B3)";
feuille.Cells[4, 0].SetValue("Dont Nord");
feuille.Cells[4, 1].FormulaInvariant = "=SommeAvecConditions(\"Ventes\", \"[Montant]\", \"[Region] = 'Nord'\")";
var gabarit = new ReportTemplate
{
    Blocks =
    {
        new InsertionBlock
        {
            Title = "Ventes par région", Sheet = feuille.Name, Row = 1, Column = 0, Source = "Ventes", GroupBy = "[Region]",
            Fields =
            {
                new ReportField { Property = "Region", Display = "Région" },
                new ReportField { Property = "Montant", Offset = 1, Aggregate = Aggregate.Sum, NumberFormat = "#,##0.00" },
            },
        },
    },
};
TemplateMarkers.Apply(modele, gabarit);
TemplateStore.Write(modele, gabarit);
modele.SaveDocument(Path.Combine(dossier, "modele.xlsx"), DocumentFormat.Xlsx);

// 3. L'exécution, comme un hôte la lance, depuis le modèle enregistré.
var conception = new Workbook();
using (var fichier = File.OpenRead(Path.Combine(dossier, "modele.xlsx")))
    conception.LoadDocument(fichier, DocumentFormat.Xlsx);
var registre = new CustomFunctionRegistry(static () => NoDashboardValues.Instance, () => catalogue);
var (rapport, detail) = await new ReportRunner(catalogue).RunAsync(conception, registre.Install, registre.Sources);
var figees = ReportExporter.SaveAsExcel(rapport, Path.Combine(dossier, "rapport.xlsx"), registre.Names);
ReportExporter.SaveAsPdf(rapport, Path.Combine(dossier, "rapport.pdf"));

// 4. Ce que l'exécution a fait.
Console.WriteLine($"{detail.BlocksRun} bloc(s) exécuté(s), {detail.RowsWritten} ligne(s) écrite(s).");
foreach (var erreur in detail.Errors) Console.WriteLine("Erreur : " + erreur);
foreach (var note in detail.Notes) Console.WriteLine("Note : " + note);
Console.WriteLine($"{figees} formule(s) figée(s) ; fichiers écrits dans {Path.GetFullPath(dossier)}.");

public sealed record Vente(string Region, string Produit, double Montant);
