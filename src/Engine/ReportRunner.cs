using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalsaVel.Data;
using TalsaVel.Functions;
using TalsaVel.Model;
using DevExpress.Spreadsheet;

namespace TalsaVel.Engine
{
    /// <summary>
    /// Moteur de génération :
    ///
    ///   1. on écrit les données dans les cellules du tableau, par bloc ;
    ///   2. on exécute les formules (<c>Calculate()</c>).
    /// </summary>
    public sealed class ReportRunner
    {
        private readonly ReportSourceCatalog _catalog;

        public ReportRunner(ReportSourceCatalog catalog)
        {
            _catalog = catalog;
        }

        /// <summary>
        /// Produit une exécution à partir du classeur de <b>conception</b>.
        ///
        /// <c>prepare</c> permet de préparer le classeur de travail avant l'exécution.
        /// </summary>
        public async Task<(IWorkbook Source, RunReport Report)> RunAsync(
            IWorkbook design,
            Action<IWorkbook> prepare = null,
            SourceAccess formulas = null,
            CancellationToken ct = default)
        {
            var report = new RunReport();
            var template = TemplateStore.Read(design);

            // Copie de travail : jamais de conception modifiée
            var book = Duplicate(design);
            // Runs on the copy before markers are cleared and blocks are read, so whatever it
            // changes is seen by every later step.
            prepare?.Invoke(book);

            // Effacer d'abord les marqueurs du modèle
            TemplateMarkers.Clear(book, template);

            var rowsBySource = new Dictionary<string, IReadOnlyList<object>>(StringComparer.OrdinalIgnoreCase);
            // Each source is loaded once even when several blocks use it; a failing source is
            // recorded and its blocks receive no rows.
            foreach (var name in template.Blocks.Select(b => b.Source).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                try { rowsBySource[name] = await _catalog.RowsAsync(name, ct).ConfigureAwait(false); }
                catch (Exception ex) { report.Errors.Add($"Source « {name} » : {ex.Message}"); }
            }

            book.BeginUpdate();
            try
            {
                foreach (var parFeuille in template.Blocks.GroupBy(b => b.Sheet, StringComparer.OrdinalIgnoreCase))
                {
                    // Sheet names are compared ignoring case, as blocks were grouped.
                    var ws = book.Worksheets.FirstOrDefault(w => string.Equals(w.Name, parFeuille.Key, StringComparison.OrdinalIgnoreCase));
                    if (ws == null)
                    {
                        report.Errors.Add($"Feuille « {parFeuille.Key} » introuvable — {parFeuille.Count()} bloc(s) ignoré(s).");
                        continue;
                    }

                    // Bas vers le haut, droite vers gauche.
                    var ordonnes = parFeuille.OrderByDescending(b => b.Row).ThenByDescending(b => b.Column).ToList();

                    for (int j = 0; j < ordonnes.Count; j++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var bloc = ordonnes[j];

                        // A block whose source failed or has no name runs with no rows, and so
                        // follows the empty-result rule.
                        rowsBySource.TryGetValue(bloc.Source ?? "", out var rows);
                        int delta = RunBlock(ws, bloc, rows ?? Array.Empty<object>(), report);
                        if (delta == 0) continue;

                        // Décaler les blocs restants touchés par l'insertion ou la suppression.
                        for (int k = j + 1; k < ordonnes.Count; k++)
                        {
                            var b = ordonnes[k];
                            // A row insertion pushes down every later block lying below it, and a
                            // column insertion, being whole columns, every later block to its right.
                            if (bloc.Direction == InsertDirection.Rows)
                            {
                                if (b.Row > bloc.Row) b.Row += delta;
                            }
                            else if (b.Column > bloc.Column)
                            {
                                b.Column += delta;
                            }
                        }
                    }
                }
            }
            finally { book.EndUpdate(); }

            // La feuille de conception n'a pas sa place dans le résultat.
            var scratch = book.Worksheets.FirstOrDefault(w => w.Name == TemplateStore.SheetName);
            if (scratch != null) book.Worksheets.Remove(scratch);

            // The scratch sheet is removed before calculating so that formulas are not evaluated
            // against it.
            book.Calculate();

            // Données demandées par une formule en attente : on les charge, puis on
            // recalcule — trois tours au plus.
            for (int tour = 0; tour < 3 && formulas != null && formulas.HasPending; tour++)
            {
                if (!await formulas.FulfillAsync(ct).ConfigureAwait(false)) break;
                // A full recalculation is needed because non-volatile functions would otherwise
                // keep their earlier results.
                book.CalculateFull();
            }

            return (book, report);
        }

