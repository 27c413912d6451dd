namespace TalsaVel.Functions;

using System.Collections.Generic;

/// <summary>
/// Lecteur des tableaux de bord : noms des tableaux, colonnes, rubriques et valeurs numériques.
/// </summary>
public interface IDashboardValues
{
    /// <summary>Noms des tableaux disponibles.</summary>
    IReadOnlyList<string> Dashboards { get; }

    /// <summary>Libellés de colonnes d'un tableau.</summary>
    IReadOnlyList<string> Columns(string dashboard);

    /// <summary>
    /// Rubriques d'un tableau (clé, libellé d'affichage).
    /// </summary>
    IReadOnlyList<(string Key, string Label)> Rubrics(string dashboard);

    /// <summary>Valeur numérique d'une rubrique dans une colonne ; null si absente.</summary>
    double? Value(string dashboard, string column, string rubric);
}
