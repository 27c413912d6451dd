using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Reflection;

namespace TalsaVel.Data;

/// <summary>Propriété navigable proposée à la construction d'un bloc de rapport.</summary>
/// <param name="Name">Nom de la propriété (<c>Code</c>, <c>Libelle</c>).</param>
/// <param name="Display">Libellé affiché dans la liste des champs.</param>
/// <param name="Type">Type .NET — sert à aligner et à formater les cellules.</param>
public sealed record ReportProperty(string Name, string Display, Type Type)
{
    /// <summary>Type numérique : aligné à droite et résumable (TOTAL).</summary>
    public bool IsNumeric
    {
        get
        {
            // Nullable numerics count as numeric too, so int? is treated like int.
            var t = Nullable.GetUnderlyingType(Type) ?? Type;
            // Integer and floating types only; DateTime, TimeSpan and enums are not numeric.
            return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
                || t == typeof(double) || t == typeof(float) || t == typeof(decimal);
        }
    }

    public override string ToString() => Display;
}

/// <summary>Flux de lignes pour le designer.</summary>
public interface IReportDataSource
{
    /// <summary>Nom unique dans le catalogue.</summary>
    string Name { get; }

    /// <summary>Libellé lisible pour l'utilisateur.</summary>
    string Description { get; }

    /// <summary>
    /// Propriétés navigables, proposées telles quelles au designer. Peut être vide tant que
    /// <see cref="RowsAsync"/> n'a pas été exécutée.
    /// </summary>
    IReadOnlyList<ReportProperty> Properties { get; }

    /// <summary>Lignes brutes de la source.</summary>
    Task<IReadOnlyList<object>> RowsAsync(CancellationToken ct = default);

    /// <summary>
    /// Propriété portant la profondeur hiérarchique d'une ligne. <c>null</c> = pas de hiérarchie.
    /// </summary>
    string? LevelProperty => null;

    /// <summary>
    /// Propriété portant le style de rendu d'une ligne. <c>null</c> = pas de style par ligne.
    /// </summary>
    string? StyleProperty => null;
}

/// <summary>
/// Source objet + réflexion : on fournit la collection et, au besoin, la liste des propriétés
/// exposées ; seules les propriétés publiques scalaires sont proposées.
/// </summary>
public sealed class ObjectReportSource<T> : IReportDataSource where T : class
{
    /// <summary>
    /// Kept as a delegate so rows are loaded on each RowsAsync call, not at construction.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<T>>> _load;

    /// <param name="only">Restreindre les propriétés exposées à cette liste de noms — hors
    /// liste, la propriété n'existe pas pour le designer. Sans <paramref name="only"/> :
    /// toutes les propriétés publiques scalaires.</param>
    /// <param name="labels">Libellés affichés, par nom de propriété.</param>
    /// <param name="levelProperty">Propriété portant la profondeur d'arbre (<see cref="IReportDataSource.LevelProperty"/>) ; <c>null</c> = liste plate.</param>
    /// <param name="styleProperty">Propriété portant le style de rendu (<see cref="IReportDataSource.StyleProperty"/>) ; <c>null</c> = pas de style par ligne.</param>
    public ObjectReportSource(
        string name,
        string description,
        Func<CancellationToken, Task<IReadOnlyList<T>>> load,
        IEnumerable<string>? only = null,
        IReadOnlyDictionary<string, string>? labels = null,
        string? levelProperty = null,
        string? styleProperty = null)
    {
        Name = name;
        Description = description;
        _load = load;
        LevelProperty = levelProperty;
        StyleProperty = styleProperty;

        // The name filter ignores case, so "code" keeps a property named Code.
        var keep = only is null ? null : new HashSet<string>(only, StringComparer.OrdinalIgnoreCase);
        var props = new List<ReportProperty>();
        // Properties are computed once here from the type, so they are available before any rows
        // load.
        foreach (PropertyDescriptor d in TypeDescriptor.GetProperties(typeof(T)))
        {
            // Properties marked non-browsable are always excluded, even if named in the filter.
            if (!d.IsBrowsable) continue;
            if (keep is not null && !keep.Contains(d.Name)) continue;
            if (!Scalaire(d.PropertyType)) continue;

            string display;
            // Label precedence: explicit label, then a DisplayName that differs from the name,
            // then the raw name.
            if (labels is not null && labels.TryGetValue(d.Name, out var label)) display = label;
            else if (!string.IsNullOrWhiteSpace(d.DisplayName) && d.DisplayName != d.Name) display = d.DisplayName;
            else display = d.Name;

            props.Add(new ReportProperty(d.Name, display, d.PropertyType));
        }
        Properties = props;
    }

