/*
 * Runs whole reports: a design workbook gets an InsertionBlock, its template is stored in it and
 * its markers applied, then ReportRunner builds a new workbook from a catalog of Ventes, Objectifs
 * and the failing Panne. The tests cover one written row per record in either direction, formulas,
 * constants and formats that follow the rows, an empty result that deletes or blanks its row, sign
 * inversion and per-record styles, two blocks on one sheet keeping their places, reported errors,
 * and formulas recalculated once a source arrives.
 */
using DevExpress.Spreadsheet;
using TalsaVel.Data;
using TalsaVel.Engine;
using TalsaVel.Functions;
using TalsaVel.Model;

namespace TalsaVel.Tests;

public class ReportRunTests
{
    /// <summary>
    /// Two records, so a block fed from this grows by one row.
    /// </summary>
    private static readonly Vente[] Deux = [new("Nord", "Pommes", 10), new("Sud", "Poires", 20.5)];

    /// <summary>
    /// Ventes gets each test's records, Objectifs always the four shared ones, and Panne fails when
    /// read.
    /// </summary>
    private static ReportSourceCatalog Catalogue(params Vente[] ventes) => new ReportSourceCatalog()
        .Add(Aide.Source("Ventes", ventes)).Add(Aide.Source("Objectifs", Aide.Ventes)).Add(Aide.Panne("Panne"));

    /// <summary>Une conception neuve et son bloc : la région en A2, le montant en B2.</summary>
    private static (Workbook Conception, Worksheet Feuille, InsertionBlock Bloc) Conception(Action<InsertionBlock>? regler = null)
    {
        var design = new Workbook();
        var bloc = new InsertionBlock
        {
            Sheet = "Sheet1", Row = 1, Column = 0, Source = "Ventes",
            Fields = { new ReportField { Property = "Region" }, new ReportField { Property = "Montant", Offset = 1 } },
        };
        regler?.Invoke(bloc);
        return (design, design.Worksheets[0], bloc);
    }

    /// <summary>
    /// The template must be written into the design and its markers applied before RunAsync reads
    /// it; the runner returns a separate workbook, so the design is unchanged afterwards.
    /// </summary>
    private static Task<(IWorkbook Source, RunReport Report)> Executer(Workbook design, ReportSourceCatalog catalogue, params InsertionBlock[] blocs)
    {
        var modele = new ReportTemplate();
        modele.Blocks.AddRange(blocs);
        TemplateStore.Write(design, modele);
        TemplateMarkers.Apply(design, modele);
        return new ReportRunner(catalogue).RunAsync(design);
    }

    [Theory]
    [InlineData(InsertDirection.Rows)]
    [InlineData(InsertDirection.Columns)]
    public async Task Un_bloc_remplit_une_ligne_par_enregistrement(InsertDirection sens)
    {
        // (i, k) : i-ème ligne du bloc, k-ième champ ; transposé quand le bloc avance en colonnes.
        (int R, int C) P(int i, int k) => sens == InsertDirection.Rows ? (i, k) : (k, i);
        // A1(1, 1) is B2 in both directions; A1(2, 1) is B3 for Rows and C2 for Columns.
        string A1(int i, int k) => InsertionBlock.ColumnName(P(i, k).C) + (P(i, k).R + 1);
        Cell Cel(Worksheet w, int i, int k) => w.Cells[P(i, k).R, P(i, k).C];
        // The block starts at P(1, 0): A2 for Rows, B1 for Columns.
        var (design, ws, bloc) = Conception(b => (b.Row, b.Column, b.Direction) = (P(1, 0).R, P(1, 0).C, sens));
        // A header before the block, then on the block's line a number format on the amount, a
        // formula doubling it, a constant after the fields, and a total two lines below over the
        // block's line and the next.
        Cel(ws, 0, 0).SetValue("Région");
        Cel(ws, 1, 1).NumberFormat = "0.00";
        Cel(ws, 1, 2).FormulaInvariant = $"={A1(1, 1)}*2";
        Cel(ws, 1, 3).SetValue("pce");
        Cel(ws, 3, 1).FormulaInvariant = $"=SUM({A1(1, 1)}:{A1(2, 1)})";

        var (book, report) = await Executer(design, Catalogue(Deux), bloc);

        Assert.True(report.Ok, string.Join("; ", report.Errors));
        // One block ran and wrote two records.
        Assert.Equal((1, 2), (report.BlocksRun, report.RowsWritten));
        var sheet = Assert.Single(book.Worksheets);
        Assert.Equal(["Région", "Nord", "Sud"], new[] { 0, 1, 2 }.Select(i => Cel(sheet, i, 0).Value.TextValue));
        Assert.Equal(20.5, Cel(sheet, 2, 1).Value.NumericValue);
        // Sud's 20.5 doubled by the copied formula gives 41.
        Assert.Equal(41, Cel(sheet, 2, 2).Value.NumericValue);
        Assert.Equal(["pce", "pce"], new[] { 1, 2 }.Select(i => Cel(sheet, i, 3).Value.TextValue));
        Assert.Equal(30.5, Cel(sheet, 4, 1).Value.NumericValue);
        // The amount's number format from the design reaches the added record's cell.
        Assert.Equal("0.00", Aide.Npoi(book).Style(P(2, 1).R, P(2, 1).C).GetDataFormatString());
        // La conception n'a pas bougé : toujours son marqueur et son modèle.
        Assert.Equal("Region", Cel(design.Worksheets[0], 1, 0).Value.TextValue);
        Assert.Single(TemplateStore.Read(design).Blocks);
    }

