/*
 * Runs a four-step modal dialog that builds or edits an InsertionBlock: choose a data source, pick
 * and order the columns, set filter, grouping, sort and hierarchy depth, then check the anchor
 * cell and a preview. Ask fills the controls, optionally from an existing block, and returns the
 * block only when Finish succeeds. Suivant_Click checks each step before advancing; it loads the
 * rows when leaving step 0 and runs a trial RowSelector.Select when leaving step 2. The loaded
 * rows in _rows are shared by property discovery, hierarchy depth and the preview. Batir rebuilds
 * a fresh block from the controls on every call, and Reference turns the A1 anchor into zero-based
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalsaVel.Data;
using TalsaVel.Model;

namespace TalsaVel.Views;

/// <summary>
/// L'assistant en 4 étapes de l'insertion d'un tableau. Il ne fabrique pas
/// de <see cref="InsertionBlock"/> à la main : il pose les bonnes questions, et rend
/// ce qui se lit — y compris le filtre, le tri et le regroupement.
/// </summary>
public partial class InsertionWizard : Window
{
    private readonly ReportSourceCatalog               _catalog;
    /// <summary>
    /// Column rows edited in the grid; Renumeroter keeps each Offset equal to the row's position
    /// after adds, removals and moves.
    /// </summary>
    private readonly ObservableCollection<FieldRow>    _champs               = [];
    private readonly ObservableCollection<StepChip>    _jalons               = [];
    /// <summary>
    /// A fresh id for a new block; Ask overwrites it with the edited block's id.
    /// </summary>
    private string                                     _id                   = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Records of the current source: empty until a source is chosen, then taken from the catalog
    /// cache, then replaced by ChargerAsync.
    /// </summary>
    private IReadOnlyList<object>                      _rows                = [];
    private IReportDataSource?                         _source;
    private int                                        _etape;
    /// <summary>
    /// Level carried over from an edited block; Hierarchie applies it only once the real depth of
    /// the tree is known.
    /// </summary>
    private int?                                       _niveauRepris;

    /// <summary>
    /// Choices offered in the grid's aggregate column, each pairing an Aggregate value with its
    /// label.
    /// </summary>
    private static readonly AggregateChoice[] Agregats =
    [
        new(Aggregate.First,   "Premier"),
        new(Aggregate.Last,    "Dernier"),
        new(Aggregate.Sum,     "Somme"),
        new(Aggregate.Average, "Moyenne"),
        new(Aggregate.Count,   "Compte"),
        new(Aggregate.Min,     "Minimum"),
        new(Aggregate.Max,     "Maximum"),
    ];

    /// <summary>
    /// One entry per step, indexed by _etape from 0 to 3; the titles also label the step chips.
    /// </summary>
    private static readonly (string titre, string aide)[] Jalons =
    [
        ("D'où viennent les données ?",
         "Choisissez la source dont les enregistrements deviendront les lignes du tableau."),
        ("Que faut-il montrer ?",
         "Choisissez les propriétés à poser dans les cellules, et l'ordre des colonnes."),
        ("Sur quoi porte le tableau ?",
         "Restreignez la source, regroupez-la, ordonnez-la — ou laissez tout vide pour la prendre telle quelle."),
        ("Où, et à quoi cela ressemble-t-il ?",
         "Vérifiez l'emplacement et l'aperçu avant d'écrire le bloc dans la feuille."),
    ];

    /// <summary>
    /// Private: windows are created only through Ask, which fills the rest of the state.
    /// </summary>
    private InsertionWizard(ReportSourceCatalog catalog)
    {
        _catalog = catalog;
        InitializeComponent();

        // Builds one chip per step, so the chips and Jalons always have the same count.
        foreach (var j in Jalons) _jalons.Add(new StepChip { Label = j.titre });
        Etapes.ItemsSource        = _jalons;
        ListeSources.ItemsSource  = catalog.Sources;
        GrilleChamps.ItemsSource  = _champs;
        ColAgregat.ItemsSource    = Agregats;
    }

    /// <summary>Le bloc construit, s'il y en a un.</summary>
    private InsertionBlock? Resultat { get; set; }

    /// <summary>
    /// Ouvre l'assistant sur la feuille et la cellule données, pour insérer un bloc ou, si
    /// <paramref name="bloc"/> est donné, pour le modifier. Rend le bloc bâti, ou null si
    /// l'utilisateur a renoncé.
    /// </summary>
    public static InsertionBlock? Ask(Window owner, ReportSourceCatalog catalog, IReadOnlyList<string> feuilles,
        string feuille, int ligne, int colonne, InsertionBlock? bloc = null)
    {
        var w = new InsertionWizard(catalog) { Owner = owner };
        w.CboFeuille.ItemsSource  = feuilles;
        w.CboFeuille.SelectedItem = feuille;
        // The row is stored zero-based, hence the + 1; Reference undoes this when the block is
        // built.
        w.TxtAncre.Text           = $"{InsertionBlock.ColumnName(colonne)}{ligne + 1}";

        // Sans bloc, les cases reprennent les valeurs par défaut d'un bloc neuf.
        var modele = bloc ?? new InsertionBlock();
        w.ChkFormats.IsChecked  = modele.CopyFormats;
        w.ChkFormules.IsChecked = modele.CopyFormulas;
        w.ChkSigne.IsChecked    = modele.InvertSign;
        w.ChkVide.IsChecked     = modele.RemoveWhenEmpty;
        w.ChkStyle.IsChecked    = modele.StyleProperty is not null;
        w.ChkTriDesc.IsChecked  = modele.SortDescending;

        if (bloc is not null)
        {
            // Le même Id : le bloc revu remplace l'ancien au lieu de s'y ajouter.
            w._id = bloc.Id;
            // Source_Changed prend la source choisie, et ses lignes en cache s'il y en a.
            w.ListeSources.SelectedItem = catalog.Find(bloc.Source);
            // Fields are listed in Offset order so the grid shows them in their column order; the
            // stored offsets are copied unchanged.
            foreach (var f in bloc.Fields.OrderBy(f => f.Offset))
            {
                w._champs.Add(new FieldRow
                {
                    Property     = f.Property,
                    Display      = f.Display,
                    Aggregate    = f.Aggregate,
                    NumberFormat = f.NumberFormat,
                    Offset       = f.Offset,
                });
            }
            w.TxtTitre.Text  = bloc.Title;
            w.TxtFiltre.Text = bloc.Filter ?? "";
            w.TxtGroupe.Text = bloc.GroupBy ?? "";
            w.TxtTri.Text    = bloc.SortBy ?? "";
            (bloc.Direction == InsertDirection.Columns ? w.RadColonnes : w.RadLignes).IsChecked = true;
            // Le niveau n'est choisi dans la liste qu'une fois l'arbre chargé (Hierarchie).
            w._niveauRepris = bloc.MaxLevel;
            // The "up to level" option is checked only when the edited block had a level limit.
            if (bloc.MaxLevel is not null) w.RadJusquAu.IsChecked = true;
        }

        // _etape is still 0 here, so the dialog opens on the source step.
        w.Afficher();
        // Only Terminer_Click sets DialogResult to true; closing or cancelling returns null.
        return w.ShowDialog() == true ? w.Resultat : null;
    }

    /// <summary>
    /// Shows only the panel for the current step, marks its chip, and enables Back, Next and Finish
    /// accordingly; it also clears any message.
    /// </summary>
    private void Afficher()
    {
        Etape1.Visibility = _etape == 0 ? Visibility.Visible : Visibility.Collapsed;
        Etape2.Visibility = _etape == 1 ? Visibility.Visible : Visibility.Collapsed;
        Etape3.Visibility = _etape == 2 ? Visibility.Visible : Visibility.Collapsed;
        Etape4.Visibility = _etape == 3 ? Visibility.Visible : Visibility.Collapsed;

        for (var i = 0; i < _jalons.Count; i++) _jalons[i].Current = i == _etape;

        TitreEtape.Text = Jalons[_etape].titre;
        AideEtape.Text  = Jalons[_etape].aide;

        BtnPrecedent.IsEnabled   = _etape > 0;
        // Next is hidden on the last step, where Finish takes its place.
        BtnSuivant.Visibility    = _etape < 3 ? Visibility.Visible : Visibility.Collapsed;
        BtnTerminer.Visibility   = _etape == 3 ? Visibility.Visible : Visibility.Collapsed;

        Dire(null);
    }

    /// <summary>
    /// A null or empty message hides the banner instead of showing an empty one.
    /// </summary>
    private void Dire(string? message)
    {
        Message.Text              = message ?? "";
        BandeauMessage.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Precedent_Click(object sender, RoutedEventArgs e)
    {
        if (_etape == 0) return;
        _etape--;
        Afficher();
    }

    /// <summary>
    /// Each case validates its step and returns early to stay on it; only a passing case reaches
    /// the increment below.
    /// </summary>
    private async void Suivant_Click(object sender, RoutedEventArgs e)
    {
        switch (_etape)
        {
            case 0:
                if (_source is null) { Dire("Choisissez une source."); return; }
                // The wizard stays on step 0 when loading fails. ChargerAsync has already shown
                // the error.
                // Next stays disabled while loading, so a second click cannot skip step 2.
                BtnSuivant.IsEnabled = false;
                var charge = await ChargerAsync();
                BtnSuivant.IsEnabled = true;
                if (!charge) return;
                // Filled only after loading, because properties and hierarchy depth may be
                // inferred from the loaded rows.
                Remplir();
                break;
            case 1:
                if (_champs.Count == 0) { Dire("Ajoutez au moins une colonne."); return; }
                break;
            case 2:
                // A trial selection with the current settings, so filter, group or sort errors are
                // reported before the preview step.
                var essai = RowSelector.Select(_rows, Batir());
                if (!essai.Ok) { Dire(essai.Error); return; }
                break;
        }

        _etape++;
        // The preview is built before Afficher makes step 4 visible.
        if (_etape == 3) Apercu();
        Afficher();
    }

    /// <summary>
    /// Rebuilds the block from the controls and checks it in order: columns, sheet, then anchor.
    /// The first failure is reported and the dialog stays open.
    /// </summary>
    private void Terminer_Click(object sender, RoutedEventArgs e)
    {
        var bloc = Batir();
        if (bloc.Fields.Count == 0)
        {
            Dire("Ajoutez au moins une colonne.");
            return;
        }
        if (string.IsNullOrWhiteSpace(bloc.Sheet))
        {
            Dire("Choisissez une feuille.");
            return;
        }
        // Reference returns (-1, -1) for any text that is not a cell reference.
        if (bloc.Row < 0 || bloc.Column < 0)
        {
            Dire($"« {TxtAncre.Text} » n'est pas une référence de cellule (attendu : A1, C12…).");
            return;
        }
        Resultat     = bloc;
        DialogResult = true;
    }

    // --- étape 1 : la source ----------------------------------------------------

    private void Source_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selecting another source drops the previous rows at once; cached rows are used if
        // present, otherwise the list stays empty until the next step loads it.
        _source = ListeSources.SelectedItem as IReportDataSource;
        _rows   = _source is null ? [] : _catalog.Cached(_source.Name) ?? [];

        InfoSource.Text = _source is null
            ? "—"
            : _catalog.Cached(_source.Name) is { } en
                ? $"{en.Count} enregistrement(s) déjà lus."
                : "Elles seront lues au passage à l'étape suivante.";
    }

    /// <summary>
    /// Always reads through RowsAsync, even when rows are cached. The caller has already checked
    /// that _source is set. The wait cursor is restored in finally on both success and failure.
    /// </summary>
    private async Task<bool> ChargerAsync()
    {
        try
        {
            Cursor = Cursors.Wait;
            _rows  = await _catalog.RowsAsync(_source!.Name);
            return true;
        }
        catch (Exception ex)
        {
            Dire($"Lecture de « {_source!.Description} » : {ex.Message}");
            return false;
        }
        finally { Cursor = null; }
    }

    // --- étape 2 : les propriétés -----------------------------------------------

    private void Remplir()
    {
        ListeProprietes.ItemsSource = Proprietes();
        Hierarchie();
    }

    /// <summary>
    /// The hierarchy zone appears only for a source with a LevelProperty, and the style box only
    /// for one with a StyleProperty. The level list is cleared on each call, so returning to step 1
    /// and advancing again rebuilds it.
    /// </summary>
    private void Hierarchie()
    {
        var arbre = !string.IsNullOrWhiteSpace(_source?.LevelProperty);
        ZoneHierarchie.Visibility  = arbre ? Visibility.Visible : Visibility.Collapsed;
        ChkStyle.Visibility        = string.IsNullOrWhiteSpace(_source?.StyleProperty)
            ? Visibility.Collapsed : Visibility.Visible;

        CboNiveau.Items.Clear();
        if (!arbre) return;

        // la profondeur est déduite des nœuds chargés, jamais devinée
        var maxNiveau = 0;
        // The level property is looked up on the first row and read from every row; values that
        // are not numeric or that throw are skipped. Example: levels 0, 1, 2 give maxNiveau 2.
        if (_rows.Count > 0
            && TypeDescriptor.GetProperties(_rows[0]).Find(_source!.LevelProperty!, true) is { } descr)
        {
            foreach (var o in _rows)
            {
                try { if (RowSelector.AsNumber(descr.GetValue(o)) is { } n && n > maxNiveau) maxNiveau = (int)n; }
                catch { }
            }
        }
        // At least levels 0 and 1 are always offered; for maxNiveau 2 the list is 0, 1, 2.
        for (var i = 0; i <= Math.Max(maxNiveau, 1); i++) CboNiveau.Items.Add(i);
        // A restored level beyond the loaded depth falls back to 0.
        CboNiveau.SelectedItem = _niveauRepris is { } r && r <= maxNiveau ? r : 0;

        AideHierarchie.Text = maxNiveau == 0
            ? "Cette source n'a qu'un seul niveau : tout est déjà déplié."
            : $"Niveau 0 = les racines seules ; l'arbre descend jusqu'au niveau {maxNiveau}. "
              + "Replié, l'état ne montre que les grandes masses ; déplié, il descend au détail.";
    }

    private void Hierarchie_Change(object sender, RoutedEventArgs e)
    {
        if (CboNiveau is null || RadJusquAu is null) return;                // avant l'affichage
        // Choosing "up to level" with no level selected picks the first one, so MaxLevel in Batir
        // has a value.
        if (RadJusquAu.IsChecked == true && CboNiveau.SelectedItem is null && CboNiveau.Items.Count > 0)
            CboNiveau.SelectedIndex = 0;
    }

    /// <summary>
    /// Uses the properties the source declares. Otherwise it infers them from the first row's
    /// descriptors, and returns none when there are no rows.
    /// </summary>
    private IReadOnlyList<ReportProperty> Proprietes()
    {
        if (_source is null) return [];
        if (_source.Properties.Count > 0) return _source.Properties;        // annoncées plutôt que devinées

        if (_rows.Count == 0) return [];
        return TypeDescriptor.GetProperties(_rows[0]).Cast<PropertyDescriptor>()
               .Select(p => new ReportProperty(p.Name, p.DisplayName ?? p.Name, p.PropertyType)).ToList();
    }

    /// <summary>
    /// The selection is copied before the loop. A property already present is skipped. Numeric
    /// properties start with Sum and the others with First.
    /// </summary>
    private void Ajouter_Click(object sender, RoutedEventArgs e)
    {
        foreach (ReportProperty p in ListeProprietes.SelectedItems.Cast<ReportProperty>().ToList())
        {
            if (_champs.Any(c => c.Property == p.Name)) continue;
            _champs.Add(new FieldRow
            {
                Property  = p.Name,
                Display   = p.Display,
                Aggregate = p.IsNumeric ? Aggregate.Sum : Aggregate.First,
            });
        }
        Renumeroter();
    }

    private void Retirer_Click(object sender, RoutedEventArgs e)
    {
        // Copied to a list first, because removing rows changes the grid's selection while it is
        // being enumerated.
        foreach (FieldRow c in GrilleChamps.SelectedItems.Cast<FieldRow>().ToList()) _champs.Remove(c);
        Renumeroter();
    }

    private void Expression_Click(object sender, RoutedEventArgs e)
    {
        var expr = ExpressionDialog.Ask(
            this, "Une valeur calculée à partir des colonnes de la source, par exemple : [Code] + ' — ' + [Libelle]",
            texte: null, Proprietes());
        if (string.IsNullOrWhiteSpace(expr)) return;

        // An expression is stored as a Property starting with "=", and it is not checked against
        // existing columns.
        _champs.Add(new FieldRow { Property = "=" + expr.Trim(), Display = "Expression" });
        Renumeroter();
    }

    private void Monter_Click(object sender, RoutedEventArgs e)   => Deplacer(-1);
    private void Descendre_Click(object sender, RoutedEventArgs e) => Deplacer(+1);

    /// <summary>
    /// Moves the selected column one place up or down. It does nothing at either end, then
    /// reselects the moved row.
    /// </summary>
    private void Deplacer(int pas)
    {
        if (GrilleChamps.SelectedItem is not FieldRow champ) return;
        var i = _champs.IndexOf(champ);
        var j = i + pas;
        if (j < 0 || j >= _champs.Count) return;

        _champs.Move(i, j);
        Renumeroter();
        GrilleChamps.SelectedItem = champ;
    }

    private void Renumeroter()
    {
        for (var i = 0; i < _champs.Count; i++) _champs[i].Offset = i;
    }

    // --- étape 3 : portée, filtre, tri ------------------------------------------

    /// <summary>Ouvre l'éditeur d'expressions (voir <see cref="ExpressionDialog"/>).</summary>
    private void Editeur_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button bouton) return;

        // The button's Tag picks the target box; a missing or unknown tag falls back to the sort
        // box.
        var (cible, invite) = (bouton.Tag as string) switch
        {
            "Filter" => (TxtFiltre, "Ne retenir que les enregistrements qui satisfont cette condition."),
            "Group"  => (TxtGroupe, "Les enregistrements de même valeur ne produiront qu'une ligne."),
            _        => (TxtTri,    "L'ordre dans lequel les enregistrements se présenteront."),
        };

        var resultat = ExpressionDialog.Ask(this, invite, texte: cible.Text, Proprietes());
        // Null means the dialog was cancelled, so the text is left as it was.
        if (resultat is not null) cible.Text = resultat;
    }

    // --- étape 4 : l'aperçu ------------------------------------------------------

    private void Apercu()
    {
        var bloc  = Batir();
        var essai = RowSelector.Select(_rows, bloc);

        GrilleApercu.Columns.Clear();
        GrilleApercu.ItemsSource = null;

        if (!essai.Ok) { InfoApercu.Text = essai.Error; return; }

        for (var i = 0; i < bloc.Fields.Count; i++)
        {
            // Column i binds to Cells[i] of each PreviewRow, matching the order of bloc.Fields.
            GrilleApercu.Columns.Add(new DataGridTextColumn
            {
                Header  = bloc.Fields[i].ToString(),
                Binding = new System.Windows.Data.Binding($"Cells[{i}]"),
                Width   = new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        }

        // Descriptors come from the first result row's First and are reused for every row and
        // field.
        var descr = essai.Rows.Count == 0 ? null : TypeDescriptor.GetProperties(essai.Rows[0].First);
        // Only the first 25 result lines are rendered.
        var montre = essai.Rows.Take(25).Select(r => new PreviewRow
        {
            Cells = bloc.Fields.Select(f => Texte(RowSelector.Value(r, f, descr))).ToArray(),
        }).ToList();
        GrilleApercu.ItemsSource = montre;

        InfoApercu.Text = montre.Count == 0
            ? "Aucun enregistrement ne passe le filtre."
            : $"{essai.Matched} enregistrement(s) retenu(s) → {essai.Rows.Count} ligne(s)."
              + (essai.Rows.Count > 25 ? " Les 25 premières sont montrées." : "");
    }

    /// <summary>
    /// Doubles show thousand separators and up to two decimals, e.g. 1234.5 gives "1,234.5" in an
    /// English culture; dates use the short date pattern.
    /// </summary>
    private static string Texte(object? v) => v switch
    {
        null      => "",
        double d  => d.ToString("#,##0.##", CultureInfo.CurrentCulture),
        DateTime t => t.ToString("d", CultureInfo.CurrentCulture),
        _         => v.ToString() ?? "",
    };

    /// <summary>
    /// Builds a new block from the current controls on every call. Blank text entries become null
    /// through Saisie. StyleProperty is set only when its box is checked, and MaxLevel only when
    /// "up to level" is checked and a level is selected.
    /// </summary>
    private InsertionBlock Batir()
    {
        var (ligne, colonne) = Reference(TxtAncre.Text);

        return new InsertionBlock
        {
            Id            = _id,
            Title         = TxtTitre.Text?.Trim() ?? "",
            Sheet         = CboFeuille.SelectedItem as string ?? "",
            Row           = ligne,
            Column        = colonne,
            Source        = _source?.Name ?? "",
            Direction     = RadColonnes.IsChecked == true ? InsertDirection.Columns : InsertDirection.Rows,
            Filter        = Saisie(TxtFiltre.Text),
            GroupBy       = Saisie(TxtGroupe.Text),
            SortBy        = Saisie(TxtTri.Text),
            SortDescending = ChkTriDesc.IsChecked == true,
            StyleProperty = ChkStyle.IsChecked == true ? _source?.StyleProperty : null,
            LevelProperty = _source?.LevelProperty,
            MaxLevel      = RadJusquAu.IsChecked == true && CboNiveau.SelectedItem is int n ? n : null,
            CopyFormats   = ChkFormats.IsChecked   == true,
            CopyFormulas  = ChkFormules.IsChecked  == true,
            InvertSign    = ChkSigne.IsChecked     == true,
            RemoveWhenEmpty = ChkVide.IsChecked    == true,
            Fields        = _champs.Select(c => new ReportField
            {
                Offset       = c.Offset,
                Property     = c.Property,
                Display      = c.Display,
                Aggregate    = c.Aggregate,
                NumberFormat = Saisie(c.NumberFormat),
            }).ToList(),
        };
    }

    // --- l'ancre : « B5 », pas « (4,1) » -----------------------------------------

    /// <summary>« B5 » / « B$5 » → (ligne 4, colonne 1) en base 0 ; (-1,-1) si ce n'en est pas une.</summary>
    public static (int ligne, int colonne) Reference(string? a1)
    {
        // Dollar signs are dropped and letters upper-cased, e.g. "b$12" becomes "B12".
        var s = (a1 ?? "").Trim().Replace("$", "").ToUpperInvariant();
        if (s.Length < 2) return (-1, -1);

        var i = 0;
        var colonne = 0;
        while (i < s.Length && s[i] is >= 'A' and <= 'Z')
        {
            // Letters are read in base 26 with A = 1: "B" gives 2, and "AA" gives 1 × 26 + 1 = 27.
            // This is why the result subtracts 1.
            colonne = colonne * 26 + (s[i] - 'A' + 1);
            i++;
        }
        // Fails when the text has no letters, or has no digits after them.
        if (i == 0 || i == s.Length) return (-1, -1);

        // NumberStyles.None rejects signs and spaces, and a row of 0 is refused. Example: "B12"
        // gives (11, 1).
        return int.TryParse(s[i..], NumberStyles.None, CultureInfo.InvariantCulture, out var ligne) && ligne >= 1
            ? (ligne - 1, colonne - 1)
            : (-1, -1);
    }

    /// <summary>Une saisie vide devient null ; sinon elle est rognée.</summary>
    internal static string? Saisie(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