    public string Name { get; }
    public string Description { get; }
    public IReadOnlyList<ReportProperty> Properties { get; }
    public string? LevelProperty { get; }
    public string? StyleProperty { get; }

    /// <summary>
    /// Each call invokes the loader again; caching is left to the catalog.
    /// </summary>
    public async Task<IReadOnlyList<object>> RowsAsync(CancellationToken ct = default)
        => (await _load(ct).ConfigureAwait(false)).Cast<object>().ToList();

    private static bool Scalaire(Type t)
    {
        // Nullable scalars qualify through their underlying type.
        var u = Nullable.GetUnderlyingType(t) ?? t;
        // Only flat values are offered; nested objects and collections are never exposed as
        // fields.
        return u.IsPrimitive || u.IsEnum || u == typeof(string)
            || u == typeof(decimal) || u == typeof(DateTime) || u == typeof(DateTimeOffset)
            || u == typeof(TimeSpan) || u == typeof(Guid);
    }
}

/// <summary>
/// Variante qui lit une <see cref="DataTable"/> — les colonnes sont les propriétés.
/// Les captions deviennent les libellés.
/// </summary>
public sealed class TableReportSource : IReportDataSource
{
    private readonly Func<CancellationToken, Task<DataTable>> _load;
    private IReadOnlyList<ReportProperty>? _props;

    /// <param name="properties">Propriétés connues d'avance — sans elles, elles ne
    /// viennent qu'à la première exécution (colonnes du résultat).</param>
    public TableReportSource(string name, string description,
        Func<CancellationToken, Task<DataTable>> load,
        IReadOnlyList<ReportProperty>? properties = null)
    {
        Name = name;
        Description = description;
        _load = load;
        // Null means properties stay empty until the first RowsAsync call.
        _props = properties;
    }

    public string Name { get; }
    public string Description { get; }
    public IReadOnlyList<ReportProperty> Properties => _props ?? Array.Empty<ReportProperty>();

    public async Task<IReadOnlyList<object>> RowsAsync(CancellationToken ct = default)
    {
        var table = await _load(ct).ConfigureAwait(false);
        // Each load replaces the properties with the result's columns, overriding any supplied up
        // front.
        _props = table.Columns.Cast<DataColumn>()
            .Select(c => new ReportProperty(c.ColumnName, c.Caption ?? c.ColumnName, c.DataType))
            .ToList();
        // Rows are the DataRowView items of the default view, so its filter and sort apply.
        return table.DefaultView.Cast<DataRowView>().Cast<object>().ToList();
    }
}

/// <summary>
/// Catalogue des sources d'un classeur. Une source ajoutée remplace celle de même nom.
/// Les lignes sont conservées en cache invalidable : le TOTAL d'un bloc ne refait pas
/// la requête.
/// </summary>
public sealed class ReportSourceCatalog
{
    private readonly List<IReportDataSource> _sources = new();
    private readonly Dictionary<string, IReadOnlyList<object>> _cache = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<IReportDataSource> Sources => _sources;

    /// <summary>
    /// Replacing a source also drops its cached rows so stale data is not reused.
    /// </summary>
    public ReportSourceCatalog Add(IReportDataSource source)
    {
        // Names match case-insensitively, consistent with the cache's key comparer.
        _sources.RemoveAll(s => string.Equals(s.Name, source.Name, StringComparison.OrdinalIgnoreCase));
        _sources.Add(source);
        _cache.Remove(source.Name);
        return this;
    }

    public IReportDataSource? Find(string name)
        => string.IsNullOrWhiteSpace(name)
            ? null
            : _sources.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Lignes d'une source du catalogue — mémoïsées tant que <see cref="Invalidate"/> ne passe pas.</summary>
    public async Task<IReadOnlyList<object>> RowsAsync(string name, CancellationToken ct = default)
    {
        // A cached empty list is still a hit; only Invalidate forces a reload.
        if (_cache.TryGetValue(name, out var hit)) return hit;
        var src = Find(name);
        // An unknown source yields an empty list and nothing is cached.
        if (src is null) return Array.Empty<object>();
        var rows = await src.RowsAsync(ct).ConfigureAwait(false);
        _cache[name] = rows;
        return rows;
    }

    /// <summary>Lignes déjà en cache pour cette source, ou <c>null</c> si jamais chargées — pour un calcul synchrone (ne déclenche pas de requête).</summary>
    public IReadOnlyList<object>? Cached(string name)
        => _cache.TryGetValue(name, out var hit) ? hit : null;

    /// <summary>Vide le cache — à appeler quand la requête doit être rejouée (changement de classeur).</summary>
    public void Invalidate(string? name = null)
    {
        // Null clears every source; a name clears only that source.
        if (name is null) _cache.Clear(); else _cache.Remove(name);
    }
}
