namespace TalsaVel.Views;

using System.Windows;

/// <summary>
/// Boîte d'insertion rapide d'un bloc dans le tableur.
/// </summary>
public interface IQuickInsert
{
    /// <summary>Titre de la boîte.</summary>
    string Caption { get; }

    /// <summary>Info-bulle de la commande.</summary>
    string Hint { get; }

    /// <summary>
    /// Ouvre la boîte d'insertion pour la feuille et la cellule données.
    /// </summary>
    QuickInsertResult Ask(
        Window? owner,
        string? sheet,
        int row,
        int column);
}
