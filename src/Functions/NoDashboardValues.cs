/*
 * Empty implementation of IDashboardValues. Every query returns an empty list or null, so the
 * dashboard function finds no dashboard, column, rubric or value.
 */
using System.Collections.Generic;

namespace TalsaVel.Functions
{
    /// <summary>Source vide : les fonctions ne connaissent alors aucun tableau.</summary>
    public sealed class NoDashboardValues : IDashboardValues
    {
        public static readonly NoDashboardValues Instance = new();
        public IReadOnlyList<string> Dashboards => System.Array.Empty<string>();
        public IReadOnlyList<string> Columns(string dashboard) => System.Array.Empty<string>();
        public IReadOnlyList<(string Key, string Label)> Rubrics(string dashboard) => System.Array.Empty<(string, string)>();
        public double? Value(string dashboard, string column, string rubric) => null;
    }
}
