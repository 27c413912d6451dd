namespace TalsaVel.Views;

using TalsaVel.Data;
using TalsaVel.Engine;
using TalsaVel.Functions;
using TalsaVel.Model;
using TalsaVel.Storage;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Bars;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

/// <summary>
/// Le concepteur : un tableur <b>Archibald</b> — classeur, feuilles, mise en forme,
/// formules (dont les fonctions du rapport), graphes — et, en regard, la liste des
/// blocs insérés. Le document est un véritable classeur Excel (format .xlsx).
///
/// Le concepteur ne touche jamais la base de données : il n'a sous les yeux que les
/// sources de données de son catalogue.
/// </summary>
public partial class ReportDesignerControl : UserControl
{
    private readonly ObservableCollection<BlockRow> _blocs = new();

    private string? _fichier;
    private TemplateEntry? _entree;
    private ReportTemplate _gabarit = new();
    private ReportSourceCatalog _catalog = new();
    /// <summary>
    /// Until Configure runs, the functions are wired to NoDashboardValues, so a template opened
    /// before configuration still recognises them.
    /// </summary>
    private CustomFunctionRegistry _registre = new(static () => NoDashboardValues.Instance);
    private IQuickInsert? _assistant;

    public ReportDesignerControl()
    {
        InitializeComponent();
        ListeBlocs.ItemsSource = _blocs;

        // Dès la première entrée à l'écran : un document vierge, installé comme doit l'être
        // celui qu'on ouvrirait, afin que les fonctions y soient reconnues avant même tout
        // chargement.
        Loaded += (_, _) =>
        {
            // Nouveau installs the functions on the blank workbook, as Charger does for an opened
            // one.
            Nouveau();

            // La barre d'accès rapide n'existe qu'une fois le composant un peu créé : on la
            // retire alors, en sachant que ce peut être trop tôt.
            SansAccesRapide();
        };
    }

    /// <summary>
    /// Masque la barre d'accès rapide du ruban. Si le ruban n'existe pas encore, on
    /// retente, quelques fois, une fois le chargement avancé.
    /// </summary>
    private void SansAccesRapide(int reste = 5)
    {
        // The ribbon is built by the spreadsheet control and may not exist yet when Loaded fires.
        var ruban = Trouver<DevExpress.Xpf.Ribbon.RibbonControl>(Sheet);
        if (ruban is null)
        {
            if (reste > 0)
            {
                // The retry is queued at Loaded priority, so it runs after the pending layout
                // work. With the default budget of 5 there are at most six tries in all; after
                // that the quick access toolbar stays as it is.
                Dispatcher.BeginInvoke(() => SansAccesRapide(reste - 1),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
            return;
        }

        ruban.ToolbarShowMode = DevExpress.Xpf.Ribbon.RibbonQuickAccessToolbarShowMode.Hide;
        ruban.ToolbarShowCustomizationButton = false;
    }

    /// <summary>
    /// Le premier <typeparamref name="T"/> de l'arbre visuel sous <paramref name="racine"/>,
    /// en profondeur d'abord ; null s'il n'y en a pas.
    /// </summary>
    private static T? Trouver<T>(DependencyObject racine) where T : DependencyObject
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(racine); i++)
        {
            var enfant = System.Windows.Media.VisualTreeHelper.GetChild(racine, i);
            if (enfant is T trouve)
            {
                return trouve;
            }

            if (Trouver<T>(enfant) is { } dessous)
            {
                return dessous;
            }
        }

        return null;
    }

    /// <summary>
    /// Volet « Blocs » : le bouton de pliage masque ou affiche la liste, son titre et son aide.
    /// </summary>
    private void PliBlocs_Change(object sender, RoutedEventArgs e)
    {
        // Pendant la construction, le bouton peut se « plier » avant que la liste soit là.
        if (ListeBlocs is null || AideBlocs is null || TitreBlocs is null)
        {
            return;
        }

        var afficher = PliBlocs.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ListeBlocs.Visibility = afficher;
        AideBlocs.Visibility = afficher;
        TitreBlocs.Visibility = afficher;
    }

