using System;
using System.Collections.Generic;
using DevExpress.Spreadsheet.Functions;

namespace TalsaVel.Functions
{
    /// <summary>
    /// <c>=ValeurTableauDeBord("Budget synthèse";"2026 Jan";"Sud")</c>
    ///
    /// Le TABLEAU est le premier paramètre : c'est ce qui permet de découper plusieurs
    /// tableaux de bord dans le même scénario.
    ///
    /// Si le 4e paramètre est fourni, il est renvoyé lorsque la valeur est absente ou
    /// ininterprétable.
    /// </summary>
    public sealed class ValeurTableauDeBordFunction : ICustomFunction
    {
        public const string FunctionName = "ValeurTableauDeBord";

        /// <summary>
        /// These indices are both positions in the argument list and the order declared in
        /// _parameters; moving one means moving the other.
        /// </summary>
        private const int TABLEAU = 0;
        private const int COLONNE = 1;
        private const int RUBRIQUE = 2;
        private const int DEFAUT = 3;

        /// <summary>
        /// Resolved on every call rather than held, so each evaluation sees whatever dashboard
        /// values are current at that moment.
        /// </summary>
        private readonly Func<IDashboardValues> _values;

        private readonly ParameterInfo[] _parameters =
        {
            new ParameterInfo(ParameterType.Value, ParameterAttributes.Required),
            new ParameterInfo(ParameterType.Value, ParameterAttributes.Required),
            new ParameterInfo(ParameterType.Value, ParameterAttributes.Required),
            new ParameterInfo(ParameterType.Value, ParameterAttributes.Optional),
        };

        public ValeurTableauDeBordFunction(Func<IDashboardValues> values)
        {
            _values = values;
        }

        public string Name => FunctionName;

        public string GetName(System.Globalization.CultureInfo culture) => FunctionName;

        public ParameterInfo[] Parameters => _parameters;

        public ParameterType ReturnType => ParameterType.Value;

        /// <summary>
        /// Not volatile, so a cell is recalculated only when its inputs change; if the dashboard
        /// values change, a full recalculation is needed to refresh it.
        /// </summary>
        public bool Volatile => false;

        public ParameterValue Evaluate(IList<ParameterValue> parameters, EvaluationContext context)
        {
            // Tableau, colonne, rubrique obligatoires — défaut éventuel.
            if (parameters.Count < 3)
                return Defaut(parameters);

            var tableau = FunctionValues.Text(parameters[TABLEAU]);
            var colonne = FunctionValues.Text(parameters[COLONNE]);
            var rubrique = FunctionValues.Text(parameters[RUBRIQUE]);

            // Libellés vides : on laisse le défaut s'appliquer plutôt que de chercher une ligne "".
            if (tableau.Length == 0 || colonne.Length == 0 || rubrique.Length == 0)
                return Defaut(parameters);

            IDashboardValues values;
            try
            {
                // A null provider result is treated as having no values, so the lookup then falls
                // through to the default.
                values = _values() ?? NoDashboardValues.Instance;
            }
            catch
            {
                return Defaut(parameters);
            }

            double? value;
            try
            {
                value = values.Value(tableau, colonne, rubrique);
            }
            catch
            {
                // Une formule de cellule ne doit jamais faire sauter le tableau.
                return Defaut(parameters);
            }

            // An absent value returns the fourth argument when given, so a missing entry never
            // becomes a hard zero.
            if (!value.HasValue)
                return Defaut(parameters);

            return value.Value;
        }

        private static ParameterValue Defaut(IList<ParameterValue> parameters)
            => FunctionValues.Fallback(parameters, DEFAUT);
    }
}
