namespace TalsaVel.Model;

/// <summary>
/// Émission du bloc : lignes descendantes, ou colonnes.
/// </summary>
public enum InsertDirection
{
    /// <summary>Ligne par enregistrement.</summary>
    Rows,

    /// <summary>Colonne par enregistrement.</summary>
    Columns,
}

/// <summary>
/// Mode de calcul d'une cellule sur le groupe agrégé.
/// </summary>
public enum Aggregate
{
    /// <summary>
    /// Pas d'agrégat : valeur de la première ligne regroupée.
    /// </summary>
    First,

    /// <summary>Valeur de la dernière ligne du groupe.</summary>
    Last,

    /// <summary>Somme des valeurs numériques du groupe (non numériques ignorées).</summary>
    Sum,

    /// <summary>Moyenne arithmétique sur les valeurs numériques du groupe.</summary>
    Average,

    /// <summary>Nombre d'enregistrements du groupe.</summary>
    Count,

    /// <summary>Plus petite valeur de la propriété dans le groupe.</summary>
    Min,

    /// <summary>Plus grande valeur de la propriété dans le groupe.</summary>
    Max,
}
