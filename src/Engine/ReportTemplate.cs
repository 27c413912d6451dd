using TalsaVel.Model;

namespace TalsaVel.Engine;

/// <summary>
/// Le template d'une feuille de rapport : les blocs d'insertion qu'elle porte. Sérialisé
/// en JSON dans la feuille technique (<see cref="TemplateStore"/>). Version pour l'évolution.
/// </summary>
public sealed class ReportTemplate
{
    /// <summary>
    /// Serialized with the template so later readers can tell which layout they got.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<InsertionBlock> Blocks { get; set; } = new();

    /// <summary>Le bloc d'id donné, ou <c>null</c>.</summary>
    public InsertionBlock? Find(string id)
        => string.IsNullOrEmpty(id) ? null : Blocks.FirstOrDefault(b => b.Id == id);

    /// <summary>Le bloc dont l'ancre ou un champ couvre la cellule de la feuille, ou <c>null</c>.</summary>
    public InsertionBlock? At(string sheet, int row, int column)
    {
        // Returns the first matching block; if two blocks overlap a cell, list order decides.
        foreach (var b in Blocks)
        {
            // Sheet names compare case-insensitively here, unlike the exact match used when
            // applying markers.
            if (!string.Equals(b.Sheet, sheet, StringComparison.OrdinalIgnoreCase)) continue;
            if (b.Direction == InsertDirection.Rows)
            {
                // A horizontal block occupies a single row, so any other row cannot match.
                if (b.Row != row) continue;
                if (b.Column == column) return b;
                if (b.Fields.Any(f => b.Column + f.Offset == column)) return b;
            }
            else
            {
                // A vertical block occupies a single column.
                if (b.Column != column) continue;
                if (b.Row == row) return b;
                if (b.Fields.Any(f => b.Row + f.Offset == row)) return b;
            }
        }
        return null;
    }
}
