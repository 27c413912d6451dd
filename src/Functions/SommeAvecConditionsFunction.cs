/*
 * Evaluates SommeAvecConditions: it reads the source name, expression, optional condition and
 * optional fallback, then gets rows from the shared SourceAccess. It parses the expression and
 * condition once, sums the numeric results over matching rows, and returns the fallback or zero
 * when no row matches. While a source is still loading, the cell shows the loading text and gets
 * its value on a later recalculation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using TalsaVel.Data;
using DevExpress.Data.Filtering.Helpers;
using DevExpress.Spreadsheet;
using DevExpress.Spreadsheet.Functions;

namespace TalsaVel.Functions
{
    /// <summary>
    /// Somme d'une expression sur les enregistrements d'une source qui satisfont une condition,
    /// le repli pris quand aucun enregistrement n'est retenu.
    /// </summary>
    public sealed class SommeAvecConditionsFunction : ICustomFunction
    {
        public const string FunctionName = "SommeAvecConditions";

        /// <summary>
        /// These are argument positions in the parameter list and must match the order of
        /// _parameters.
        /// </summary>
        private const int SOURCE = 0, EXPRESSION = 1, CONDITION = 2, DEFAUT = 3;

        private readonly SourceAccess _sources;
        private readonly ParameterInfo[] _parameters;

        public SommeAvecConditionsFunction(SourceAccess sources)
        {
            _sources = sources;
            _parameters = new[]
            {
                new ParameterInfo(ParameterType.Value, ParameterAttributes.Required),   // SOURCE
                new ParameterInfo(ParameterType.Value, ParameterAttributes.Required),   // EXPRESSION
                new ParameterInfo(ParameterType.Value, ParameterAttributes.Optional), // CONDITION
                new ParameterInfo(ParameterType.Value, ParameterAttributes.Optional)  // DEFAUT
            };
        }

        public string Name => FunctionName;
        public string GetName(CultureInfo culture) => FunctionName;
        public ParameterInfo[] Parameters => _parameters;
        public ParameterType ReturnType => ParameterType.Value;
        public bool Volatile => false;

        public ParameterValue Evaluate(IList<ParameterValue> parameters, EvaluationContext context)
        {
            try
            {
                // With fewer than two arguments there is no fallback at position 3, so the result
                // is always 0.
                if (parameters.Count < 2) return Rien(parameters);

                var sourceName = FunctionValues.Text(parameters[SOURCE]);
                var expressionText = FunctionValues.Text(parameters[EXPRESSION]);
                var conditionText = parameters.Count > CONDITION ? FunctionValues.Text(parameters[CONDITION]) : "";
                // An empty expression gives the fallback or 0 rather than an error message.
                if (expressionText.Length == 0) return Rien(parameters);

                // The message, either an error or SourceAccess.Loading, becomes the cell's text
                // until the rows are cached and the workbook is recalculated.
                if (!_sources.TryRows(sourceName, out var rows, out var message))
                    return message;
                if (rows.Count == 0) return Rien(parameters);

                // Column names in both expressions are resolved against the properties of the
                // first row only.
                var descriptors = TypeDescriptor.GetProperties(rows[0]);

                // Analyses une fois, hors de la boucle.
                var expressionBody = expressionText.StartsWith("=", StringComparison.Ordinal) ? expressionText[1..] : expressionText;
                ExpressionEvaluator expression;
                // Only the expression loses a leading "=", not the condition. A parse error
                // becomes the cell's text, with the semicolon hint when it applies.
                try { expression = new ExpressionEvaluator(descriptors, DevExpress.Data.Filtering.CriteriaOperator.Parse(expressionBody)); }
                catch (Exception ex) { return FunctionValues.ParseError("Expression", expressionBody, ex); }

                ExpressionEvaluator condition = null;
                if (conditionText.Length > 0)
                {
                    try { condition = new ExpressionEvaluator(descriptors, DevExpress.Data.Filtering.CriteriaOperator.Parse(conditionText)); }
                    catch (Exception ex) { return FunctionValues.ParseError("Condition", conditionText, ex); }
                }

                double total = 0;
                int selected = 0;
                foreach (var row in rows)
                {
                    if (condition != null)
                    {
                        bool fit;
                        // A condition that throws on a row counts as not matching.
                        try { fit = condition.Fit(row); } catch { fit = false; }
                        if (!fit) continue;
                    }
                    // A row is counted before its expression is evaluated. For example, if three
                    // rows match but none yields a number, the result is 0, not the fallback.
                    selected++;
                    object value; try { value = expression.Evaluate(row); } catch { continue; }
                    if (RowSelector.AsNumber(value) is double d) total += d;
                }
                // The fallback applies only when no row passed the condition.
                return selected == 0 ? Rien(parameters) : total;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Returns the fallback argument when it is present and neither empty nor an error, and 0
        /// otherwise.
        /// </summary>
        private static ParameterValue Rien(IList<ParameterValue> parameters)
        {
            if (parameters.Count > DEFAUT)
            {
                var fallback = parameters[DEFAUT];
                if (fallback != null && !fallback.IsEmpty && !fallback.IsError) return fallback;
            }
            return 0d;
        }
    }
}
