// Stand-in for DevExpress Spreadsheet's PDF export (Workbook.ExportToPdf). A renderer is not rebuilt: each
// visible sheet's calculated cell texts are written as lines of plain text into a PDF file.
using System.Text;
using NPOI.SS.UserModel;

namespace DevExpress.Spreadsheet
{
    public partial class Workbook
    {
        private const int LinesPerPage = 60;

        public void ExportToPdf(string fileName)
        {
            var formatter = new DataFormatter();
            var lines = new List<string>();
            for (var i = 0; i < _sheets.Count; i++)
            {
                if (Book.IsSheetHidden(i)) continue;
                lines.Add(_sheets[i].Name);
                // Only a row's existing cells are joined, four spaces apart, so blank cells leave
                // no gap and columns do not line up, unlike DevExpress, which prints cells in
                // their grid positions.
                foreach (IRow row in _sheets[i].Npoi)
                    lines.Add(string.Join("    ", row.Cells.Select(c => Text(c, formatter))));
                lines.Add("");
            }
            var pages = lines.Chunk(LinesPerPage).Select(Page).ToList();

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Characters outside code page 1252 come out as '?' under the encoder's default
            // fallback, whereas DevExpress embeds fonts that show them.
            var ansi = Encoding.GetEncoding(1252);
            using var pdf = new MemoryStream();
            var offsets = new List<long>();
            void Write(string text) { var b = ansi.GetBytes(text); pdf.Write(b, 0, b.Length); }
            void Object(string body) { offsets.Add(pdf.Position); Write($"{offsets.Count} 0 obj\n{body}\nendobj\n"); }

            Write("%PDF-1.4\n");
            var kids = string.Join(" ", pages.Select((_, p) => $"{4 + 2 * p} 0 R"));
            Object("<< /Type /Catalog /Pages 2 0 R >>");
            Object($"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>");
            Object("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            foreach (var content in pages)
            {
                Object($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {offsets.Count + 2} 0 R >>");
                Object($"<< /Length {ansi.GetByteCount(content)} >>\nstream\n{content}\nendstream");
            }
            var xref = pdf.Position;
            Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) Write($"{o:D10} 00000 n \n");
            Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllBytes(fileName, pdf.ToArray());
        }

        /// <summary>What the cell shows: a formula's result as the last calculation left it.</summary>
        private static string Text(ICell cell, DataFormatter formatter) => cell.CellType != CellType.Formula
            ? formatter.FormatCellValue(cell)
            : cell.CachedFormulaResultType switch
            {
                CellType.Numeric => formatter.FormatRawCellContents(cell.NumericCellValue, cell.CellStyle.DataFormat, cell.CellStyle.GetDataFormatString()),
                CellType.Boolean => cell.BooleanCellValue ? "TRUE" : "FALSE",
                CellType.Error => FormulaError.ForInt(cell.ErrorCellValue).String,
                _ => cell.StringCellValue,
            };

        /// <summary>The content stream of one page: its lines from the top, in Helvetica 9.</summary>
        private static string Page(string[] lines)
        {
            var text = new StringBuilder("BT /F1 9 Tf 12 TL 40 800 Td\n");
            foreach (var line in lines)
                text.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            return text.Append("ET").ToString();
        }
    }
}
