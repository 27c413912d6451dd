using System.IO;
using System.Windows;
using DevExpress.Spreadsheet;
using TalsaVel.Engine;
using TalsaVel.Functions;
using Microsoft.Win32;
using System.Linq;
using DocumentFormat = DevExpress.Spreadsheet.DocumentFormat;

namespace TalsaVel.Views;

/// <summary>
/// The computed report. Formulas are left as formulas; saving as xlsx replaces the
/// custom ones by their values.
/// </summary>
public partial class ReportResultWindow : Window
{
    /// <summary>
    /// Names of the custom functions installed in the workbook; the xlsx save uses them to find the
    /// formulas to replace by their values.
    /// </summary>
    private readonly IReadOnlyList<string> _fonctions;
    private readonly string _nomPropose;

    public ReportResultWindow(IWorkbook rapport, RunReport compte,
        CustomFunctionRegistry registre, string nomPropose)
    {
        InitializeComponent();

        // The functions have to be known by the workbook showing the report. The register
        // goes in first, then again once the copy of the report is loaded, and the formulas
        // are computed over there.
        _fonctions = registre.Names;
        _nomPropose = nomPropose;
        // Installed before loading so formulas in the copied workbook can resolve the custom names
        // as they are read in.
        registre.Install(Sheet.Document);

        // The report goes through an in-memory xlsx copy, so the window shows its own workbook and
        // never edits the caller's one.
        using (var tampon = new MemoryStream())
        {
            rapport.SaveDocument(tampon, DocumentFormat.Xlsx);
            tampon.Position = 0;
            Sheet.Document.LoadDocument(tampon, DocumentFormat.Xlsx);
        }
        // Installed again after loading, since loading the copy may reset what the first install
        // set up; only then is the computation run.
        registre.Install(Sheet.Document);
        Sheet.Document.Calculate();

        Resume.Text = $"{compte.BlocksRun} bloc(s) déroulé(s), {compte.RowsWritten} ligne(s) produite(s).";

        // Errors come first, then notes; the banner stays hidden when both lists are empty.
        var messages = compte.Errors.Concat(compte.Notes).ToList();
        if (messages.Count > 0)
        {
            Erreurs.Text = string.Join("\n", messages);
            BandeauErreurs.Visibility = Visibility.Visible;
        }
    }

    // Both formats are saved from the workbook shown on screen.

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Classeur Excel (*.xlsx)|*.xlsx",
            FileName = System.IO.Path.GetFileNameWithoutExtension(_nomPropose) + ".xlsx",
            AddExtension = true,
        };
        // A cancelled or closed dialog returns false or null, and nothing is saved.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The count is the number of custom formulas turned into plain values; zero keeps the
            // short message.
            var rafraichis = ReportExporter.SaveAsExcel(Sheet.Document, dialog.FileName, _fonctions);
            Resume.Text = rafraichis == 0
                ? $"Enregistré : {dialog.FileName}"
                : $"Enregistré : {dialog.FileName} — {rafraichis} formule(s) personnalisée(s) "
                  + "remplacée(s) par leur valeur.";
        }
        catch (Exception erreur)
        {
            // A failed save leaves the window open and the workbook unchanged; only the message is
            // shown.
            System.Windows.MessageBox.Show(this, erreur.Message, "Enregistrement",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Pdf_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Document PDF (*.pdf)|*.pdf",
            FileName = System.IO.Path.GetFileNameWithoutExtension(_nomPropose) + ".pdf",
            AddExtension = true,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The PDF is written from the workbook as computed on screen, with no custom formula
            // replaced.
            ReportExporter.SaveAsPdf(Sheet.Document, dialog.FileName);
            Resume.Text = $"Enregistré : {dialog.FileName}";
        }
        catch (Exception erreur)
        {
            System.Windows.MessageBox.Show(this, erreur.Message, "Enregistrement",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
