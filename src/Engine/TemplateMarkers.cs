// Template et marqueurs. Le template (blocs d'insertion) est sauvegardé dans une feuille
// technique cachée du classeur ("@PelteTraDesign").
// Les marqueurs colorent les cellules concernées, sans jamais écraser une valeur saisie.

using DevExpress.Spreadsheet;

namespace TalsaVel.Engine;

/// <summary>Marqueurs visuels sur le classeur : l'ancre et les champs d'un bloc sont teintés.</summary>
public static class TemplateMarkers
{
    // Un vert doux : ancre = teinte plus présente, champ habituel = teinte plus légère.
    private static readonly System.Drawing.Color Teinte       = System.Drawing.Color.FromArgb(232, 243, 212); // sauge très claire (champ habituel)
    private static readonly System.Drawing.Color TeinteAncre  = System.Drawing.Color.FromArgb(210, 232, 168); // sauge un cran plus présent (cellule d'ancrage)

    /// <summary>
    /// Tints every field cell of each block and writes the field text into cells that hold neither
    /// a value nor a formula. Blocks whose sheet name matches no worksheet, case ignored, are skipped.
    /// </summary>
    public static void Apply(IWorkbook workbook, ReportTemplate template)
    {
        // One update batch for all blocks; the finally ensures EndUpdate runs even if a cell
        // access throws.
        workbook.BeginUpdate();
        try
        {
            foreach (var bloc in template.Blocks)
            {
                var ws = workbook.Worksheets.FirstOrDefault(w => string.Equals(w.Name, bloc.Sheet, StringComparison.OrdinalIgnoreCase));
                if (ws is null) continue;
                foreach (var f in bloc.Fields)
                {
                    var cell = CellOf(ws, bloc, f);
                    // Offset 0 is the anchor cell itself, so it gets the stronger tint.
                    cell.FillColor = f.Offset == 0 ? TeinteAncre : Teinte;
                    // An existing value or formula is never overwritten; only empty cells receive
                    // the marker text.
                    if (cell.Value.IsEmpty && !cell.HasFormula)
                        cell.SetValue(f.ToString()); // marqueur = le texte du champ
                }
                // Un bloc sans champ sur l'ancre — teinte l'ancre comme point de référence.
                if (bloc.Fields.All(f => f.Offset != 0))
                    ws.Cells[bloc.Row, bloc.Column].FillColor = TeinteAncre;
            }
        }
        finally { workbook.EndUpdate(); }
    }

    /// <summary>
    /// Removes only the fill colour; marker texts written by Apply stay in the cells.
    /// </summary>
    public static void Clear(IWorkbook workbook, ReportTemplate template)
    {
        workbook.BeginUpdate();
        try
        {
            foreach (var bloc in template.Blocks)
            {
                var ws = workbook.Worksheets.FirstOrDefault(w => string.Equals(w.Name, bloc.Sheet, StringComparison.OrdinalIgnoreCase));
                if (ws is null) continue;
                // The anchor is cleared separately because Apply may have tinted it even when no
                // field sits on it.
                ws.Cells[bloc.Row, bloc.Column].FillColor = System.Drawing.Color.Empty;
                foreach (var f in bloc.Fields)
                    CellOf(ws, bloc, f).FillColor = System.Drawing.Color.Empty;
            }
        }
        finally { workbook.EndUpdate(); }
    }

    /// <summary>
    /// Vertical blocks lay fields down the rows from the anchor, horizontal blocks across the
    /// columns; offset 2 from anchor (5,3) gives (7,3) or (5,5).
    /// </summary>
    private static Cell CellOf(Worksheet ws, Model.InsertionBlock bloc, Model.ReportField f)
        => bloc.Direction == Model.InsertDirection.Columns
            ? ws.Cells[bloc.Row + f.Offset, bloc.Column]
            : ws.Cells[bloc.Row, bloc.Column + f.Offset];
}
