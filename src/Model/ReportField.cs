namespace TalsaVel.Model;

/// <summary>
/// One property of the source, shown as one column of the output block.
/// </summary>
public sealed class ReportField
{
    /// <summary>Name of the property in the object, nested objects separated by dots.</summary>
    public string Property { get; set; } = string.Empty;

    /// <summary>Label of the column in the sheet. Empty repeats the property name.</summary>
    public string Display { get; set; } = string.Empty;

    /// <summary>Distance in columns from the authored cell.</summary>
    public int Offset { get; set; }

    /// <summary>
    /// The default is the first member of Aggregate, since this property has no initializer.
    /// </summary>
    public Aggregate Aggregate { get; set; }

    /// <summary>A number format applied to the values written.</summary>
    public string? NumberFormat { get; set; }

    /// <summary>
    /// An empty label falls back to the property path, matching what the sheet shows for the
    /// column.
    /// </summary>
    public override string ToString()
    {
        return string.IsNullOrEmpty(Display) ? Property : Display;
    }
}
