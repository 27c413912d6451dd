/*
 * Checks that TemplateStore keeps a ReportTemplate as JSON in a hidden sheet that survives an xlsx
 * round trip, splits a long JSON over several cells, and reads unreadable JSON as an empty
 * template. Each pair of templates is compared by their serialized JSON.
 */
using System.Text.Json;
using DevExpress.Spreadsheet;
using TalsaVel.Engine;
using TalsaVel.Model;

namespace TalsaVel.Tests;

public class TemplateStoreTests
{
    /// <summary>
    /// Only the filter varies between the templates built here, so its length sets the size of the
    /// JSON.
    /// </summary>
    private static ReportTemplate Modele(string filtre) => new()
    {
        Blocks =
        {
            new InsertionBlock
            {
                Sheet = "Sheet1", Row = 2, Column = 1, Direction = InsertDirection.Columns, Source = "Ventes",
                Filter = filtre, MaxLevel = 2, InvertSign = true, RemoveWhenEmpty = false,
                Fields = { new ReportField { Property = "Montant", Offset = 1, Aggregate = Aggregate.Sum, NumberFormat = "0.00" } },
            },
        },
    };

    [Fact]
    public void Le_modele_se_relit_apres_un_enregistrement_xlsx_dans_une_feuille_masquee()
    {
        var wb = new Workbook();
        var modele = Modele("[Montant] > 2");

        TemplateStore.Write(wb, modele);
        var relu = Aide.Recharger(wb);

        Assert.Equal(JsonSerializer.Serialize(modele), JsonSerializer.Serialize(TemplateStore.Read(relu)));
        // ReportSheets leaves out the store sheet, so only Sheet1 is listed, while the store sheet
        // at index 1 is hidden.
        Assert.Equal(["Sheet1"], TemplateStore.ReportSheets(relu).Select(w => w.Name));
        Assert.True(Aide.Npoi(wb).IsSheetHidden(1));
    }

    [Fact]
    public void Un_modele_long_occupe_plusieurs_cellules_et_se_reecrit_plus_court()
    {
        var wb = new Workbook();
        // 70,000 characters is more than one Excel cell can hold (32,767), so the JSON has to span
        // several cells.
        var long_ = Modele($"[Region] = '{new string('x', 70_000)}'");

        TemplateStore.Write(wb, long_);
        Assert.Equal(JsonSerializer.Serialize(long_), JsonSerializer.Serialize(TemplateStore.Read(Aide.Recharger(wb))));

        var court = Modele("");
        // A shorter template written over the long one must read back alone, here without a
        // reload.
        TemplateStore.Write(wb, court);
        Assert.Equal(JsonSerializer.Serialize(court), JsonSerializer.Serialize(TemplateStore.Read(wb)));
    }

    [Fact]
    public void Un_JSON_illisible_se_lit_comme_un_modele_vide()
    {
        var wb = new Workbook();
        // A1 of the store sheet gets truncated JSON, which Read turns into an empty template
        // instead of throwing.
        wb.Worksheets.Add(TemplateStore.SheetName).Cells[0, 0].SetValue("{\"Blocks\": [ {");

        Assert.Empty(TemplateStore.Read(wb).Blocks);
    }
}
