using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DevExpress.Spreadsheet;
using DevExpress.XtraSpreadsheet.Export;

namespace TalsaVel.Engine
{
    /// <summary>
    /// Enregistre le résultat d'une exécution : Excel ou PDF.
    /// </summary>
    public static class ReportExporter
    {
        /// <summary>
        /// Xlsx, fonctions personnalisées gelées. Retourne le nombre de cellules figées.
        ///
        /// Le fichier reste un .xlsx ordinaire, ouvrable partout : il ne porte plus que les
        /// valeurs des fonctions de l'outil. Les fonctions Excel standard sont conservées.
        /// </summary>
        public static int SaveAsExcel(IWorkbook workbook, string path, IEnumerable<string> customFunctions)
        {
            // Calculate first so that the frozen values are current results, not whatever was last
            // cached in the cells.
            workbook.Calculate();
            var frozen = FreezeCustomFormulas(workbook, customFunctions);

            // Set after freezing: any tool function left in a formula is exported as its formula
            // text.
            workbook.Options.Export.CustomFunctionExportMode = CustomFunctionExportMode.Formula;
            EnsureFolder(path);
            workbook.SaveDocument(path, DocumentFormat.Xlsx);
            return frozen;
        }

        public static void SaveAsPdf(IWorkbook workbook, string path)
        {
            workbook.Calculate();
            EnsureFolder(path);
            workbook.ExportToPdf(path);
        }

        /// <summary>
        /// Remplace par leur valeur les cellules dont la formule appelle une fonction de l'outil.
        /// </summary>
        public static int FreezeCustomFormulas(IWorkbook workbook, IEnumerable<string> customFunctions)
        {
            var noms = customFunctions.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            if (noms.Count == 0) return 0;

            // The word boundary and the following "(" match only real calls, so a name that
            // appears inside another identifier or in text without a call is not frozen.
            var motif = new Regex(
                @"\b(" + string.Join("|", noms.Select(Regex.Escape)) + @")\s*\(",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            int frozen = 0;
            workbook.BeginUpdate();
            try
            {
                foreach (var worksheet in workbook.Worksheets)
                {
                    CellRange used = worksheet.GetUsedRange();
                    // Sheets with nothing in use are skipped.
                    if (used == null) continue;

                    for (int r = used.TopRowIndex; r <= used.BottomRowIndex; r++)
                    {
                        for (int c = used.LeftColumnIndex; c <= used.RightColumnIndex; c++)
                        {
                            var cell = worksheet.Cells[r, c];
                            if (!cell.HasFormula) continue;

                            var formula = cell.Formula ?? "";
                            if (!motif.IsMatch(formula)) continue;

                            object valeur = cell.Value.ToObject();
                            // Valeur vide : on efface plutôt que d'écrire une chaîne vide.
                            if (valeur == null) worksheet.ClearContents(cell);
                            else                cell.SetValue(valeur);
                            frozen++;
                        }
                    }
                }
            }
            finally
            {
                workbook.EndUpdate();
            }
            return frozen;
        }

        private static void EnsureFolder(string path)
        {
            var dir = Path.GetDirectoryName(path);
            // A bare file name has no directory part and is saved in the current folder with
            // nothing created.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }
    }

    public sealed class RunReport
    {
        public int BlocksRun { get; set; }
        public int RowsWritten { get; set; }
        public List<string> Errors { get; } = new();
        public List<string> Notes { get; } = new();
        public bool Ok => Errors.Count == 0;
    }
}
