// Stand-in for DevExpress Spreadsheet's custom functions (DevExpress.Spreadsheet.Functions): each function
// added to a workbook is handed on to NPOI as a user-defined function (see FunctionBridge in Workbook.cs).
using System.Collections.ObjectModel;
using System.Globalization;

namespace DevExpress.Spreadsheet.Functions
{
    public interface IFunction
    {
        string Name { get; }
        ParameterInfo[] Parameters { get; }
        ParameterType ReturnType { get; }
        /// <summary>
        /// The stub's calculation does not read Volatile: a result is kept until a cell changes or
        /// CalculateFull is called, whereas DevExpress recalculates a volatile function on every
        /// calculation.
        /// </summary>
        bool Volatile { get; }
        ParameterValue Evaluate(IList<ParameterValue> parameters, EvaluationContext context);
        /// <summary>
        /// The stub registers each function with NPOI's evaluator under its Name alone, so a
        /// formula must call it by that name; DevExpress uses GetName for the name in a culture's
        /// formulas.
        /// </summary>
        string GetName(CultureInfo culture);
    }

    public interface ICustomFunction : IFunction;

    public enum ParameterType
    {
        Value,
    }

    public enum ParameterAttributes
    {
        Required,
        Optional,
    }

    public class ParameterInfo(ParameterType type, ParameterAttributes attributes)
    {
        internal ParameterType Type { get; } = type;
        internal ParameterAttributes Attributes { get; } = attributes;
    }

    /// <summary>Passed to a function's Evaluate while a cell is calculated.</summary>
    public interface EvaluationContext;

    /// <summary>An argument or result of a function: empty, error, range, number, text or boolean.</summary>
    public class ParameterValue
    {
        internal static readonly ParameterValue Empty = new(null);
        internal static readonly ParameterValue Error = new(null) { IsError = true };

        private readonly object? _value;

        private ParameterValue(object? value) => _value = value;

        internal static ParameterValue Range(CellRange range) => new(range);

        public bool IsEmpty => _value is null && !IsError;
        public bool IsError { get; private init; }
        public bool IsRange => _value is CellRange;
        public CellRange RangeValue => (CellRange)_value!;
        public bool IsNumeric => _value is double;
        public double NumericValue => _value is double d ? d : 0;
        public string TextValue => _value as string ?? "";
        public bool IsBoolean => _value is bool;
        public bool BooleanValue => _value is true;
        internal object? Value => _value;

        public static implicit operator ParameterValue(string value) => new(value);
        public static implicit operator ParameterValue(double value) => new(value);
        public static implicit operator ParameterValue(bool value) => new(value);
        public static implicit operator ParameterValue(DateTime value) => new(value);
    }

    public interface WorkbookFunctions
    {
        CustomFunctionCollection CustomFunctions { get; }
    }

    public interface CustomFunctionCollection : ICollection<ICustomFunction>
    {
        bool Contains(string name);
    }

    /// <summary>The functions of one workbook; each one added is registered with the workbook's calculation.</summary>
    internal sealed class CustomFunctionList(Action<ICustomFunction> register) : Collection<ICustomFunction>, CustomFunctionCollection
    {
        public bool Contains(string name) => this.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        protected override void InsertItem(int index, ICustomFunction item)
        {
            base.InsertItem(index, item);
            register(item);
        }
    }

    public interface ICustomFunctionDescriptionsRegisterService
    {
        void RegisterFunctionDescriptions(string functionName, string functionDescription, CustomFunctionArgumentsDescriptionsCollection argumentsDescriptions);
        void UnregisterFunction(string functionName);
    }

    /// <summary>Keeps the help of each function by name, for a formula editor to show.</summary>
    internal sealed class FunctionDescriptions : ICustomFunctionDescriptionsRegisterService
    {
        internal Dictionary<string, (string Description, CustomFunctionArgumentsDescriptionsCollection Arguments)> Known { get; }
            = new(StringComparer.OrdinalIgnoreCase);

        public void RegisterFunctionDescriptions(string functionName, string functionDescription, CustomFunctionArgumentsDescriptionsCollection argumentsDescriptions)
            => Known[functionName] = (functionDescription, argumentsDescriptions);

        public void UnregisterFunction(string functionName) => Known.Remove(functionName);
    }

    public class CustomFunctionArgumentsDescriptionsCollection : List<CustomFunctionArgumentDescription>;

    public record CustomFunctionArgumentDescription(string Name, string Description, string ResultType);
}
