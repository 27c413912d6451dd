// Stand-in for DevExpress criteria (DevExpress.Data.Filtering and its Helpers): the criteria language is
// handed on to NCalc; a [Name] is read from the row through the property descriptors given.
using System.ComponentModel;
using NCalc;

namespace DevExpress.Data.Filtering
{
    public abstract class CriteriaOperator
    {
        /// <summary>Same options everywhere: NCalc caches parsed expressions by their text alone.</summary>
        internal const ExpressionOptions Options = ExpressionOptions.StringConcat | ExpressionOptions.AllowNullParameter;

        /// <summary>Null for an empty text; a syntax error throws here.</summary>
        public static CriteriaOperator Parse(string criteria)
        {
            if (string.IsNullOrWhiteSpace(criteria)) return null!;
            var expression = new Expression(criteria, Options);
            if (expression.HasErrors())
                throw new FormatException($"Syntax error in '{criteria}': {expression.Error?.InnerException?.Message ?? expression.Error?.Message}");
            return new ParsedCriteria(criteria, expression.GetParameterNames());
        }

        public static CriteriaOperator And(CriteriaOperator left, CriteriaOperator right) => new AndCriteria(left, right);

        /// <summary>The property names that the criteria reads.</summary>
        internal abstract IEnumerable<string> Properties { get; }

        internal abstract object? Evaluate(Func<string, object?> read);
    }

    public enum BinaryOperatorType
    {
        Equal,
    }

    public class BinaryOperator : CriteriaOperator
    {
        private readonly string _property;
        private readonly object _value;

        public BinaryOperator(string propertyName, object value, BinaryOperatorType type)
        {
            _property = propertyName;
            _value = value;
        }

        internal override IEnumerable<string> Properties => [_property];

        internal override object? Evaluate(Func<string, object?> read)
        {
            var actual = read(_property);
            if (Equals(actual, _value)) return true;
            // Numbers of different types are equal when their values are.
            return actual is IConvertible a && _value is IConvertible b && IsNumber(actual) && IsNumber(_value)
                && a.ToDecimal(null) == b.ToDecimal(null);
        }

        private static bool IsNumber(object v) => v is byte or short or int or long or float or double or decimal;
    }

    internal sealed class ParsedCriteria(string text, IReadOnlyList<string> properties) : CriteriaOperator
    {
        internal override IEnumerable<string> Properties => properties;

        internal override object? Evaluate(Func<string, object?> read)
        {
            var expression = new Expression(text, Options);
            expression.EvaluateParameter += (name, args) => args.Result = read(name);
            return expression.Evaluate();
        }
    }

    internal sealed class AndCriteria(CriteriaOperator left, CriteriaOperator right) : CriteriaOperator
    {
        internal override IEnumerable<string> Properties => left.Properties.Concat(right.Properties);

        internal override object? Evaluate(Func<string, object?> read)
            => left.Evaluate(read) is true && right.Evaluate(read) is true;
    }
}

namespace DevExpress.Data.Filtering.Helpers
{
    public class ExpressionEvaluator
    {
        private readonly PropertyDescriptorCollection _descriptors;
        private readonly CriteriaOperator _criteria;

        /// <summary>A property that the rows do not have throws here, before any row is read.</summary>
        public ExpressionEvaluator(PropertyDescriptorCollection descriptors, CriteriaOperator criteria)
        {
            foreach (var name in criteria?.Properties ?? [])
                if (descriptors.Find(name, true) is null)
                    throw new ArgumentException($"Property '{name}' not found.");
            _descriptors = descriptors;
            _criteria = criteria!;
        }

        public bool Fit(object row) => Evaluate(row) is true;

        public object? Evaluate(object row)
            => _criteria?.Evaluate(name => _descriptors.Find(name, true)!.GetValue(row) is var v && v is DBNull ? null : v);
    }
}
