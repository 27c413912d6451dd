namespace TalsaVel.Functions
{
    /// <summary>Une cellule de tableau de bord : le tableau, la colonne, la rubrique et la valeur connue.</summary>
    public sealed record DashboardCellRef(string Dashboard, string Column, string Rubric, double? Value);
}
