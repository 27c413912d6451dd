/*
 * Checks that RowSelector filters, caps the level, sorts, groups and aggregates the shared
 * Aide.Ventes rows, and that a bad filter, sort or grouping expression comes back as a failed
 * result rather than an exception. Each case builds an InsertionBlock, passes it to Select or
 * Value, and reads the ReportRow list or the single computed value.
 */
using System.ComponentModel;
using TalsaVel.Data;
using TalsaVel.Model;

namespace TalsaVel.Tests;

public class RowSelectorTests
{
    private static readonly IReadOnlyList<object> Lignes = Aide.Ventes;

    /// <summary>
    /// Reads the Montant of each result row's First item, so each row stands for its first Vente.
    /// </summary>
    private static IEnumerable<double> Montants(SelectionResult r) => r.Rows.Select(l => ((Vente)l.First!).Montant);

    [Fact]
    public void Select_filtre_plafonne_le_niveau_et_trie_dans_les_deux_sens()
    {
        // Of the four rows, only the amounts 10 and 30 pass both the filter and the level cap of
        // 1, so Matched is 2.
        var r = RowSelector.Select(Lignes, new InsertionBlock
        {
            Filter = "[Montant] > 6 and [Produit] <> 'Poires'", MaxLevel = 1, LevelProperty = "Niveau",
        });
        Assert.True(r.Ok, r.Error);
        Assert.Equal([10, 30], Montants(r));
        Assert.Equal(2, r.Matched);

        Assert.Equal([5, 10, 20.5, 30], Montants(RowSelector.Select(Lignes, new InsertionBlock { SortBy = "[Montant]" })));
        Assert.Equal([30, 20.5, 10, 5], Montants(RowSelector.Select(Lignes, new InsertionBlock { SortBy = "[Montant]", SortDescending = true })));
    }

    [Fact]
    public void Select_regroupe_dans_l_ordre_de_premiere_apparition()
    {
        var r = RowSelector.Select(Lignes, new InsertionBlock { GroupBy = "[Region]" });

        // Groups keep the order in which each Region is first seen, not alphabetical order.
        Assert.Equal(["Nord", "Sud", "Est"], r.Rows.Select(l => l.Key));
        Assert.Equal([Lignes[0], Lignes[2]], r.Rows[0].Items);
        // Matched counts the 4 source rows, not the 3 groups.
        Assert.Equal(4, r.Matched);
    }

    [Fact]
    public void Value_calcule_chaque_agregat_et_les_expressions()
    {
        var nord = new ReportRow { Items = [Lignes[0], Lignes[2]] };
        var proprietes = TypeDescriptor.GetProperties(typeof(Vente));
        // V evaluates one field over the Nord group, whose items have the amounts 10 and then 5.
        object? V(string propriete, Aggregate a) => RowSelector.Value(nord, new ReportField { Property = propriete, Aggregate = a }, proprietes);

        Assert.Equal(10.0, V("Montant", Aggregate.First));
        Assert.Equal(5.0, V("Montant", Aggregate.Last));
        // Sum is 10 + 5, Average is 15 / 2, and Count comes back as the double 2.0.
        Assert.Equal(15.0, V("Montant", Aggregate.Sum));
        Assert.Equal(7.5, V("Montant", Aggregate.Average));
        Assert.Equal(2.0, V("Montant", Aggregate.Count));
        // Min and Max also work on text, comparing product names, so Pommes comes before Prunes.
        Assert.Equal("Pommes", V("Produit", Aggregate.Min));
        Assert.Equal("Prunes", V("Produit", Aggregate.Max));
        // A property starting with = is an expression over the items; with Sum it yields 30, twice
        // the 15 total.
        Assert.Equal(30.0, V("=[Montant] * 2", Aggregate.Sum));
        // An unknown property gives null rather than an error.
        Assert.Null(V("Inconnue", Aggregate.First));
    }

    [Fact]
    public void Un_filtre_un_tri_ou_un_regroupement_invalide_donne_un_echec()
    {
        // Each case pairs an invalid block with the prefix its error message must start with.
        foreach (var (bloc, motif) in new[]
                 {
                     (new InsertionBlock { Filter = "[Montant] >" }, "Filtre : "),
                     (new InsertionBlock { SortBy = "[Inconnue]" }, "Tri : "),
                     (new InsertionBlock { GroupBy = "[Region" }, "Regroupement : "),
                 })
        {
            var r = RowSelector.Select(Lignes, bloc);
            Assert.False(r.Ok);
            Assert.StartsWith(motif, r.Error);
            // A failed selection returns no rows at all.
            Assert.Empty(r.Rows);
        }
    }
}