    /// <summary>Le catalogue des sources offertes au concepteur, et les tableaux de bord.</summary>
    public void Configure(ReportSourceCatalog catalog, Func<IDashboardValues> dashboards)
    {
        _catalog = catalog;
        // The registry is rebuilt with the new dashboards and a lambda that reads _catalog on each
        // call, so a later catalog change reaches the functions without a rebuild. Its
        // installation on the current workbook follows at once.
        _registre = new CustomFunctionRegistry(dashboards, () => _catalog);
        _registre.Install(Sheet.Document);
    }

    /// <summary>
    /// Comble les jeux que les fonctions ont réclamés. La source est chargée
    /// hors du calcul Archibald, lequel n'a jamais besoin de l'attendre. L'opération
    /// se répète : une seule passe ne suffit pas lorsqu'une formule chaîne
    /// plusieurs sources, et chaque tour n'emmène que ce qui manque encore.
    /// </summary>
    private async Task Combler()
    {
        // At most three rounds. Each round loads only the data sets still pending, then a full
        // recalculation lets formulas that chain sources ask for the next ones. The loop stops
        // early once nothing is pending or when FulfillAsync reports failure.
        for (var tour = 0; tour < 3 && _registre.Sources.HasPending; tour++)
        {
            if (!await _registre.Sources.FulfillAsync())
            {
                break;
            }

            // CalculateFull, not Calculate: the cells that asked for data already hold a result,
            // so only a full recalculation makes them read the data just loaded.
            Classeur.CalculateFull();
        }
    }

    /// <summary>Dossier par défaut des ouvertures et enregistrements.</summary>
    public string? TemplateFolder { get; set; }

    /// <summary>
    /// Espace de gabarits partagé (<see cref="ITemplateStorage"/>). Quand il est
    /// fourni, « Ouvrir », « Enregistrer » et « Enregistrer sous » travaillent
    /// <b>via cet espace</b>. Sans espace, on retombe sur <see cref="TemplateFolder"/>
    /// et les fichiers purs .xlsx.
    /// </summary>
    public ITemplateStorage? TemplateStorage { get; set; }

    /// <summary>L'assistant de saisie, s'il est fourni par l'hôte.</summary>
    public IQuickInsert? QuickInsert
    {
        get => _assistant;
        set
        {
            _assistant = value;
            BarAssistant.IsVisible = value is not null;
            if (value is not null)
            {
                BarAssistant.Content = value.Caption;
                BarAssistant.Hint = value.Hint;
            }
        }
    }

    /// <summary>Le classeur édité par l'Archibald — porté par le SpreadsheetControl.</summary>
    private IWorkbook Classeur => Sheet.Document;

    // ──────────────────────── onglet Fichier ────────────────────────

    private void BarNouveau_ItemClick(object sender, ItemClickEventArgs e) => Nouveau();

    private void BarOuvrir_ItemClick(object sender, ItemClickEventArgs e) =>
        Ouvrir_Click(sender, new RoutedEventArgs());

    private void BarImporter_ItemClick(object sender, ItemClickEventArgs e) =>
        Importer_Click(sender, new RoutedEventArgs());

    private void BarEnregistrer_ItemClick(object sender, ItemClickEventArgs e) =>
        Enregistrer_Click(sender, new RoutedEventArgs());

    private void BarEnregistrerSous_ItemClick(object sender, ItemClickEventArgs e) =>
        EnregistrerSous_Click(sender, new RoutedEventArgs());

    // ──────────────────────── onglet Archibald ────────────────────────

    private void BarInserer_ItemClick(object sender, ItemClickEventArgs e) => Inserer_Click(sender, new RoutedEventArgs());