        /// <summary>
        /// Renvoie le décalage à appliquer aux autres blocs de la feuille.
        /// Positif : le tableau a grandi. Négatif : une ligne ou colonne a été supprimée.
        /// </summary>
        private static int RunBlock(Worksheet ws, InsertionBlock bloc,
            IReadOnlyList<object> rows, RunReport report)
        {
            SelectionResult selected = RowSelector.Select(rows, bloc);
            if (!selected.Ok)
            {
                report.Errors.Add($"{bloc.SheetReference} — {selected.Error}");
                return 0;
            }

            report.BlocksRun++;
            // The returned shift is n - 1 for n rows, -1 when the line is deleted, and 0 when it
            // is emptied or selection fails.
            int n = selected.Rows.Count;

            // Aucun enregistrement : la ligne est supprimée ou vidée
            if (n == 0)
            {
                report.Notes.Add($"{bloc.SheetReference} — aucun enregistrement" +
                                 (bloc.RemoveWhenEmpty ? " : ligne supprimée." : " : ligne laissée vide."));
                if (bloc.RemoveWhenEmpty)
                {
                    // Deleting the template line is what produces the -1 shift; when the line is
                    // only emptied, its formulas and formatting remain.
                    if (bloc.Direction == InsertDirection.Rows) ws.Rows[bloc.Row].Delete();
                    else ws.Columns[bloc.Column].Delete();
                    return -1;   // les blocs placés dessous remontent
                }
                foreach (var f in bloc.Fields) ws.ClearContents(CellOf(ws, bloc, 0, f));
                return 0;
            }

            var first = selected.Rows[0].First;
            // Property descriptors come from the first row and are reused for every row, so all
            // rows are expected to share its type.
            var props = TypeDescriptor.GetProperties(first);

            // Dupliquer la ligne AVANT d'écrire, pour qu'elle garde ses formules et sa mise en forme
            if (n > 1) Duplicate(ws, bloc, n);

            // A style property not found on the row type gives null, and no styling is applied.
            var styleCol = string.IsNullOrWhiteSpace(bloc.StyleProperty)
                ? null
                : props.Find(bloc.StyleProperty, true);

            for (int i = 0; i < n; i++)
            {
                foreach (var f in bloc.Fields)
                {
                    object v = RowSelector.Value(selected.Rows[i], f, props);
                    Put(ws, CellOf(ws, bloc, i, f), v, bloc.InvertSign, f.NumberFormat);
                }

                // Charte d'affichage lue dans la ligne elle-même. Une ligne sans charte garde
                // sa mise en forme.
                if (styleCol != null) Habiller(ws, bloc, i, styleCol, selected.Rows[i]);
            }
            report.RowsWritten += n;
            // Example: 5 rows insert 4 extra lines, so the blocks below move by 4.
            return n - 1;
        }

        /// <summary>
        /// Insère n - 1 lignes (ou colonnes) après celle du bloc et y recopie, selon le bloc,
        /// mise en forme et formules.
        /// </summary>
        private static void Duplicate(Worksheet ws, InsertionBlock bloc, int n)
        {
            if (bloc.Direction == InsertDirection.Rows)
            {
                ws.Rows.Insert(bloc.Row + 1, n - 1);
                for (int r = 1; r < n; r++)
                {
                    if (bloc.CopyFormats)
                        ws.Rows[bloc.Row + r].CopyFrom(ws.Rows[bloc.Row], PasteSpecial.Formats);
                    if (bloc.CopyFormulas)
                        ws.Rows[bloc.Row + r].CopyFrom(ws.Rows[bloc.Row], PasteSpecial.Formulas);
                }
            }
            else
            {
                ws.Columns.Insert(bloc.Column + 1, n - 1);
                for (int c = 1; c < n; c++)
                {
                    if (bloc.CopyFormats)
                        ws.Columns[bloc.Column + c].CopyFrom(ws.Columns[bloc.Column], PasteSpecial.Formats);
                    if (bloc.CopyFormulas)
                        ws.Columns[bloc.Column + c].CopyFrom(ws.Columns[bloc.Column], PasteSpecial.Formulas);
                }
            }
        }

        /// <summary>
        /// Charte lue dans le texte porté par une propriété de la ligne.
        ///
        /// Seules les cellules écrites par le bloc sont habillées, ce qui laisse le reste
        /// du classeur intact.
        /// </summary>
        private static void Habiller(Worksheet ws, InsertionBlock bloc, int i,
            PropertyDescriptor style, ReportRow ligne)
        {
            CellStyleSpec spec;
            // A failure reading the property leaves the row with its existing formatting.
            try { spec = CellStyleSpec.Parse(style.GetValue(ligne.First)?.ToString()); }
            catch { return; }
            if (spec == null) return;

            var cells = bloc.Fields.Select(f => CellOf(ws, bloc, i, f)).ToList();
            if (cells.Count == 0) return;

            var plage = ws.Range.Union(cells.Cast<CellRange>());
            // The indent goes on the first field's cell only, which is the label cell when fields
            // are in label-first order.
            spec.ApplyTo(plage, indentColumn: cells[0]);
        }

        private static Cell CellOf(Worksheet ws, InsertionBlock bloc, int i, ReportField f)
        {
            return bloc.Direction == InsertDirection.Rows
                ? ws.Cells[bloc.Row + i, bloc.Column + f.Offset]
                : ws.Cells[bloc.Row + f.Offset, bloc.Column + i];
        }

        private static void Put(Worksheet ws, Cell cell, object v, bool invert, string numberFormat)
        {
            if (!string.IsNullOrEmpty(numberFormat))
                cell.NumberFormat = numberFormat;

            switch (v)
            {
                case null:                 ws.ClearContents(cell); return;
                case string s:             cell.SetValue(s); return;
                case bool b:               cell.SetValue(b); return;
                case DateTime dt:          cell.SetValue(dt); return;
                // Durations are stored as fractions of a day, Excel's time unit: 6 hours gives
                // 0.25.
                case TimeSpan ts:          cell.SetValue(ts.TotalDays); return;
            }

            var d = RowSelector.AsNumber(v);
            // Sign inversion applies only to numeric values; strings, dates and booleans are
            // written as they are.
            if (d.HasValue) cell.SetValue(invert ? -d.Value : d.Value);
            else            cell.SetValue(v.ToString() ?? "");
        }

        /// <summary>
        /// Copie d'un classeur par un aller-retour Xlsx en mémoire.
        /// </summary>
        public static IWorkbook Duplicate(IWorkbook source)
        {
            // Going through saved Xlsx means the copy carries only what the file format keeps, and
            // later edits never reach the design workbook.
            var target = new Workbook();
            using var ms = new MemoryStream();
            source.SaveDocument(ms, DocumentFormat.Xlsx);
            ms.Position = 0;
            target.LoadDocument(ms, DocumentFormat.Xlsx);
            return target;
        }
    }
}
