using System.ComponentModel;
using System.Globalization;
using TalsaVel.Data;
using TalsaVel.Model;
using DevExpress.Data.Filtering;
using DevExpress.Data.Filtering.Helpers;
using DevExpress.Spreadsheet.Functions;

namespace TalsaVel.Functions;

/// <summary>
/// Looks a row up in a source: the first one whose given column holds given value, and gives
/// back a given field of it. Anything missing gives back the fallback. No fixed name and no
/// fixed columns — everything is a parameter, so one formula can pull any column from any
/// source.
/// </summary>
public sealed class ChercheValeurFunction : ICustomFunction
{
    public const string FunctionName = "ChercheValeur";

    // Argument positions in the formula.
    private const int VALEUR = 0;
    /// <summary>
    /// The order of these positions must match the order in _parameters; the first four arguments
    /// are required.
    /// </summary>
    private const int COLONNE = 1;
    private const int SOURCE = 2;
    private const int CHAMP = 3;
    private const int CONDITION = 4;
    private const int DEFAUT = 5;

    private readonly SourceAccess _sources;
    private readonly ParameterInfo[] _parameters;

    public ChercheValeurFunction(SourceAccess sources)
    {
        _sources = sources;
        _parameters = new[]
        {
            new ParameterInfo(ParameterType.Value, ParameterAttributes.Required),
            new ParameterInfo(ParameterType.Value, ParameterAttributes.Required),
            new ParameterInfo(ParameterType.Value, ParameterAttributes.Required),
            new ParameterInfo(ParameterType.Value, ParameterAttributes.Required),
            new ParameterInfo(ParameterType.Value, ParameterAttributes.Optional),
            new ParameterInfo(ParameterType.Value, ParameterAttributes.Optional),
        };
    }

    // The name is the same in every culture.
    public string Name => FunctionName;
    public string GetName(CultureInfo culture) => FunctionName;
    public ParameterInfo[] Parameters => _parameters;
    public ParameterType ReturnType => ParameterType.Value;
    public bool Volatile => false;