    [Fact]
    public async Task Sans_enregistrement_la_ligne_est_supprimee_ou_videe()
    {
        // The same empty block is run once with RemoveWhenEmpty and once without; no record has
        // the region Ouest.
        foreach (var supprimer in new[] { true, false })
        {
            var (design, ws, bloc) = Conception(b => (b.Filter, b.RemoveWhenEmpty) = ("[Region] = 'Ouest'", supprimer));
            ws.Cells[1, 2].FormulaInvariant = "=1+1";
            ws.Cells[2, 0].SetValue("Après");

            var (book, report) = await Executer(design, Catalogue(Deux), bloc);

            Assert.True(report.Ok);
            var cellules = book.Worksheets[0].Cells;
            Assert.Contains(supprimer ? "ligne supprimée" : "ligne laissée vide", Assert.Single(report.Notes));
            if (supprimer)
                Assert.Equal("Après", cellules[1, 0].Value.TextValue);
            else
            {
                // The row was kept: its fields are blank, its formula still gives 2, and Après did
                // not move.
                Assert.True(cellules[1, 0].Value.IsEmpty);
                Assert.Equal(2, cellules[1, 2].Value.NumericValue);
                Assert.Equal("Après", cellules[2, 0].Value.TextValue);
            }
        }
    }

    [Fact]
    public async Task Le_signe_s_inverse_et_chaque_ligne_prend_la_charte_de_sa_propriete_de_style()
    {
        // InvertSign negates the numbers, and StyleProperty names the record property that holds
        // each row's style text.
        var (design, _, bloc) = Conception(b => (b.InvertSign, b.StyleProperty) = (true, "Style"));
        bloc.Fields[1].NumberFormat = "0.0";

        var (book, _) = await Executer(design, Catalogue(new("Nord", "Pommes", 10, Style: "gras=1;fond=#FF0000;retrait=2"), new("Sud", "Poires", -3)), bloc);

        var cellules = book.Worksheets[0].Cells;
        Assert.Equal("Nord", cellules[1, 0].Value.TextValue);
        // 10 becomes -10 and -3 becomes 3.
        Assert.Equal([-10.0, 3], new[] { 1, 2 }.Select(r => cellules[r, 1].Value.NumericValue));
        var styles = Aide.Npoi(book);
        // Nord's style makes both of its cells bold with a red fill; Sud has no style, so its
        // cells stay plain.
        Assert.Equal([true, true, false], new[] { (1, 0), (1, 1), (2, 0) }.Select(p => styles.Style(p.Item1, p.Item2).GetFont().IsBold));
        Assert.Equal(["FF0000", "FF0000", null], new[] { (1, 0), (1, 1), (2, 0) }.Select(p => styles.Fond(p.Item1, p.Item2)));
        // The indent of 2 reaches only the block's first column.
        Assert.Equal([2, 0], new[] { 0, 1 }.Select(c => (int)styles.Style(1, c).Indention));
        // The field's NumberFormat applies to the amounts written.
        Assert.Equal("0.0", styles.Style(2, 1).GetDataFormatString());
    }

