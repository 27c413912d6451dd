using System.Text.Json.Serialization;

namespace TalsaVel.Model;

/// <summary>
/// A block declared by the designer: a place in the report template where rows will be
/// inserted from a collection.
/// </summary>
public sealed class InsertionBlock
{
    /// <summary>Stable identity, so the same block keeps its instance data across openings.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Label shown for the block in designer-facing lists. Optional.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Sheet that holds the anchor; empty means the sheet that declared it.</summary>
    public string Sheet { get; set; } = string.Empty;

    /// <summary>
    /// Row and Column are zero-based; Reference adds one to the row, so Row 0, Column 0 is "A1".
    /// </summary>
    public int Row { get; set; }
    public int Column { get; set; }
    public InsertDirection Direction { get; set; }

    /// <summary>Name of the source whose rows fill the block.</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// These three flags are on by default, so a new block copies formats and formulas and is
    /// removed when its source has no rows.
    /// </summary>
    public bool CopyFormats { get; set; } = true;
    public bool CopyFormulas { get; set; } = true;
    public bool RemoveWhenEmpty { get; set; } = true;

    /// <summary>The columns written for each row, each at its offset from the anchor.</summary>
    public List<ReportField> Fields { get; set; } = new();

    /// <summary>
    /// Filter, GroupBy, SortBy and the level and style properties have no initializer and stay null
    /// until set.
    /// </summary>
    public string Filter { get; set; }
    public string GroupBy { get; set; }
    public string SortBy { get; set; }
    public bool SortDescending { get; set; }

    /// <summary>True flips the sign of each value written.</summary>
    public bool InvertSign { get; set; }

    /// <summary>For total rows: the deepest level to include. Null includes every level.</summary>
    public int? MaxLevel { get; set; }

    /// <summary>For total rows: the property that tells the level.</summary>
    public string LevelProperty { get; set; }

    /// <summary>For total rows: the property that tells the style of a row.</summary>
    public string StyleProperty { get; set; }

    /// <summary>Excel-style reference of the anchor, letter first.</summary>
    [JsonIgnore]
    public string Reference => $"{ColumnName(Column)}{Row + 1}";

    /// <summary>The reference, sheet-qualified when the block names a sheet.</summary>
    [JsonIgnore]
    public string SheetReference => string.IsNullOrEmpty(Sheet)
        ? Reference
        : (Sheet + "!" + Reference);

    /// <summary>Excel-style column letters (0=A).</summary>
    public static string ColumnName(int index)
    {
        // A negative index gives "?" rather than letters.
        if (index < 0)
        {
            return "?";
        }
        var letters = "";
        var value = index;
        // Bijective base 26: after each letter one is taken off the quotient. 25 gives "Z", 26
        // gives "AA", 701 gives "ZZ", 702 gives "AAA".
        while (true)
        {
            letters = (char)('A' + value % 26) + letters;
            if (value < 26)
            {
                break;
            }
            value = value / 26 - 1;
        }
        return letters;
    }

    public InsertionBlock Clone()
    {
        // MemberwiseClone shares every reference, so Fields is rebuilt to keep the copy's columns
        // apart from the original's; the Id is kept, so the clone has the same identity.
        var clone = (InsertionBlock)MemberwiseClone();
        clone.Fields = Fields.Select(f => new ReportField
        {
            Offset = f.Offset,
            Property = f.Property,
            Display = f.Display,
            Aggregate = f.Aggregate,
            NumberFormat = f.NumberFormat,
        }).ToList();
        return clone;
    }
}
