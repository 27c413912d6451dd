/*
 * Tests the report data sources: which properties an object source offers, how a table source
 * swaps its declared properties for the columns of the table it loads, and how the catalog finds
 * sources by name in any letter case and keeps their rows until Invalidate or a replacement.
 */
using System.ComponentModel;
using System.Data;
using TalsaVel.Data;
using TalsaVel.Model;

namespace TalsaVel.Tests;

public class DataSourceTests
{
    /// <summary>
    /// Mixes a plain property, a renamed one, a nullable number, a hidden one, a collection and an
    /// object, so the test can show which of them an object source keeps.
    /// </summary>
    public sealed class Fiche
    {
        public string Code { get; set; } = "";
        [DisplayName("Libellé")] public string Libelle { get; set; } = "";
        public decimal? Prix { get; set; }
        [Browsable(false)] public string Cache { get; set; } = "";
        public List<string> Tags { get; set; } = [];
        public Vente? Parent { get; set; }
    }

    [Fact]
    public void La_source_objet_ne_propose_que_les_proprietes_scalaires_visibles()
    {
        var toutes = new ObjectReportSource<Fiche>("F", "F", _ => Task.FromResult<IReadOnlyList<Fiche>>([]),
            labels: new Dictionary<string, string> { ["Code"] = "Référence" });
        // The labels dictionary names Code, Libelle takes its DisplayName, and Prix keeps its own
        // name, while Cache (not browsable), Tags and Parent are left out.
        Assert.Equal(["Code:Référence", "Libelle:Libellé", "Prix:Prix"], toutes.Properties.Select(p => $"{p.Name}:{p.Display}"));

        var filtree = new ObjectReportSource<Fiche>("F", "F", _ => Task.FromResult<IReadOnlyList<Fiche>>([]),
            only: ["prix", "Cache", "Tags"]);
        Assert.Equal("Prix", Assert.Single(filtree.Properties).Name);
    }

    [Fact]
    public async Task La_source_table_prend_ses_proprietes_des_colonnes_chargees()
    {
        var table = new DataTable();
        table.Columns.Add("Code", typeof(string)).Caption = "Référence";
        table.Columns.Add("Prix", typeof(double));
        table.Rows.Add("001", 2.5);
        var source = new TableReportSource("T", "T", _ => Task.FromResult(table), [new ReportProperty("Ancien", "Ancien", typeof(int))]);
        // Until rows are read, the table source offers the properties it was built with.
        Assert.Equal("Ancien", Assert.Single(source.Properties).Name);

        var lignes = await source.RowsAsync();

        // Once the table is loaded, its columns replace them, each column's Caption becoming the
        // display name.
        Assert.Equal(["Code:Référence", "Prix:Prix"], source.Properties.Select(p => $"{p.Name}:{p.Display}"));
        // Les lignes se lisent par leurs colonnes, comme dans un bloc.
        Assert.Equal(2.5, RowSelector.Value(new ReportRow { Items = lignes }, new ReportField { Property = "Prix" },
            TypeDescriptor.GetProperties(lignes[0])));
    }

    [Fact]
    public async Task Le_catalogue_remplace_par_nom_et_garde_les_lignes_jusqu_a_Invalidate()
    {
        var appels = 0;
        ObjectReportSource<Vente> Ventes(string nom, string description) => new(nom, description,
            _ => { appels++; return Task.FromResult<IReadOnlyList<Vente>>(Aide.Ventes); });
        var catalogue = new ReportSourceCatalog().Add(Ventes("Ventes", "v1"));

        await catalogue.RowsAsync("ventes");
        await catalogue.RowsAsync("Ventes");
        // The second call, with another letter case, reuses the cached rows, so the loader ran
        // only once.
        Assert.Equal(1, appels);
        catalogue.Invalidate("Ventes");
        Assert.Equal(4, (await catalogue.RowsAsync("Ventes")).Count);
        Assert.Equal(2, appels);

        // A source whose name differs only in case replaces the first one and drops its cached
        // rows.
        catalogue.Add(Ventes("VENTES", "v2"));
        Assert.Equal("v2", Assert.Single(catalogue.Sources).Description);
        Assert.Null(catalogue.Cached("Ventes"));
        // An unknown name gives an empty list instead of an exception.
        Assert.Empty(await catalogue.RowsAsync("Inconnue"));
    }
}
