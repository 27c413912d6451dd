using DevExpress.Spreadsheet;
using FillPattern = NPOI.SS.UserModel.FillPattern;
using NPOI.XSSF.UserModel;
using TalsaVel.Data;
using TalsaVel.Functions;

namespace TalsaVel.Tests;

public sealed record Vente(string Region, string Produit, double Montant, int Niveau = 0, string? Style = null);
public sealed record Article(string Code, int Num, string Libelle, double Prix);

/// <summary>Données et classeurs communs aux tests.</summary>
public static class Aide
{
    public static readonly Vente[] Ventes =
    [
        new("Nord", "Pommes", 10, 1), new("Sud", "Poires", 20.5, 2), new("Nord", "Prunes", 5, 3), new("Est", "Pommes", 30, 1),
    ];

    public static ObjectReportSource<T> Source<T>(string nom, params T[] lignes) where T : class
        => new(nom, nom, _ => Task.FromResult<IReadOnlyList<T>>(lignes));

    /// <summary>Une source dont la lecture échoue.</summary>
    public static ObjectReportSource<Vente> Panne(string nom)
        => new(nom, nom, _ => throw new InvalidOperationException("base hors ligne"));

    /// <summary>Le classeur tel qu'un autre outil le relit une fois enregistré en xlsx.</summary>
    public static XSSFWorkbook Npoi(IWorkbook wb)
    {
        var ms = new MemoryStream();
        wb.SaveDocument(ms, DocumentFormat.Xlsx);
        ms.Position = 0;
        return new XSSFWorkbook(ms);
    }

    public static IWorkbook Recharger(IWorkbook wb)
    {
        var ms = new MemoryStream();
        wb.SaveDocument(ms, DocumentFormat.Xlsx);
        ms.Position = 0;
        var copie = new Workbook();
        copie.LoadDocument(ms, DocumentFormat.Xlsx);
        return copie;
    }

    public static XSSFCellStyle Style(this XSSFWorkbook b, int r, int c)
        => (XSSFCellStyle)b.GetSheetAt(0).GetRow(r).GetCell(c).CellStyle;

    /// <summary>Teinte de fond en RRGGBB, null sans fond.</summary>
    public static string? Fond(this XSSFWorkbook b, int r, int c)
        => b.Style(r, c) is var s && s.FillPattern == FillPattern.NoFill ? null : Convert.ToHexString(s.FillForegroundXSSFColor.RGB);

    /// <summary>Un classeur où les fonctions de l'outil sont installées, une formule par ligne de la colonne A.</summary>
    public static IWorkbook Formules(CustomFunctionRegistry registre, params string[] formules)
    {
        var wb = new Workbook();
        registre.Install(wb);
        for (var i = 0; i < formules.Length; i++) wb.Worksheets[0].Cells[i, 0].FormulaInvariant = formules[i];
        wb.Calculate();
        return wb;
    }
}

/// <summary>Un seul tableau de bord : Budget, colonne Jan, rubrique Sud = 42.</summary>
public sealed class Tableaux : IDashboardValues
{
    public IReadOnlyList<string> Dashboards => ["Budget"];
    public IReadOnlyList<string> Columns(string dashboard) => ["Jan"];
    public IReadOnlyList<(string Key, string Label)> Rubrics(string dashboard) => [("Sud", "Sud")];
    public double? Value(string dashboard, string column, string rubric)
        => (dashboard, column, rubric) == ("Budget", "Jan", "Sud") ? 42 : null;
}
