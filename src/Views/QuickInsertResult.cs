using TalsaVel.Model;

namespace TalsaVel.Views;

/// <summary>
/// La grille pré-remplie prête à coller dans le document — le résultat de l'insertion rapide.
/// <para>
/// Chaque cellule de <see cref="Cells"/> est désignée à la fois par ses coordonnées en
/// feuille et par son texte : l'hôte colle le texte dans la bonne cellule sans avoir à le
/// reconstruire.
/// </para>
/// </summary>
public sealed record QuickInsertResult(InsertionBlock Block, IReadOnlyList<QuickInsertCell> Cells)
{
    /// <summary>Un message accompagnant le résultat, le cas échéant.</summary>
    public string? Message { get; init; }
}

/// <summary>
/// Une cellule du bloc déjà composée — position, texte, formule, style et format.
/// </summary>
public sealed record QuickInsertCell(int Row, int Column)
{
    /// <summary>
    /// Text, formula, style and number format are all nullable, so a cell may carry any subset of
    /// them.
    /// </summary>
    public string? Text { get; init; }

    /// <summary>
    /// The invariant-culture form of the formula, so its separators do not depend on the user's
    /// locale.
    /// </summary>
    public string? FormulaInvariant { get; init; }

    public string? Style { get; init; }

    public string? NumberFormat { get; init; }
}