    /// <summary>
    /// Ouvre l'assistant livré par l'hôte, puis écrit dans la feuille les cellules
    /// qu'il a produites.
    /// </summary>
    private void BarAssistant_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (_assistant is null)
        {
            return;
        }

        var (feuille, ligne, colonne) = Curseur();
        QuickInsertResult? resultat;
        try
        {
            resultat = _assistant.Ask(Window.GetWindow(this), feuille, ligne, colonne);
        }
        catch (Exception exc)
        {
            Dire("Assistant : " + exc.Message);
            return;
        }

        if (resultat is null)
        {
            return;
        }

        // The sheet name returned by the assistant is matched exactly, case included.
        var cible = Classeur.Worksheets.FirstOrDefault(w => w.Name == feuille);
        if (cible is null)
        {
            Dire($"Feuille « {feuille} » introuvable.");
            return;
        }

        try
        {
            // BeginUpdate and EndUpdate bracket the batch of cell writes, and the finally block
            // makes sure EndUpdate runs even if one write fails.
            Classeur.BeginUpdate();
            try
            {
                foreach (var cellule in resultat.Cells)
                {
                    var plage = cible.Cells[cellule.Row, cellule.Column];

                    // Le texte d'abord, la formule ensuite.
                    if (cellule.Text is not null)
                    {
                        plage.SetValue(cellule.Text);
                    }

                    if (cellule.FormulaInvariant is not null)
                    {
                        plage.FormulaInvariant = cellule.FormulaInvariant;
                    }

                    if (!string.IsNullOrEmpty(cellule.NumberFormat))
                    {
                        plage.NumberFormat = cellule.NumberFormat;
                    }

                    // Parse may return null for a missing or unreadable style, and the cell is
                    // then left unstyled.
                    CellStyleSpec.Parse(cellule.Style)?.ApplyTo(plage);
                }
            }
            finally
            {
                Classeur.EndUpdate();
            }

            if (resultat.Block is not null)
            {
                Poser(resultat.Block);
            }

            Classeur.Calculate();
            Rafraichir(resultat.Message ?? "Posé.");
        }
        catch (Exception exc)
        {
            Dire("Assistant : " + exc.Message);
        }
    }

    private void BarModifier_ItemClick(object sender, ItemClickEventArgs e) => Modifier_Click(sender, new RoutedEventArgs());
    private void BarSupprimer_ItemClick(object sender, ItemClickEventArgs e) => Supprimer_Click(sender, new RoutedEventArgs());
    private void BarActualiser_ItemClick(object sender, ItemClickEventArgs e) => Actualiser_Click(sender, new RoutedEventArgs());
    private void BarExecuter_ItemClick(object sender, ItemClickEventArgs e) => Executer_Click(sender, new RoutedEventArgs());

    /// <summary>
    /// Pose l'une des fonctions Archibald dans la cellule active, prête à remplir.
    /// Par défaut : la valeur d'un tableau de bord.
    /// </summary>
    private void BarFormule_ItemClick(object sender, ItemClickEventArgs e)
    {
        // With no Tag, such as a click on the split button's own face, the default is
        // ValeurTableauDeBord.
        var formule = ((e.Item as DevExpress.Xpf.Bars.BarItem)?.Tag as string) switch
        {
            "ChercheValeur" => "=ChercheValeur(\"valeur\",\"colonne\",\"source\",\"champ\")",
            "SommeAvecConditions" => "=SommeAvecConditions(\"source\",\"[Montant]\",\"\")",
            _ => "=ValeurTableauDeBord(\"tableau\",\"colonne\",\"rubrique\")",
        };

        try
        {
            Sheet.SelectedCell.FormulaInvariant = formule;
            Dire("Formule posée : remplacez les libellés entre guillemets.");
        }
        catch (Exception exc)
        {
            Dire("Insertion de la formule : " + exc.Message);
        }
    }

    /// <summary>
    /// Colle dans la cellule active la cellule de tableau de bord mise au presse-papiers
    /// par son menu contextuel : la formule se rédige toute seule.
    /// </summary>
    private void BarCollerCellule_ItemClick(object sender, ItemClickEventArgs e)
    {
        var reference = Functions.DashboardCellClipboard.Read();
        if (reference is null)
        {
            Dire("Le presse-papiers ne contient pas de cellule de tableau de bord. " +
                "Ouvrez un tableau, clic droit sur la cellule voulue, « Copier ».");
            return;
        }

        try
        {
            Sheet.SelectedCell.FormulaInvariant = Functions.DashboardCellClipboard.ToFormula(reference);
            Classeur.Calculate();
            Dire($"{reference.Dashboard} · {reference.Column} · {reference.Rubric} — formule posée en {Sheet.SelectedCell.GetReferenceA1()}.");
        }
        catch (Exception exc)
        {
            Dire("Collage : " + exc.Message);
        }
    }

    // ──────────────────────── document ────────────────────────

    /// <summary>
    /// Crée un nouveau gabarit : un document vierge par <c>CreateNewDocument</c>, puis
    /// les fonctions installées sur ce classeur.
    /// </summary>
    private void Nouveau()
    {
        Sheet.CreateNewDocument();
        _registre.Install(Classeur);
        _gabarit = new ReportTemplate();
        _fichier = null;
        _entree = null;
        Rafraichir("Nouveau gabarit.");
    }

    /// <summary>
    /// Ouvre directement le gabarit du fichier indiqué, sans passer par le sélecteur.
    /// </summary>
    public async void OuvrirFichier(string chemin)
    {
        try
        {
            var octets = await File.ReadAllBytesAsync(chemin);
            // The path is recorded only after Charger succeeds, so a failed load leaves _fichier
            // and _entree as they were.
            Charger(octets);
            _fichier = chemin;
            _entree = null;
            Rafraichir("Ouvert : " + Path.GetFileName(chemin));
            await Combler();
        }
        catch (Exception exc)
        {
            Dire("Ouverture : " + exc.Message);
        }
    }

    /// <summary>Ouvrir : depuis l'espace de gabarits s'il est fourni, sinon un fichier.</summary>
    private async void Ouvrir_Click(object sender, RoutedEventArgs e)
    {
        // When a shared storage is set, every open goes through it, and TemplateFolder and the
        // file dialog are not used.
        if (TemplateStorage is { } espace)
        {
            await OuvrirDepuisEspace(espace);
            return;
        }

        var boite = new OpenFileDialog
        {
            Filter = "Gabarit d'état (*.xlsx)|*.xlsx|Tous les fichiers|*.*",
            InitialDirectory = Dossier(),
        };

        if (boite.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        try
        {
            var octets = await File.ReadAllBytesAsync(boite.FileName);
            Charger(octets);
            _fichier = boite.FileName;
            _entree = null;
            Rafraichir("Ouvert : " + Path.GetFileName(boite.FileName));
            await Combler();
        }
        catch (Exception exc)
        {
            Dire("Ouverture : " + exc.Message);
        }
    }

    /// <summary>
    /// Importe un classeur Excel comme nouveau gabarit d'état, puis le range dans
    /// l'espace de gabarits. Aucun bloc n'est créé : ils se posent ensuite à la main.
    /// </summary>
    private async void Importer_Click(object sender, RoutedEventArgs e)
    {
        if (TemplateStorage is not { } espace)
        {
            Dire("Aucun espace de gabarits : « Ouvrir » lit directement les fichiers.");
            return;
        }

        var boite = new OpenFileDialog
        {
            Filter = "Classeur (*.xlsx)|*.xlsx|Tous les fichiers|*.*",
            InitialDirectory = Dossier(),
        };

        if (boite.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        try
        {
            Cursor = Cursors.Wait;
            var octets = await File.ReadAllBytesAsync(boite.FileName);
            Charger(octets);
            // An imported workbook starts with no file and no entry, so if the user declines to
            // store it, a later Save asks where it should go.
            _fichier = null;
            _entree = null;
            // The wait cursor is cleared before the dialog opens, so the user does not see it
            // while choosing.
            Cursor = null;

            var entrees = await espace.ListAsync();
            if (!TemplatePickerDialog.Enregistrer(
                    Window.GetWindow(this), espace.Description, entrees,
                    Path.GetFileNameWithoutExtension(boite.FileName), out var nom, out var cible))
            {
                Rafraichir("Ouvert sans être rangé : " + Path.GetFileName(boite.FileName));
                return;
            }

            await EcrireDansEspace(espace, cible, nom);
            if (_entree is null)
            {
                // The write failed and EcrireDansEspace has shown why; the workbook stays open,
                // not stored.
                Rafraichir();
                return;
            }

            Rafraichir("Importé dans « " + espace.Description + " » : " + (_entree?.Name ?? nom));
            await Combler();
        }
        catch (Exception exc)
        {
            Dire("Import : " + exc.Message);
        }
        finally
        {
            Cursor = null;
        }
    }

    private async Task OuvrirDepuisEspace(ITemplateStorage espace)
    {
        try
        {
            Cursor = Cursors.Wait;
            var entrees = await espace.ListAsync();
            Cursor = null;

            var choix = TemplatePickerDialog.Ouvrir(Window.GetWindow(this), espace.Description, entrees);
            if (choix is null)
            {
                return;
            }

            Cursor = Cursors.Wait;
            var octets = await espace.ReadAsync(choix);
            Charger(octets);
            _entree = choix;
            _fichier = null;
            Rafraichir("Ouvert : " + choix.Name);
            await Combler();
        }
        catch (Exception exc)
        {
            Dire("Ouverture : " + exc.Message);
        }
        finally
        {
            Cursor = null;
        }
    }

    private void Charger(byte[] octets)
    {
        // Les fonctions doivent être connues du classeur avant le chargement.
        _registre.Install(Classeur);

        using (var ms = new MemoryStream(octets))
        {
            // LoadDocument swaps in a new workbook, so the functions installed just above stay on
            // the old one; installing again below is what keeps report formulas recognised after a
            // load.
            Classeur.LoadDocument(ms, DocumentFormat.Xlsx);
        }

        // LoadDocument remplace le classeur : on y installe de nouveau les fonctions.
        _registre.Install(Classeur);

        // Les blocs sont lus avant le calcul.
        _gabarit = TemplateStore.Read(Classeur);
        TemplateMarkers.Apply(Classeur, _gabarit);
        Classeur.Calculate();
    }

    /// <summary>Enregistre : via l'espace s'il est fourni, sinon sur le fichier.</summary>
    private async void Enregistrer_Click(object sender, RoutedEventArgs e)
    {
        if (TemplateStorage is { } espace)
        {
            // With no entry in the storage yet, Save turns into Save As. This is the same rule as
            // for a file without a path below.
            if (_entree is null)
            {
                // Jamais d'Enregistrer en silence : le gabarit doit avoir une place.
                EnregistrerSous_Click(sender, e);
                return;
            }

            await EcrireDansEspace(espace, _entree, _entree.Name);
            return;
        }

        if (_fichier is null)
        {
            EnregistrerSous_Click(sender, e);
            return;
        }

        Enregistrer(_fichier);
    }

    private async void EnregistrerSous_Click(object sender, RoutedEventArgs e)
    {
        if (TemplateStorage is { } espace)
        {
            await EnregistrerSousDansEspace(espace);
            return;
        }

        var boite = new SaveFileDialog
        {
            Filter = "Gabarit d'état (*.xlsx)|*.xlsx",
            AddExtension = true,
            InitialDirectory = Dossier(),
            FileName = _fichier is null ? "gabarit.xlsx" : Path.GetFileName(_fichier),
        };

        if (boite.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        Enregistrer(boite.FileName);
    }

    private async Task EnregistrerSousDansEspace(ITemplateStorage espace)
    {
        try
        {
            Cursor = Cursors.Wait;
            var entrees = await espace.ListAsync();
            Cursor = null;

            if (!TemplatePickerDialog.Enregistrer(
                    Window.GetWindow(this), espace.Description, entrees,
                    _entree?.Name ?? "Nouveau gabarit", out var nom, out var cible))
            {
                return;
            }

            await EcrireDansEspace(espace, cible, nom);
        }
        catch (Exception exc)
        {
            Dire("Enregistrement : " + exc.Message);
        }
        finally
        {
            Cursor = null;
        }
    }

    private async Task EcrireDansEspace(ITemplateStorage espace, TemplateEntry cible, string nom)
    {
        try
        {
            Cursor = Cursors.Wait;
            // The blocks are written into the workbook before it is serialised, otherwise the
            // saved bytes would not carry them.
            TemplateStore.Write(Classeur, _gabarit);
            using var ms = new MemoryStream();
            Classeur.SaveDocument(ms, DocumentFormat.Xlsx);

            // The entry returned by the storage replaces _entree, so later saves go to the place
            // just written, under its stored name.
            _entree = await espace.WriteAsync(cible, nom, ms.ToArray());
            _fichier = null;
            Dire("Enregistré : " + _entree.Name);
        }
        catch (Exception exc)
        {
            Dire("Enregistrement : " + exc.Message);
        }
        finally
        {
            Cursor = null;
        }
    }

    private void Enregistrer(string chemin)
    {
        try
        {
            // Les blocs d'abord : ils sont du gabarit, donc du classeur enregistré.
            TemplateStore.Write(Classeur, _gabarit);
            Sheet.SaveDocument(chemin, DocumentFormat.Xlsx);
            _fichier = chemin;
            _entree = null;
            Dire("Enregistré : " + Path.GetFileName(chemin));
        }
        catch (Exception exc)
        {
            Dire("Enregistrement : " + exc.Message);
        }
    }

    private string Dossier()
    {
        // TemplateFolder is used only if it exists on disk; otherwise the folder of the current
        // file is used, and if there is none, an empty string leaves the choice to the dialog.
        if (!string.IsNullOrEmpty(TemplateFolder) && Directory.Exists(TemplateFolder))
        {
            return TemplateFolder;
        }

        return _fichier is null ? "" : Path.GetDirectoryName(_fichier) ?? "";
    }

    // ──────────────────────── blocs d'insertion ────────────────────────

    private void Inserer_Click(object sender, RoutedEventArgs e)
    {
        // With an empty catalog the wizard would have nothing to offer, so it is not opened.
        if (_catalog.Sources.Count == 0)
        {
            Dire("Aucune source de données n'est offerte au concepteur.");
            return;
        }

        var (feuille, ligne, colonne) = Curseur();
        var bloc = InsertionWizard.Ask(Window.GetWindow(this), _catalog, Feuilles(), feuille, ligne, colonne);
        if (bloc is null)
        {
            return;
        }

        Poser(bloc);
        Rafraichir("Bloc posé en " + bloc.SheetReference + ".");
    }

    private void Modifier_Click(object sender, RoutedEventArgs e)
    {
        // The block selected in the list wins over the block under the cursor.
        var bloc = Choisi() ?? SousLeCurseur();
        if (bloc is null)
        {
            Dire("Choisissez un bloc dans la liste, ou placez-vous sur l'une de ses cellules.");
            return;
        }

        var revu = InsertionWizard.Ask(Window.GetWindow(this), _catalog, Feuilles(), bloc.Sheet, bloc.Row, bloc.Column, bloc);
        if (revu is null)
        {
            return;
        }

        // Le bloc précédent est d'abord retiré de la feuille et du gabarit.
        TemplateMarkers.Clear(Classeur, new ReportTemplate { Blocks = { bloc } });
        _gabarit.Blocks.Remove(bloc);

        Poser(revu);
        Rafraichir("Bloc modifié en " + revu.SheetReference + ".");
    }

    private void Supprimer_Click(object sender, RoutedEventArgs e)
    {
        var bloc = Choisi() ?? SousLeCurseur();
        if (bloc is null)
        {
            Dire("Choisissez un bloc à supprimer.");
            return;
        }

        if (MessageBox.Show(Window.GetWindow(this),
            "Supprimer le bloc " + bloc.SheetReference + " ?\n\nLa mise en forme et le contenu des cellules restent en place ; seule la définition du bloc est retirée.",
            "Supprimer le bloc", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        TemplateMarkers.Clear(Classeur, new ReportTemplate { Blocks = { bloc } });
        _gabarit.Blocks.Remove(bloc);
        Rafraichir("Bloc " + bloc.SheetReference + " supprimé.");
    }

    /// <summary>
    /// Pose un bloc sur le classeur et l'enregistre au gabarit — en remplaçant un bloc
    /// de même identifiant, de manière que « modifier » ne crée jamais deux fois.
    /// </summary>
    private void Poser(InsertionBlock bloc)
    {
        // Any block with the same Id is removed before the add, so a block edited in the wizard
        // replaces its old entry and never appears twice in the template.
        _gabarit.Blocks.RemoveAll(b => b.Id == bloc.Id);
        _gabarit.Blocks.Add(bloc);
        // Only the new block is applied, wrapped in a one-block template, so the markers of the
        // other blocks are left untouched.
        TemplateMarkers.Apply(Classeur, new ReportTemplate { Blocks = { bloc } });
    }

    private InsertionBlock? Choisi() => (ListeBlocs.SelectedItem as BlockRow)?.Block;

    private InsertionBlock? SousLeCurseur()
    {
        var (feuille, ligne, colonne) = Curseur();
        return _gabarit.At(feuille, ligne, colonne);
    }

    /// <summary>Sélectionner un bloc dans la liste montre son emplacement sur la feuille.</summary>
    private void Bloc_Changed(object sender, SelectionChangedEventArgs e)
    {
        var bloc = Choisi();
        if (bloc is null)
        {
            return;
        }

        try
        {
            var feuille = Classeur.Worksheets.FirstOrDefault(w => string.Equals(w.Name, bloc.Sheet, StringComparison.OrdinalIgnoreCase));
            if (feuille is null)
            {
                return;
            }

            Classeur.Worksheets.ActiveWorksheet = feuille;

            // L'étendue du bloc : ses champs, dans le sens choisi.
            var etendue = bloc.Fields.Count == 0 ? 0 : bloc.Fields.Max(f => f.Offset);
            CellRange plage = bloc.Direction == InsertDirection.Rows
                ? feuille.Range.FromLTRB(bloc.Column, bloc.Row, bloc.Column + etendue, bloc.Row)
                : feuille.Range.FromLTRB(bloc.Column, bloc.Row, bloc.Column, bloc.Row + etendue);

            Sheet.SelectedCell = plage;
        }
        catch
        {
            // Une navigation ratée ne doit jamais gêner la liste.
        }
    }

    // ──────────────────────── utilitaires ────────────────────────

    /// <summary>Emplacement de la cellule active : feuille, ligne, colonne (0 de départ).</summary>
    private (string Feuille, int Ligne, int Colonne) Curseur()
    {
        try
        {
            var feuille = Classeur.Worksheets.ActiveWorksheet;
            var cellule = Sheet.SelectedCell;
            return (feuille.Name, cellule.TopRowIndex, cellule.LeftColumnIndex);
        }
        catch
        {
            // If there is no active sheet or selection, the first sheet at row 0, column 0 is
            // used. This throws if the workbook has no sheets at all.
            return (Classeur.Worksheets[0].Name, 0, 0);
        }
    }

    private IReadOnlyList<string> Feuilles() =>
        TemplateStore.ReportSheets(Classeur).Select(w => w.Name).ToList();

    // ──────────────────────── exécution de l'aperçu ────────────────────────

    private async void Executer_Click(object sender, RoutedEventArgs e)
    {
        // With no blocks the run would only copy the template, so it is refused here.
        if (_gabarit.Blocks.Count == 0)
        {
            Dire("Ce gabarit ne contient aucun bloc : le rapport serait la copie du modèle.");
            return;
        }

        try
        {
            Dire("Exécution…");
            Cursor = Cursors.Wait;

            // Les blocs d'abord : l'exécution part du classeur qui les porte.
            TemplateStore.Write(Classeur, _gabarit);

            var runner = new ReportRunner(_catalog);
            // The install delegate is passed so that the runner can put the functions on any
            // workbook it creates.
            var (rapport, detail) = await runner.RunAsync(
                Classeur,
                _registre.Install,
                _registre.Sources);
            // Markers are applied again after the run so the designer's sheet shows the blocks
            // once more.
            TemplateMarkers.Apply(Classeur, _gabarit);

            new ReportResultWindow(rapport, detail, _registre, _entree?.Name ?? Path.GetFileNameWithoutExtension(_fichier ?? "rapport"))
            {
                Owner = Window.GetWindow(this),
            }.Show();

            Dire(detail.Ok
                ? $"{detail.BlocksRun} bloc(s), {detail.RowsWritten} ligne(s)."
                : $"{detail.Errors.Count} anomalie(s) — voir la fenêtre du rapport.");
        }
        catch (Exception exc)
        {
            Dire("Exécution : " + exc.Message);
        }
        finally
        {
            Cursor = null;
        }
    }

    /// <summary>
    /// Relit les sources puis recalcule le classeur Archibald.
    /// </summary>
    private async void Actualiser_Click(object sender, RoutedEventArgs e)
    {
        // Both the catalog cache and the pending data sets are reset before recalculating, so all
        // data is fetched again instead of reused.
        _catalog.Invalidate();
        _registre.Sources.Reset();

        try
        {
            Cursor = Cursors.Wait;
            // This full recalculation makes the formulas ask again for the data they need; Combler
            // then loads it.
            Classeur.CalculateFull();
            await Combler();
            Dire("Sources relues.");
        }
        finally
        {
            Cursor = null;
        }
    }

    // ──────────────────────── affichage ────────────────────────

    private void Rafraichir(string? message = null)
    {
        _blocs.Clear();
        // The list is sorted by sheet, case ignored, then by row, then by column, whatever the
        // order of the template.
        foreach (var bloc in _gabarit.Blocks
            .OrderBy(b => b.Sheet, StringComparer.OrdinalIgnoreCase)
            .ThenBy(b => b.Row)
            .ThenBy(b => b.Column))
        {
            _blocs.Add(new BlockRow { Block = bloc });
        }

        // Modify and Delete are enabled only while at least one block exists.
        BarModifier.IsEnabled = BarSupprimer.IsEnabled = _blocs.Count > 0;

        Dire(message);
    }

    private void Dire(string? message)
    {
        // A null message leaves the status bar unchanged; Rafraichir relies on this when called
        // without a message.
        if (message is null)
        {
            return;
        }

        // The status bar shows the storage entry name first, then the file name, and "gabarit non
        // enregistré" if neither is set.
        var nom = _entree?.Name ?? (_fichier is null ? "gabarit non enregistré" : Path.GetFileName(_fichier));
        Etat.Text = $"{message}    ·    {nom}    ·    {_gabarit.Blocks.Count} bloc(s)";
    }
}