    public ParameterValue Evaluate(IList<ParameterValue> parameters, EvaluationContext context)
    {
        try
        {
            // Fewer than four arguments give the fallback; when DEFAUT is absent this depends on
            // FunctionValues.Fallback.
            if (parameters.Count < 4)
            {
                return FunctionValues.Fallback(parameters, DEFAUT);
            }

            // What is looked up is kept as the sheet read it: 001 and 1 stay apart.
            var raw = FunctionValues.Raw(parameters[VALEUR]);
            var colonne = FunctionValues.Text(parameters[COLONNE]);
            var source = FunctionValues.Text(parameters[SOURCE]);
            var champ = FunctionValues.Text(parameters[CHAMP]);
            var condition = parameters.Count > CONDITION ? FunctionValues.Text(parameters[CONDITION]) : "";

            // The source name is not tested here; an empty or unknown source is left to TryRows,
            // which supplies its own error value.
            if (raw is null || colonne.Length == 0 || champ.Length == 0)
            {
                return FunctionValues.Fallback(parameters, DEFAUT);
            }

            if (!_sources.TryRows(source, out var rows, out var erreur))
            {
                // TryRows is trusted to set the error whenever it returns false.
                return erreur!;
            }

            if (rows.Count == 0)
            {
                return FunctionValues.Fallback(parameters, DEFAUT);
            }

            // Properties are read from the first row only, so every row is assumed to share its
            // type; the column name is matched ignoring case.
            var descriptors = TypeDescriptor.GetProperties(rows[0]);
            var descriptor = descriptors.Find(colonne, true);
            if (descriptor is null)
            {
                // A missing column is an error shown in the cell, unlike a missing value, which
                // gives the fallback.
                return $"Colonne « {colonne} » introuvable dans « {source} »";
            }

            // The expected value takes the type of the column it is compared with:
            // 001 in a text column looks up "001", not the number 1.
            CriteriaOperator criteria = new BinaryOperator(
                descriptor.Name, Coerce(raw, descriptor.PropertyType), BinaryOperatorType.Equal);
            if (condition.Length > 0)
            {
                try
                {
                    var complement = CriteriaOperator.Parse(condition);
                    // An empty parse yields null, and then only the equality test applies.
                    if (complement is not null)
                    {
                        criteria = CriteriaOperator.And(criteria, complement);
                    }
                }
                catch (Exception erreurCondition)
                {
                    return FunctionValues.ParseError("Condition", condition, erreurCondition);
                }
            }

            // A condition that cannot be evaluated against these objects is reported where the
            // formula is, like any other mistake a user can make in a cell — not as a crash of
            // the whole recalculation.
            ExpressionEvaluator evaluator;
            try
            {
                evaluator = new ExpressionEvaluator(descriptors, criteria);
            }
            catch (Exception erreurCondition)
            {
                return FunctionValues.ParseError("Condition", condition, erreurCondition);
            }

            object? trouve = null;
            foreach (var item in rows)
            {
                bool convient;
                try
                {
                    // A row whose test throws counts as not matching, so one bad row cannot stop
                    // the lookup.
                    convient = evaluator.Fit(item);
                }
                catch
                {
                    convient = false;
                }

                // The first match wins.
                if (convient)
                {
                    trouve = item;
                    break;
                }
            }

            if (trouve is null)
            {
                return FunctionValues.Fallback(parameters, DEFAUT);
            }

        // The field goes through RowSelector so that dotted paths and "=" expressions work as they
        // do in report blocks.
        var colonneResultat = new ReportField { Property = champ };
        var row = new ReportRow { Items = new object[] { trouve } };
        var valeur = RowSelector.Value(row, colonneResultat, descriptors);

        // A value that is absent from the object gives the fallback, like an empty
        // cell — not an error. The error is reserved for a field that does not exist
        // at all. A field starting with "=" is an expression, not a property name.
        if (valeur is null
            && descriptors.Find(champ, true) is null
            && !champ.StartsWith("=", StringComparison.Ordinal))
        {
            return $"Champ « {champ} » introuvable dans « {source} »";
        }

        return valeur is not null ? FunctionValues.Give(valeur) : FunctionValues.Fallback(parameters, DEFAUT);
        }
        catch (Exception erreur)
        {
            // Any other failure becomes text in the cell instead of breaking the recalculation.
            return erreur.Message;
        }
    }

    /// <summary>
    /// The value is brought to the type of the column it is compared with, so 001 finds a
    /// text column that holds 001, and finds nothing where that column holds the number 1.
    /// Anything that does not convert is compared as it is and simply does not match.
    /// </summary>
    internal static object Coerce(object valeur, Type cible)
    {
        // Nullable columns are compared through their underlying type.
        var type = Nullable.GetUnderlyingType(cible) ?? cible;

        if (type == typeof(string))
        {
            return valeur switch
            {
                string chaine => chaine,
                double nombre when Math.Abs(nombre % 1) < 1e-9 => ((long)nombre).ToString(CultureInfo.InvariantCulture),
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => valeur.ToString() ?? "",
            };
        }

        if (valeur is string texte)
        {
            if (type == typeof(DateTime))
            {
                // Text dates are read with the current culture, the way a user would type them.
                return DateTime.TryParse(texte, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date)
                    ? date : valeur;
            }

            var nombre = RowSelector.AsNumber(texte);
            if (nombre is null)
            {
                return valeur;
            }

            try
            {
                // A number from text is converted to the column's type, for instance "42" into an
                // int column; overflow or a type that is not numeric keeps the original value.
                return Convert.ChangeType(nombre.Value, type, CultureInfo.InvariantCulture);
            }
            catch
            {
                return valeur;
            }
        }

        if (valeur is double brut && type != typeof(double))
        {
            if (type == typeof(DateTime))
            {
                // Sheet dates arrive as OLE Automation day numbers; a number out of range keeps
                // the raw double, which then does not match.
                try { return DateTime.FromOADate(brut); }
                catch { return valeur; }
            }

            try
            {
                return Convert.ChangeType(brut, type, CultureInfo.InvariantCulture);
            }
            catch
            {
                return valeur;
            }
        }

        return valeur;
    }
}
