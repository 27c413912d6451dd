using System;
using System.Collections.Generic;
using System.Globalization;
using DevExpress.Spreadsheet;
using DevExpress.Spreadsheet.Functions;

namespace TalsaVel.Functions
{
    // Conversion des ParameterValue des fonctions personnalisees. Les trois fonctions les recevaient a l'identique.

    internal static class FunctionValues
    {
        /// <summary>Texte d'un argument, en invariant : la langue du classeur ne doit pas changer les nombres rendus.</summary>
        public static string Text(ParameterValue p)
        {
            // Empty or error arguments read as the empty string, so callers only have to test the
            // length.
            if (p == null || p.IsEmpty || p.IsError) return string.Empty;
            if (p.IsRange)
            {
                var v = p.RangeValue.Value;
                if (v.IsEmpty) return string.Empty;
                // A range argument is read through its first cell only; numbers go out in
                // invariant culture, so 1.5 stays "1.5" whatever the workbook language.
                return v.IsNumeric ? v.NumericValue.ToString(CultureInfo.InvariantCulture) : (v.TextValue ?? string.Empty).Trim();
            }
            return p.IsNumeric ? p.NumericValue.ToString(CultureInfo.InvariantCulture) : (p.TextValue ?? string.Empty).Trim();
        }

        /// <summary>Valeur typee rapportee d'une feuille, ou null si la cellule est vide.</summary>
        public static object Raw(ParameterValue p)
        {
            if (p == null || p.IsEmpty || p.IsError) return null;
            if (p.IsRange)
            {
                var v = p.RangeValue.Value;
                if (v.IsEmpty) return null;
                // A date can only be reported from a cell, which is why this branch is the only
                // one that tests IsDateTime.
                return v.IsNumeric ? v.NumericValue : v.IsBoolean ? v.BooleanValue : v.IsDateTime ? v.DateTimeValue : v.TextValue;
            }
            return p.IsNumeric ? p.NumericValue : p.IsBoolean ? p.BooleanValue : p.TextValue;
        }

        /// <summary>Valeur rendue a la cellule ; le texte vide quand il n'y a rien a dire.</summary>
        public static ParameterValue Give(object v) => v is null ? string.Empty
            : v is string s ? s
            : v is bool b ? b
            : v is DateTime d ? d
            : v is double x ? x
            : v is float f ? f
            : v is decimal m ? (double)m
            : v is int i ? i
            : v is long l ? (double)l
            : v is short o ? (int)o
            : v is byte y ? (int)y
            : v is TimeSpan t ? t.TotalDays
            : v.ToString() ?? string.Empty;

        /// <summary>Message d'erreur d'analyse, avec un conseil quand l'expression separe ses arguments par des points-virgules.</summary>
        public static string ParseError(string quoi, string expression, System.Exception ex)
        {
            var message = quoi + " : " + ex.Message;
            // Spreadsheet formulas separate arguments with ";" in some cultures, but the criteria
            // parser only accepts commas.
            if (expression.Contains(';')) message += "  —  dans une expression, les arguments se séparent par une VIRGULE, pas par « ; ».";
            return message;
        }

        /// <summary>Repli d'un argument facultatif, avec les memes controles que pour le premier.</summary>
        public static ParameterValue Fallback(IList<ParameterValue> parameters, int index)
        {
            // A missing, empty or error argument falls back to the empty text.
            if (parameters.Count > index)
            {
                ParameterValue p = parameters[index];
                if (p != null && !p.IsEmpty && !p.IsError) return p;
            }
            return string.Empty;
        }
    }
}
