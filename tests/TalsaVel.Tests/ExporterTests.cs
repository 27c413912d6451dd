/*
 * Checks that SaveAsExcel turns calls to the tool's own functions into their computed values,
 * whatever the letter case, while leaving other formulas in place and returning how many cells it
 * froze. The reloaded file still computes its SUM, and SaveAsPdf writes that result into a PDF.
 */
using System.Text;
using DevExpress.Spreadsheet;
using TalsaVel.Engine;
using TalsaVel.Functions;

namespace TalsaVel.Tests;

public class ExporterTests
{
    [Fact]
    public void SaveAsExcel_fige_les_fonctions_de_l_outil_et_garde_les_autres_formules()
    {
        var registre = new CustomFunctionRegistry(() => new Tableaux());
        var wb = Aide.Formules(registre,
            "=ValeurTableauDeBord(\"Budget\",\"Jan\",\"Sud\")",
            "=2*valeurtableaudebord(\"Budget\",\"Jan\",\"Sud\")",
            "=SUM(A1:A2)");
        var dossier = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var fichier = Path.Combine(dossier, "rapport.xlsx");

        // Rows 1 and 2 call ValeurTableauDeBord and count; the SUM in row 3 stays a formula.
        Assert.Equal(2, ReportExporter.SaveAsExcel(wb, fichier, registre.Names));

        var relu = new Workbook();
        using (var f = File.OpenRead(fichier)) relu.LoadDocument(f, DocumentFormat.Xlsx);
        relu.Calculate();
        var cellules = relu.Worksheets[0].Cells;
        Assert.Equal([false, false, true], new[] { 0, 1, 2 }.Select(r => cellules[r, 0].HasFormula));
        // After reloading, the SUM adds the frozen constants: 42 + 84 = 126.
        Assert.Equal([42.0, 84, 126], new[] { 0, 1, 2 }.Select(r => cellules[r, 0].Value.NumericValue));

        ReportExporter.SaveAsPdf(relu, Path.Combine(dossier, "rapport.pdf"));
        var pdf = File.ReadAllText(Path.Combine(dossier, "rapport.pdf"), Encoding.Latin1);
        Assert.StartsWith("%PDF", pdf);
        // The PDF is read as Latin-1 text to find the number written as a text operator.
        Assert.Contains("(126) Tj", pdf);
        Directory.Delete(dossier, true);
    }
}