    [Fact]
    public async Task Deux_blocs_d_une_feuille_gardent_leur_place_quand_l_un_grandit()
    {
        // Top block at row 2 with two records, Entre at row 3, and a bottom block at row 4 reading
        // the two Nord products of Objectifs.
        var (design, ws, haut) = Conception();
        ws.Cells[2, 0].SetValue("Entre");
        var bas = new InsertionBlock { Sheet = "Sheet1", Row = 3, Source = "Objectifs", Filter = "[Region] = 'Nord'", Fields = { new ReportField { Property = "Produit" } } };

        var (book, _) = await Executer(design, Catalogue(Deux), haut, bas);

        // The top block grew by one row, so Entre and the bottom block each moved down one row.
        Assert.Equal(["Nord", "Sud", "Entre", "Pommes", "Prunes"], Enumerable.Range(1, 5).Select(r => book.Worksheets[0].Cells[r, 0].Value.TextValue));

        // En colonnes : le bloc du bas grandit vers la droite et pousse celui d'au-dessus, plus à droite.
        (design, ws, var gauche) = Conception(b => (b.Row, b.Direction) = (3, InsertDirection.Columns));
        ws.Cells[1, 1].SetValue("Entre");
        var droite = new InsertionBlock { Sheet = "Sheet1", Row = 1, Column = 2, Direction = InsertDirection.Columns, Source = "Objectifs", Filter = "[Region] = 'Nord'", Fields = { new ReportField { Property = "Produit" } } };

        (book, _) = await Executer(design, Catalogue(Deux), gauche, droite);

        // The left block grew by one column, pushing Entre from column B to C and the right block
        // from C to D, where its two products now sit.
        Assert.Equal(["Entre", "Pommes", "Prunes"], Enumerable.Range(2, 3).Select(c => book.Worksheets[0].Cells[1, c].Value.TextValue));
        // The left block's two regions stay in columns A and B of row 4.
        Assert.Equal(["Nord", "Sud"], Enumerable.Range(0, 2).Select(c => book.Worksheets[0].Cells[3, c].Value.TextValue));
    }

    [Fact]
    public async Task Une_feuille_absente_et_une_source_en_echec_sont_rapportees()
    {
        // One block reads the failing source; a second block targets a sheet that does not exist.
        var (design, ws, bloc) = Conception(b => b.Source = "Panne");
        ws.Cells[2, 0].SetValue("Après");
        var perdu = new InsertionBlock { Sheet = "Absente", Source = "Ventes", Fields = { new ReportField { Property = "Region" } } };

        var (book, report) = await Executer(design, Catalogue(Deux), bloc, perdu);

        Assert.Equal(["Source « Panne » : base hors ligne", "Feuille « Absente » introuvable — 1 bloc(s) ignoré(s)."], report.Errors);
        // Le bloc dont la source a échoué suit la règle du bloc vide.
        Assert.Equal("Après", book.Worksheets[0].Cells[1, 0].Value.TextValue);
    }

    [Fact]
    public async Task Les_formules_qui_attendent_une_source_sont_recalculees_quand_elle_arrive()
    {
        // The registry is installed on the design itself, and a formula in A6 needs Objectifs,
        // which has not been read yet.
        var catalogue = Catalogue(Deux);
        var registre = new CustomFunctionRegistry(() => new Tableaux(), () => catalogue);
        var (design, ws, bloc) = Conception();
        registre.Install(design);
        ws.Cells[5, 0].FormulaInvariant = "=SommeAvecConditions(\"Objectifs\",\"[Montant]\")";
        TemplateStore.Write(design, new ReportTemplate { Blocks = { bloc } });

        // Passing the registry's Install and Sources lets the runner put the functions into the
        // result and load the sources that its formulas wait for.
        var (book, _) = await new ReportRunner(catalogue).RunAsync(design, registre.Install, registre.Sources);

        // The block grew by one row, so the formula is now in A7; it gives the four Objectifs
        // amounts added up, 65.5.
        Assert.Equal(65.5, book.Worksheets[0].Cells[6, 0].Value.NumericValue);
    }
}
