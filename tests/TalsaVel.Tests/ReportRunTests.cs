using DevExpress.Spreadsheet;
using TalsaVel.Data;
using TalsaVel.Engine;
using TalsaVel.Model;

namespace TalsaVel.Tests;

public class ReportRunTests
{
    public sealed record Vente(string Region, string Produit, double Montant);

    [Fact]
    public async Task Un_bloc_remplit_une_ligne_par_enregistrement()
    {
        var ventes = new[] { new Vente("Nord", "Pommes", 10), new Vente("Sud", "Poires", 20.5) };
        var catalog = new ReportSourceCatalog().Add(new ObjectReportSource<Vente>("Ventes", "Ventes",
            _ => Task.FromResult<IReadOnlyList<Vente>>(ventes)));

        var design = new Workbook();
        var ws = design.Worksheets[0];
        ws.Cells[0, 0].SetValue("Région");
        ws.Cells[3, 1].FormulaInvariant = "=SUM(B2:B3)";
        var bloc = new InsertionBlock
        {
            Sheet = ws.Name, Row = 1, Column = 0, Source = "Ventes",
            Fields = { new ReportField { Property = "Region" }, new ReportField { Property = "Montant", Offset = 1 } },
        };
        TemplateStore.Write(design, new ReportTemplate { Blocks = { bloc } });

        var (book, report) = await new ReportRunner(catalog).RunAsync(design);

        Assert.True(report.Ok, string.Join("; ", report.Errors));
        var sheet = Assert.Single(book.Worksheets);
        Assert.Equal("Région", sheet.Cells[0, 0].Value.TextValue);
        Assert.Equal("Nord", sheet.Cells[1, 0].Value.TextValue);
        Assert.Equal("Sud", sheet.Cells[2, 0].Value.TextValue);
        Assert.Equal(20.5, sheet.Cells[2, 1].Value.NumericValue);
        Assert.Equal(30.5, sheet.Cells[4, 1].Value.NumericValue);
    }
}
