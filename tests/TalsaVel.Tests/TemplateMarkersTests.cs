/*
 * Checks that TemplateMarkers tints each block's anchor and field cells and writes labels into the
 * empty ones, and that Clear removes only the tint. Also checks that ReportTemplate.At finds a
 * block from any of its cells in either direction. Fill colours are read back through the view
 * that Aide.Npoi returns for the workbook.
 */
using DevExpress.Spreadsheet;
using TalsaVel.Engine;
using TalsaVel.Model;

namespace TalsaVel.Tests;

public class TemplateMarkersTests
{
    /// <summary>
    /// Expected hex fill colours of an anchor cell and of a field cell, in the form Fond reports
    /// them.
    /// </summary>
    private const string Ancre = "D2E8A8", Champ = "E8F3D4";

    [Fact]
    public void Apply_teinte_et_n_ecrit_que_dans_les_cellules_vides_puis_Clear_retire_la_teinte()
    {
        var wb = new Workbook();
        var ws = wb.Worksheets[0];
        // Pre-filled cells B2 and C2 show that Apply overwrites neither a value nor a formula.
        ws.Cells[1, 1].SetValue("Saisi");
        ws.Cells[1, 2].FormulaInvariant = "=1+1";
        var modele = new ReportTemplate
        {
            Blocks =
            {
                new InsertionBlock
                {
                    // Row 1, column 0 is A2, and the offsets run right along the row, so the
                    // fields fill A2 to D2.
                    Sheet = "Sheet1", Row = 1, Column = 0,
                    Fields =
                    {
                        new ReportField { Property = "Region" }, new ReportField { Property = "Montant", Offset = 1 },
                        new ReportField { Property = "X", Offset = 2 }, new ReportField { Property = "Produit", Display = "Article", Offset = 3 },
                    },
                },
                // Vertical, sans champ sur l'ancre (F5) : son champ est en F6.
                new InsertionBlock
                {
                    Sheet = "Sheet1", Row = 4, Column = 5, Direction = InsertDirection.Columns,
                    Fields = { new ReportField { Property = "Code", Offset = 1 } },
                },
            },
        };

        TemplateMarkers.Apply(wb, modele);

        // A label is Display when it is set, otherwise Property, so D2 reads Article, while B2
        // keeps Saisi.
        Assert.Equal(["Region", "Saisi", "Article"], new[] { (1, 0), (1, 1), (1, 3) }.Select(p => ws.Cells[p.Item1, p.Item2].Value.TextValue));
        Assert.Equal("=1+1", ws.Cells[1, 2].Formula);
        Assert.True(ws.Cells[4, 5].Value.IsEmpty);
        Assert.Equal("Code", ws.Cells[5, 5].Value.TextValue);
        var teint = Aide.Npoi(wb);
        // Every field cell is tinted whether or not it was filled, and the vertical anchor gets
        // the anchor colour even though no field writes there.
        Assert.Equal([Ancre, Champ, Champ, Champ, Ancre, Champ],
            new[] { (1, 0), (1, 1), (1, 2), (1, 3), (4, 5), (5, 5) }.Select(p => teint.Fond(p.Item1, p.Item2)));

        TemplateMarkers.Clear(wb, modele);

        var efface = Aide.Npoi(wb);
        Assert.All(new[] { (1, 0), (1, 1), (1, 2), (1, 3), (4, 5), (5, 5) }, p => Assert.Null(efface.Fond(p.Item1, p.Item2)));
        // Clear leaves the written labels in place.
        Assert.Equal("Region", ws.Cells[1, 0].Value.TextValue);
    }

    [Fact]
    public void At_trouve_un_bloc_par_n_importe_laquelle_de_ses_cellules_dans_les_deux_sens()
    {
        var enLigne = new InsertionBlock { Sheet = "Feuil", Row = 1, Column = 1, Fields = { new ReportField(), new ReportField { Offset = 2 } } };
        var enColonne = new InsertionBlock
        {
            Sheet = "Feuil", Row = 5, Column = 1, Direction = InsertDirection.Columns, Fields = { new ReportField { Offset = 1 } },
        };
        var modele = new ReportTemplate { Blocks = { enLigne, enColonne } };

        // Sheet names match regardless of case.
        Assert.Same(enLigne, modele.At("feuil", 1, 1));
        Assert.Same(enLigne, modele.At("Feuil", 1, 3));
        Assert.Same(enColonne, modele.At("Feuil", 5, 1));
        Assert.Same(enColonne, modele.At("Feuil", 6, 1));
        // The row block has no field at offset 1, so C2 belongs to no block; B3 lies outside the
        // row block as well.
        Assert.Null(modele.At("Feuil", 1, 2));
        Assert.Null(modele.At("Feuil", 2, 1));
        Assert.Null(modele.At("Autre", 1, 1));
    }
}
