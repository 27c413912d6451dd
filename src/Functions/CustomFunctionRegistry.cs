/*
 * Installs three custom functions on a spreadsheet workbook and then registers their help text
 * with the formula-entry assistant. Each function is added only if the workbook does not already
 * hold one of that name. The dashboard function receives the dashboard delegate. The two source
 * functions share the single SourceAccess built in the constructor, so they also share its pending
 * and failed state. The help is always re-registered, so each Install call refreshes the lists of
 * available dashboards and sources shown to the user.
 */
using System.Collections.Generic;
using TalsaVel.Data;
using DevExpress.Spreadsheet;

namespace TalsaVel.Functions
{
    /// <summary>
    /// Enregistre les fonctions personnalisees du projet sur le classeur, avec l'aide de l'assistant de saisie des formules.
    /// </summary>
    public sealed class CustomFunctionRegistry
    {
        /// <summary>Noms des fonctions enregistrees, pour l'aide de l'editeur d'expression.</summary>
        public IReadOnlyList<string> Names { get; }
            = new[] { ValeurTableauDeBordFunction.FunctionName, ChercheValeurFunction.FunctionName, SommeAvecConditionsFunction.FunctionName };

        /// <summary>
        /// A null sources delegate is replaced by one that returns null. SourceAccess then reports
        /// that no source is connected instead of failing on a null delegate.
        /// </summary>
        public CustomFunctionRegistry(System.Func<IDashboardValues> dashboards, System.Func<ReportSourceCatalog> sources = null)
        {
            _dashboards = dashboards;
            Sources = new SourceAccess(sources ?? (static () => null));
        }

        /// <summary>Acces aux sources de donnees, pour les fonctions de recherche et d'aide.</summary>
        public SourceAccess Sources { get; }

        /// <summary>
        /// This is kept as a delegate, not a value, so Tableaux reads the current dashboard list
        /// each time the help is described.
        /// </summary>
        private readonly System.Func<IDashboardValues> _dashboards;

        /// <summary>Enregistre les fonctions sur le classeur s'il n'en porte pas deja de ce nom.</summary>
        public void Install(IWorkbook workbook)
        {
            if (workbook == null) return;
            var workbookFunctions = workbook.Functions;
            if (workbookFunctions == null) return;

            // The name check stops a second Install on the same workbook from adding duplicates. A
            // function already present under that name is left as it is.
            if (!workbookFunctions.CustomFunctions.Contains(ValeurTableauDeBordFunction.FunctionName))
                workbookFunctions.CustomFunctions.Add(new ValeurTableauDeBordFunction(_dashboards));
            if (!workbookFunctions.CustomFunctions.Contains(ChercheValeurFunction.FunctionName))
                workbookFunctions.CustomFunctions.Add(new ChercheValeurFunction(Sources));
            if (!workbookFunctions.CustomFunctions.Contains(SommeAvecConditionsFunction.FunctionName))
                workbookFunctions.CustomFunctions.Add(new SommeAvecConditionsFunction(Sources));

            // Descriptions are registered even when every function already existed, so the help
            // lists reflect the dashboards and sources at the time of this call.
            Describe(workbook);
        }

        /// <summary>Aide presentee par l'assistant de saisie des formules, une fonction a la fois.</summary>
        private void Describe(IWorkbook workbook)
        {
            // When the workbook offers no description service, the functions still work, only
            // without assistant help.
            var service = workbook.GetService(typeof(DevExpress.Spreadsheet.Functions.ICustomFunctionDescriptionsRegisterService))
                as DevExpress.Spreadsheet.Functions.ICustomFunctionDescriptionsRegisterService;
            if (service == null) return;

            Decrire(service, ValeurTableauDeBordFunction.FunctionName,
                "Renvoie la valeur d'une cellule d'un tableau de bord : le croisement de la [Colonne] et de la [Rubrique] du [Tableau] indiqué." + Tableaux(),
                ("Tableau", "Nom du tableau de bord interrogé"), ("Colonne", "Nom de la colonne du tableau (son nom ENREGISTRÉ, jetons compris)"),
                ("Rubrique", "Nom de la rubrique du standard, ou son identifiant"), ("SiIntrouvable", "Valeur rendue quand le croisement ne désigne rien (vide par défaut)"));
            Decrire(service, ChercheValeurFunction.FunctionName,
                "Renvoie la valeur du [Champ] pour le premier enregistrement de la [Source] dont la [Colonne] vaut la [ValeurCherchée]." + SourcesNommees(),
                ("ValeurCherchée", "Valeur recherchée"), ("Colonne", "Colonne de la source où cette valeur devrait se trouver"),
                ("Source", "Source de données interrogée"), ("Champ", "Champ à ramener dans la cellule ; « = » ouvre une expression"),
                ("Condition", "Restreint en plus les enregistrements. Ex. [Annee] = 2026"), ("SiIntrouvable", "Valeur rendue quand rien ne correspond (vide par défaut)"));
            Decrire(service, SommeAvecConditionsFunction.FunctionName,
                "Renvoie la somme de l'[Expression] sur les enregistrements de la [Source] qui satisfont la [Condition]." + SourcesNommees(),
                ("Source", "Source de données totalisée"), ("Expression", "Ce qui est totalisé. Colonnes entre crochets. Ex. [Montant]"),
                ("Condition", "Expression conditionnelle. Vide : tous les enregistrements"), ("SiAucune", "Valeur rendue quand aucun enregistrement n'est retenu (zéro par défaut)"));
        }

        /// <summary>
        /// Every argument is described with the type "string", whatever the function actually
        /// accepts.
        /// </summary>
        private static void Decrire(DevExpress.Spreadsheet.Functions.ICustomFunctionDescriptionsRegisterService service,
            string nom, string aide, params (string Nom, string Description)[] arguments)
        {
            var desc = new DevExpress.Spreadsheet.Functions.CustomFunctionArgumentsDescriptionsCollection();
            foreach (var (Nom, Description) in arguments)
                desc.Add(new DevExpress.Spreadsheet.Functions.CustomFunctionArgumentDescription(Nom, Description, "string"));

            // The function is unregistered first so that a repeated call replaces the earlier
            // description rather than adding to it.
            service.UnregisterFunction(nom);
            service.RegisterFunctionDescriptions(nom, aide, desc);
        }

        private string Tableaux()
        {
            try
            {
                var names = _dashboards().Dashboards;
                // At most 30 names are appended; with 45 dashboards only the first 30 appear, and
                // an empty list adds nothing. If the delegate returns null, the resulting
                // exception is caught and the help is left without a list.
                return names.Count == 0 ? "" : "\r\nTableaux disponibles : " + string.Join(", ", System.Linq.Enumerable.Take(names, 30));
            }
            catch { return ""; }
        }

        private string SourcesNommees()
        {
            try
            {
                // Names is empty when no catalog is connected, so the help then gets no list; any
                // other failure is swallowed the same way.
                var names = Sources.Names;
                return names.Count == 0 ? "" : "\r\nSources disponibles : " + string.Join(", ", System.Linq.Enumerable.Take(names, 30));
            }
            catch { return ""; }
        }
    }
}
