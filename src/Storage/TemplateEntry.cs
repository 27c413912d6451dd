namespace TalsaVel.Storage;

/// <summary>
/// What a storage reports about one template — enough to list them and to tell them apart
/// when two have the same name.
/// </summary>
public sealed record TemplateEntry(int Id, string Name, DateTime? ModifiedOn, string? ModifiedBy)
{
    /// <summary>
    /// The list box shows entries through this, so only the name appears in each item.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>Who and when — a line to decorate the list, so two templates with the same name are not the same choice.</summary>
    public string Detail => ModifiedOn is null
        ? "—"
        : string.IsNullOrWhiteSpace(ModifiedBy)
            ? ModifiedOn.Value.ToString("g")
            : $"{ModifiedOn.Value:g}  ·  {ModifiedBy}";
}
