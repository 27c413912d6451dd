/*
 * Picks the data rows for an insertion block and computes each cell's value from them. Select runs
 * four stages in a fixed order: filter, level ceiling, sort, then grouping. It returns ReportRow
 * groups together with the count of records left after the first two stages. Parse or evaluation
 * failures in the filter, sort or grouping stages come back as a SelectionResult carrying an Error
 * message rather than an exception. Value then aggregates one field over a group. The shared
 * helpers AsNumber, Safe, Normalize and ValueComparer keep the numeric conversion, failure
 * handling and ordering consistent between the two methods.
 */
namespace TalsaVel.Data;

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using TalsaVel.Model;
using DevExpress.Data.Filtering;
using DevExpress.Data.Filtering.Helpers;

/// <summary>
/// Sélectionne les lignes de données d'un bloc d'insertion (filtre, plafond de niveau, tri,
/// regroupement) et calcule la valeur d'une cellule par agrégation.
/// </summary>
public static class RowSelector
{
    /// <summary>
    /// Comparateur de valeurs : les nombres (hors chaînes) sont comparés en Double, les valeurs
    /// de même type via IComparable, tout le reste par leur forme normalisée en culture courante.
    /// </summary>
    private sealed class ValueComparer : IComparer<object?>
    {
        /// <summary>
        /// Stateless, so a single shared instance serves both sorting and Min/Max.
        /// </summary>
        public static readonly ValueComparer Instance = new();

        public int Compare(object? x, object? y)
        {
            if (x is null && y is null) return 0;
            if (x is null) return -1;
            if (y is null) return 1;

            // Values are compared as doubles only when neither side is a string; for example int 3
            // against decimal 2.5 gives 3.0 > 2.5. A string "10" against int 9 instead falls
            // through to the culture string comparison, where "10" sorts before "9".
            if (AsNumber(x) is { } a && AsNumber(y) is { } b && x is not string && y is not string)
                return a.CompareTo(b);
            if (x.GetType() == y.GetType() && x is IComparable c)
            {
                // If CompareTo throws, the comparison falls back to the normalized strings below.
                try { return c.CompareTo(y); } catch { /* repli */ }
            }
            return string.Compare(Normalize(x), Normalize(y), StringComparison.CurrentCulture);
        }
    }

    public static SelectionResult Select(IReadOnlyList<object> rows, InsertionBlock block)
    {
        if (rows.Count == 0) return new SelectionResult { Rows = Array.Empty<ReportRow>(), Matched = 0 };

        // Descriptors are read from rows[0] and then used to evaluate every row in every stage.
        var descriptors = TypeDescriptor.GetProperties(rows[0]);

        // 1) filtre
        List<object> kept;
        if (string.IsNullOrWhiteSpace(block.Filter))
            kept = rows.ToList();
        else
        {
            ExpressionEvaluator filter;
            // Parsing and evaluation are wrapped separately but report the same way, with the
            // error message prefixed by the stage name.
            try { filter = new ExpressionEvaluator(descriptors, CriteriaOperator.Parse(block.Filter)); }
            catch (Exception ex) { return Fail($"Filtre : {ex.Message}"); }

            kept = new List<object>(rows.Count);
            try
            {
                foreach (var r in rows)
                    if (filter.Fit(r))
                        kept.Add(r);
            }
            catch (Exception ex) { return Fail($"Filtre : {ex.Message}"); }
        }

        // 2) plafond de niveau — propriété absente ou niveau non numérique : la ligne est gardée.
        if (block.MaxLevel is { } plafond && !string.IsNullOrWhiteSpace(block.LevelProperty)
                                          && descriptors.Find(block.LevelProperty, true) is { } niveau)
        {
            kept = kept.Where(r =>
            {
                // A row is dropped only when its level converts to a number above the ceiling.
                // With a ceiling of 2, a level of 3 is removed, while "2", null or a getter that
                // throws keeps the row.
                try { return AsNumber(niveau.GetValue(r)) is not { } n || n <= plafond; }
                catch { return true; }
            }).ToList();
        }

        // Counted before sorting and grouping, so this is the number of records, not the number of
        // groups.
        var matched = kept.Count;

        // 3) tri
        if (!string.IsNullOrWhiteSpace(block.SortBy))
        {
            try
            {
                var sorter = new ExpressionEvaluator(descriptors, CriteriaOperator.Parse(block.SortBy));
                // Each sort key is evaluated once per row, and a failed evaluation yields null.
                // Because ValueComparer puts null first, those rows lead an ascending sort.
                var keyed = kept.Select(r => (Row: r, Key: Safe(sorter, r))).ToList();
                keyed.Sort((a, b) => ValueComparer.Instance.Compare(a.Key, b.Key));
                // Descending order reverses the ascending result, which moves null keys to the
                // end.
                if (block.SortDescending) keyed.Reverse();
                kept = keyed.Select(p => p.Row).ToList();
            }
            catch (Exception ex) { return Fail($"Tri : {ex.Message}"); }
        }

        // 4) regroupement ; absence de GroupBy = une ligne par enregistrement.
        List<ReportRow> outRows;
        if (string.IsNullOrWhiteSpace(block.GroupBy))
            outRows = kept.Select(r => new ReportRow { Items = new[] { r } }).ToList();
        else
        {
            ExpressionEvaluator grouper;
            try { grouper = new ExpressionEvaluator(descriptors, CriteriaOperator.Parse(block.GroupBy)); }
            catch (Exception ex) { return Fail($"Regroupement : {ex.Message}"); }

            // Ordre de première apparition préservé.
            var order = new List<string>();
            // Buckets are keyed by the normalized string with ordinal comparison. An int 1 and a
            // string "1" therefore share a bucket, and the stored Key is the first raw value seen.
            var buckets = new Dictionary<string, (object? Key, List<object> Items)>(StringComparer.Ordinal);
            try
            {
                foreach (var r in kept)
                {
                    var k = Safe(grouper, r);
                    var n = Normalize(k);
                    if (!buckets.TryGetValue(n, out var b))
                    {
                        // The tuple is copied, but its List is a shared reference, so the
                        // Items.Add below reaches the stored bucket.
                        b = (k, new List<object>());
                        buckets[n] = b;
                        // Recording first appearance makes the groups follow the sorted order of
                        // their first member.
                        order.Add(n);
                    }
                    b.Items.Add(r);
                }
            }
            catch (Exception ex) { return Fail($"Regroupement : {ex.Message}"); }

            outRows = order.Select(id => new ReportRow { Items = buckets[id].Items, Key = buckets[id].Key }).ToList();
        }

        return new SelectionResult { Rows = outRows, Matched = matched };

        // Failures leave Rows unset and Matched at its default.
        SelectionResult Fail(string m) => new() { Error = m };
    }

