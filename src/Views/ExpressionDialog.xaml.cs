using System.Windows;
using System.Windows.Input;
using TalsaVel.Data;

namespace TalsaVel.Views;

/// <summary>
/// L'éditeur d'une expression : l'invite, les propriétés de la source — un double-clic
/// pose <c>[Nom]</c> dans le texte — et le texte lui-même.
/// </summary>
public partial class ExpressionDialog : Window
{
    private ExpressionDialog()
    {
        InitializeComponent();
    }

    /// <summary>Le texte saisi, ou null si l'utilisateur a renoncé.</summary>
    public static string? Ask(Window owner, string invite, string? texte, IReadOnlyList<ReportProperty> proprietes)
    {
        var boite = new ExpressionDialog { Owner = owner };
        boite.Invite.Text = invite;
        boite.ListeProprietes.ItemsSource = proprietes;
        boite.TxtExpression.Text = texte ?? "";
        return boite.ShowDialog() == true ? boite.TxtExpression.Text : null;
    }

    private void Propriete_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ListeProprietes.SelectedItem is not ReportProperty p) return;

        // Le nom se pose au curseur, qui passe derrière lui.
        var pose = $"[{p.Name}]";
        var i = TxtExpression.CaretIndex;
        TxtExpression.Text = TxtExpression.Text.Insert(i, pose);
        TxtExpression.CaretIndex = i + pose.Length;
        TxtExpression.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
