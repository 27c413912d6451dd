using TalsaVel.Storage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TalsaVel.Views;

/// <summary>
/// Two very different dialogs, and they are meant to be told apart. Opening a template
/// picks among what is there. Saving types a name — and still says what is already there,
/// because a click may very well be about to replace it.
/// </summary>
public partial class TemplatePickerDialog : Window
{
    /// <summary>
    /// True for the save dialog: the name box is shown and the list only fills it in.
    /// </summary>
    private bool _enregistrement;
    private IReadOnlyList<TemplateEntry> _entrees = Array.Empty<TemplateEntry>();

    /// <summary>The name the user settled on. Empty when the dialog was cancelled.</summary>
    public string Name { get; private set; } = "";

    private TemplatePickerDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// What was picked — or, from <see cref="Enregistrer"/>, the template a save would
    /// replace. Nothing when the name is new: there is nothing to say.
    /// </summary>
    public TemplateEntry? Entry { get; private set; }

    /// <summary>Opens a template. Null when cancelled. <paramref name="ou"/> describes where the list comes from.</summary>
    public static TemplateEntry? Ouvrir(Window owner, string ou, IReadOnlyList<TemplateEntry> entrees)
    {
        var boite = Preparer(owner, ou, entrees, enregistrement: false);
        boite.Title = "Ouvrir un gabarit";
        boite.BtnOk.Content = "Ouvrir";
        // Entry is only set by a confirmed pick, so a cancel gives null.
        return boite.ShowDialog() == true ? boite.Entry : null;
    }

    /// <summary>
    /// Saves a template under a name the user actually typed. <paramref name="entry"/> is
    /// set when that name belongs to a template already there — so the caller can reuse
    /// its identity instead of making a second template with the same name.
    /// </summary>
    public static bool Enregistrer(Window owner, string ou, IReadOnlyList<TemplateEntry> entrees,
        string nomPropose, out string nom, out TemplateEntry? entry)
    {
        var boite = Preparer(owner, ou, entrees, enregistrement: true);
        boite.Title = "Enregistrer le gabarit";
        boite.BtnOk.Content = "Enregistrer";
        boite.ZoneNom.Visibility = Visibility.Visible;
        boite.TxtNom.Text = nomPropose;
        // Focus and selection wait for Loaded; before it the text box cannot take focus, and
        // selecting all lets typing replace the proposed name.
        boite.Loaded += (_, _) =>
        {
            boite.TxtNom.Focus();
            boite.TxtNom.SelectAll();
        };

        var ok = boite.ShowDialog() == true;
        // Both outs are written even on cancel: the name is empty and the entry null.
        nom = boite.Name;
        entry = boite.Entry;
        return ok;
    }

    private static TemplatePickerDialog Preparer(Window owner, string ou,
        IReadOnlyList<TemplateEntry> entrees, bool enregistrement)
    {
        var boite = new TemplatePickerDialog
        {
            Owner = owner,
            _entrees = entrees,
            _enregistrement = enregistrement,
        };
        // The count shown is the count of entries handed in, with a distinct wording for zero.
        boite.Ou.Text = entrees.Count == 0
            ? $"{ou} — aucun gabarit pour l'instant."
            : $"{ou} — {entrees.Count} gabarit(s).";
        boite.Liste.ItemsSource = entrees;
        return boite;
    }

    private void Liste_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Picking an existing template while saving fills the name box, so the common
        // case — overwriting what was open — is one click and a confirmation.
        if (_enregistrement && Liste.SelectedItem is TemplateEntry choisi)
        {
            // Only the name is copied; the match against an existing template is made again on
            // confirmation, from whatever the box holds then.
            TxtNom.Text = choisi.Name;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!_enregistrement)
        {
            // Also reached by double-click on empty space; with nothing selected the dialog stays
            // open.
            if (Liste.SelectedItem is not TemplateEntry choisi)
            {
                return;
            }

            Entry = choisi;
            Name = choisi.Name;
            DialogResult = true;
            return;
        }

        // Surrounding spaces are dropped, so " Report " and "Report" are the same name.
        var nom = (TxtNom.Text ?? "").Trim();
        if (nom.Length == 0)
        {
            return;
        }

        // The match ignores case under the current culture, so "rapport" would replace "Rapport";
        // with duplicate names the first in the list is taken.
        var existant = _entrees.FirstOrDefault(x => string.Equals(x.Name, nom, StringComparison.CurrentCultureIgnoreCase));
        if (existant is not null)
        {
            var reponse = MessageBox.Show(this,
                $"« {nom} » existe déjà dans cet espace.\n\n"
                + $"Dernière modification : {existant.Detail}\n\n"
                + "Le remplacer ?",
                "Enregistrer le gabarit", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Declining the replacement keeps the dialog open so another name can be typed.
            if (reponse != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Null when the name is new, which tells the caller to create a template instead of
        // overwriting one.
        Entry = existant;
        Name = nom;
        DialogResult = true;
    }
}
