using TalsaVel.Model;

namespace TalsaVel.Views;

/// <summary>
/// Le bloc d'insertion, réduit à ce que la liste montre — la ligne avant la composition.
/// </summary>
public sealed class BlockRow
{
    /// <summary>Le bloc affiché par cette ligne.</summary>
    public required InsertionBlock Block { get; init; }

    /// <summary>Le titre du bloc s'il en a un, sinon sa référence suivie de sa source — ce
    /// qui le distingue des autres dès le coup d'œil.</summary>
    public string Entete => string.IsNullOrWhiteSpace(Block.Title)
        ? $"{Block.SheetReference} — {Block.Source}"
        : $"{Block.Title}  ({Block.SheetReference})";

    /// <summary>La source, le sens, le nombre de colonnes, le filtre et le regroupement — en
    /// une ligne, pour se rappeler le bloc.</summary>
    public string Detail
    {
        get
        {
            // Direction maps to two labels only: Rows reads "en lignes", and every other value
            // reads "en colonnes".
            var tags = new List<string> { Block.Source, Block.Direction == InsertDirection.Rows
                ? "en lignes"
                : "en colonnes" };

            // Counts the fields as they are, so an empty block shows "0 colonne(s)".
            tags.Add($"{Block.Fields.Count} colonne(s)");

            // A whitespace-only filter or grouping counts as absent and adds no tag.
            if (!string.IsNullOrWhiteSpace(Block.Filter)) tags.Add("filtré");

            if (!string.IsNullOrWhiteSpace(Block.GroupBy)) tags.Add("regroupé");

            // For example, "Ventes · en lignes · 3 colonne(s) · filtré".
            return string.Join(" · ", tags);
        }
    }
}