    /// <summary>Valeur d'une cellule par rapport aux lignes regroupées.</summary>
    public static object? Value(ReportRow row, ReportField field, PropertyDescriptorCollection descriptors)
    {
        if (string.IsNullOrWhiteSpace(field.Property)) return null;

        Func<object, object?> pick;
        // A leading "=" evaluates the rest of the text as an expression. Otherwise the text is
        // looked up as a property name, ignoring case. Unlike in Select, a parse error here
        // reaches the caller.
        if (field.Property.StartsWith("=", StringComparison.Ordinal))
        {
            var ev = new ExpressionEvaluator(descriptors, CriteriaOperator.Parse(field.Property[1..]));
            pick = o => Safe(ev, o);
        }
        else
        {
            var pd = descriptors.Find(field.Property, true);
            if (pd is null) return null;
            pick = o => { try { return pd.GetValue(o); } catch { return null; } };
        }

        switch (field.Aggregate)
        {
            case Aggregate.First:
                return pick(row.First);
            case Aggregate.Last:
                return pick(row.Last);
            case Aggregate.Count:
                // Counts every item in the group, whatever the property holds.
                return (double)row.Items.Count;
            case Aggregate.Sum or Aggregate.Average:
                double sum = 0; var found = 0;
                foreach (var o in row.Items)
                    if (AsNumber(pick(o)) is { } v) { sum += v; found++; }
                // Non-numeric values are skipped. For values 2, "x" and 4, Sum returns 6 and
                // Average returns 6/2 = 3. With no numeric values at all, Sum returns 0 and
                // Average returns null.
                return field.Aggregate == Aggregate.Sum ? sum : found > 0 ? sum / found : null;
            case Aggregate.Min or Aggregate.Max:
                object? best = null; var has = false;
                foreach (var o in row.Items)
                {
                    var v = pick(o);
                    // Null values are skipped. On ties the earlier item is kept, since only a
                    // strict comparison replaces it.
                    if (v is null) continue;
                    if (!has) { best = v; has = true; continue; }
                    var c = ValueComparer.Instance.Compare(v, best);
                    if (field.Aggregate == Aggregate.Min ? c < 0 : c > 0)
                        best = v;
                }
                return best;
            default:
                return null;
        }
    }

    /// <summary>
    /// Double depuis une valeur de propriété ou d'expression — bool → 1/0, chaîne parsée en
    /// InvariantCulture ; null pour tout le reste.
    /// </summary>
    public static double? AsNumber(object? v) => v switch
    {
        null => null,
        double d => d,
        float f => f,
        decimal m => (double)m,
        int i => i,
        long l => l,
        short s => s,
        byte b => b,
        bool bo => bo ? 1 : 0,
        string str => double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var x) ? x : null,
        _ => null,
    };

    /// <summary>Évalue l'expression sur la ligne ; null si l'évaluation échoue.</summary>
    private static object? Safe(ExpressionEvaluator ev, object? row)
    {
        // Any evaluation exception becomes null, so one bad row cannot abort sorting, grouping or
        // aggregation.
        try { return ev.Evaluate(row); }
        catch { return null; }
    }

    /// <summary>Chaîne de regroupement stable ; le préfixe évite qu'un "" soit confondu avec null.</summary>
    private static string Normalize(object? k) => k switch
    {
        null => "\0<null>",
        string s => s,
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => k.ToString() ?? "",
    };
}
