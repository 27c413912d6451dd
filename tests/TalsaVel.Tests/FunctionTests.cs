/*
 * Runs the tool's spreadsheet functions through real formulas: each test installs a
 * CustomFunctionRegistry on a new workbook, writes one formula per row of column A, calculates and
 * reads the values back. Registre reads both sources first so that the functions find their rows
 * at once. The last test starts from unread sources instead, to show the loading marker, loading
 * through FulfillAsync, and a failure that stays until Reset.
 */
using DevExpress.Spreadsheet;
using TalsaVel.Data;
using TalsaVel.Functions;

namespace TalsaVel.Tests;

public class FunctionTests
{
    /// <summary>
    /// Two articles share code 001, so a lookup shows that the first match wins unless a filter
    /// skips it.
    /// </summary>
    private static readonly Article[] Articles = [new("001", 1, "Vis", 2.5), new("002", 2, "Écrou", 1), new("001", 1, "Vis longue", 3)];

    /// <summary>Fonctions installées sur un catalogue dont les sources sont déjà lues.</summary>
    private static async Task<CustomFunctionRegistry> Registre()
    {
        var catalogue = new ReportSourceCatalog().Add(Aide.Source("Ventes", Aide.Ventes)).Add(Aide.Source("Articles", Articles));
        await catalogue.RowsAsync("Ventes");
        await catalogue.RowsAsync("Articles");
        return new CustomFunctionRegistry(() => new Tableaux(), () => catalogue);
    }

    private static CellValue[] Valeurs(IWorkbook wb, int n) => Enumerable.Range(0, n).Select(i => wb.Worksheets[0].Cells[i, 0].Value).ToArray();

    [Fact]
    public async Task ValeurTableauDeBord_lit_le_tableau_ou_rend_le_repli()
    {
        var v = Valeurs(Aide.Formules(await Registre(),
            "=ValeurTableauDeBord(\"Budget\",\"Jan\",\"Sud\")",
            "=ValeurTableauDeBord(\"Budget\",\"Jan\",\"Ouest\",-1)"), 2);

        Assert.Equal(42, v[0].NumericValue);
        // Ouest is not a rubric of Budget, so the fourth argument, -1, is returned.
        Assert.Equal(-1, v[1].NumericValue);
    }

    [Fact]
    public async Task ChercheValeur_rend_le_champ_du_premier_enregistrement_trouve()
    {
        var wb = Aide.Formules(await Registre(),
            "=ChercheValeur(B1,\"Code\",\"Articles\",\"Libelle\")",
            "=ChercheValeur(B1,\"Num\",\"Articles\",\"Prix\")",
            "=ChercheValeur(B2,\"Code\",\"Articles\",\"Libelle\",\"\",\"rien\")",
            "=ChercheValeur(B1,\"Code\",\"Articles\",\"Libelle\",\"[Prix] > 2.8\")",
            "=ChercheValeur(B1,\"Inconnue\",\"Articles\",\"Libelle\")");
        // B1 porte le texte 001, B2 le nombre 1.
        wb.Worksheets[0].Cells[0, 1].SetValue("001");
        wb.Worksheets[0].Cells[1, 1].SetValue(1);
        // The formulas were computed before B1 and B2 had values, so the workbook is calculated
        // again.
        wb.Calculate();

        var v = Valeurs(wb, 5);
        // Row 1: the text 001 in B1 finds the first Code 001, Vis.
        Assert.Equal("Vis", v[0].TextValue);
        // Row 2: the text 001 in B1 finds Num 1 and returns its Prix, 2.5.
        Assert.Equal(2.5, v[1].NumericValue);
        // Row 3: the number 1 in B2 finds no Code, so the sixth argument is returned.
        Assert.Equal("rien", v[2].TextValue);
        // Row 4: the filter [Prix] > 2.8 skips Vis at 2.5 and keeps Vis longue at 3.
        Assert.Equal("Vis longue", v[3].TextValue);
        // An unknown key column gives a message as the cell's text rather than an error value.
        Assert.Equal("Colonne « Inconnue » introuvable dans « Articles »", v[4].TextValue);
    }

    [Fact]
    public async Task SommeAvecConditions_totalise_les_enregistrements_retenus_ou_rend_le_repli()
    {
        var v = Valeurs(Aide.Formules(await Registre(),
            "=SommeAvecConditions(\"Ventes\",\"[Montant]\",\"[Region] = 'Nord'\")",
            "=SommeAvecConditions(\"Ventes\",\"[Montant]\",\"[Region] = 'Ouest'\",-1)"), 2);

        // Nord rows: 10 + 5 = 15.
        Assert.Equal(15, v[0].NumericValue);
        // No Ouest row, so the fallback -1 is returned.
        Assert.Equal(-1, v[1].NumericValue);
    }

    [Fact]
    public async Task Une_source_se_charge_a_la_demande_et_son_echec_reste_jusqu_a_Reset()
    {
        var catalogue = new ReportSourceCatalog().Add(Aide.Source("Ventes", Aide.Ventes)).Add(Aide.Panne("Panne"));
        var registre = new CustomFunctionRegistry(() => new Tableaux(), () => catalogue);
        var wb = Aide.Formules(registre, "=SommeAvecConditions(\"Ventes\",\"[Montant]\")", "=SommeAvecConditions(\"Panne\",\"[Montant]\")");
        // Neither source has been read yet, so both cells show the loading marker.
        Assert.All(Valeurs(wb, 2), v => Assert.Equal(SourceAccess.Loading, v.TextValue));

        // Loads the sources that the formulas asked for, including the failing one.
        Assert.True(await registre.Sources.FulfillAsync());
        // A full recalculation makes the formulas read the rows that have now arrived.
        wb.CalculateFull();

        var v = Valeurs(wb, 2);
        // All four Ventes amounts: 10 + 20.5 + 5 + 30 = 65.5.
        Assert.Equal(65.5, v[0].NumericValue);
        Assert.Equal("Source « Panne » : base hors ligne", v[1].TextValue);
        // The failed source no longer counts as pending.
        Assert.False(registre.Sources.HasPending);

        // Reset forgets the failure, so the next calculation asks for Panne again and shows the
        // loading marker.
        registre.Sources.Reset();
        wb.CalculateFull();
        Assert.Equal(SourceAccess.Loading, Valeurs(wb, 2)[1].TextValue);
    }
}
