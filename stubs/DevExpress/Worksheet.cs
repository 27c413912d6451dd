// Stand-in for DevExpress Spreadsheet's worksheets and ranges (DevExpress.Spreadsheet): a sheet of NPOI and
// rectangles of its cells. Cells are made only when something is written into them.
using System.Drawing;
using NPOI.SS.Formula.Eval;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace DevExpress.Spreadsheet
{
    /// <summary>
    /// Write-only in this stub, while DevExpress's Worksheet.Visible can also be read.
    /// </summary>
    internal sealed class Sheet(Workbook workbook, XSSFSheet sheet) : Worksheet, CellCollection, IRangeProvider, RowCollection, ColumnCollection
    {
        internal const int LastRow = 1048575, LastColumn = 16383;

        internal Workbook Workbook => workbook;
        internal XSSFSheet Npoi => sheet;

        public string Name => sheet.SheetName;

        public bool Visible
        {
            set => workbook.Book.SetSheetHidden(workbook.Book.GetSheetIndex(sheet), value ? SheetState.Visible : SheetState.Hidden);
        }

        public CellCollection Cells => this;
        public IRangeProvider Range => this;
        public RowCollection Rows => this;
        public ColumnCollection Columns => this;

        public Cell this[int rowIndex, int columnIndex] => At(rowIndex, columnIndex, rowIndex, columnIndex);

        internal Zone At(int top, int left, int bottom, int right, ValueEval? evaluated = null)
            => new(this, [(top, left, bottom, right)], evaluated);

        /// <summary>The rectangle of the cells that hold something; A1 on an empty sheet.</summary>
        public CellRange GetUsedRange()
        {
            var rows = sheet.Cast<IRow>().Where(r => r.Cells.Count > 0).ToList();
            if (rows.Count == 0) return At(0, 0, 0, 0);
            return At(rows.Min(r => r.RowNum), rows.Min(r => (int)r.FirstCellNum),
                      rows.Max(r => r.RowNum), rows.Max(r => r.LastCellNum - 1));
        }

        public void ClearContents(CellRange range)
        {
            foreach (var cell in ((Zone)range).Existing()) cell.SetBlank();
            workbook.Changed();
        }

        public void Clear(CellRange range)
        {
            foreach (var cell in ((Zone)range).Existing().ToList()) cell.Row.RemoveCell(cell);
            workbook.Changed();
        }

        public CellRange FromLTRB(int leftColumnIndex, int topRowIndex, int rightColumnIndex, int bottomRowIndex)
            => At(topRowIndex, leftColumnIndex, bottomRowIndex, rightColumnIndex);

        public CellRange Union(IEnumerable<CellRange> ranges)
            => new Zone(this, ranges.SelectMany(r => ((Zone)r).Areas).ToList(), null);

        /// <summary>The last column that holds a cell, on any row.</summary>
        internal int LastUsedColumn => sheet.Cast<IRow>().Select(r => r.LastCellNum - 1).DefaultIfEmpty(-1).Max();

        Row RowCollection.this[int index] => At(index, 0, index, LastColumn);

        Column ColumnCollection.this[int index] => At(0, index, LastRow, index);

        /// <summary>Moves the rows from index down; formulas everywhere follow the moved cells.</summary>
        void RowCollection.Insert(int index, int count)
        {
            if (index <= sheet.LastRowNum) sheet.ShiftRows(index, sheet.LastRowNum, count);
            workbook.Changed();
        }

        void ColumnCollection.Insert(int index, int count)
        {
            var last = LastUsedColumn;
            if (index <= last) sheet.ShiftColumns(index, last, count, true, true);
            workbook.Changed();
        }

        internal ICell Make(int row, int column)
        {
            var r = sheet.GetRow(row) ?? sheet.CreateRow(row);
            return r.GetCell(column) ?? r.CreateCell(column);
        }

        internal ICell? Find(int row, int column) => sheet.GetRow(row)?.GetCell(column);
    }

    /// <summary>One or more rectangles of a sheet: a cell, a whole row, a whole column or a union.</summary>
    internal sealed class Zone(Sheet sheet, List<(int Top, int Left, int Bottom, int Right)> areas, ValueEval? evaluated)
        : Cell, Row, Column, SpreadsheetFont, Alignment
    {
        internal List<(int Top, int Left, int Bottom, int Right)> Areas => areas;

        private bool WholeRow => areas[0].Left == 0 && areas[0].Right == Sheet.LastColumn;
        private bool WholeColumn => areas[0].Top == 0 && areas[0].Bottom == Sheet.LastRow;

        public int TopRowIndex => areas[0].Top;
        public int BottomRowIndex => areas[0].Bottom;
        public int LeftColumnIndex => areas[0].Left;
        public int RightColumnIndex => areas[0].Right;

        private ICell? First => sheet.Find(TopRowIndex, LeftColumnIndex);

        /// <summary>The first cell's value; for a function's argument, the value that the calculation gave it.</summary>
        public CellValue Value => evaluated is null ? Read(First) : FromEval(evaluated, First);

        public string Formula => First is { CellType: CellType.Formula } c ? "=" + c.CellFormula : "";

        public string FormulaInvariant
        {
            set => Each(c => c.SetCellFormula(value.StartsWith('=') ? value[1..] : value));
        }

        public bool HasFormula => First?.CellType == CellType.Formula;

        public string NumberFormat
        {
            set
            {
                var format = sheet.Workbook.Book.CreateDataFormat().GetFormat(value);
                Each(c => sheet.Workbook.Restyle(c, "format:" + value, s => s.DataFormat = format));
            }
        }

        /// <summary>Color.Empty takes the fill off.</summary>
        public Color FillColor
        {
            set => Each(c => sheet.Workbook.Restyle(c, "fill:" + value.ToArgb(), s =>
            {
                if (value.IsEmpty) { s.FillPattern = FillPattern.NoFill; return; }
                s.SetFillForegroundColor(new XSSFColor([value.R, value.G, value.B]));
                s.FillPattern = FillPattern.SolidForeground;
            }));
        }

        public SpreadsheetFont Font => this;
        public Alignment Alignment => this;

        string SpreadsheetFont.Name { set => Each(c => sheet.Workbook.Refont(c, "name:" + value, f => f.FontName = value)); }
        double SpreadsheetFont.Size { set => Each(c => sheet.Workbook.Refont(c, "size:" + value, f => f.FontHeightInPoints = value)); }
        bool SpreadsheetFont.Bold { set => Each(c => sheet.Workbook.Refont(c, "bold:" + value, f => f.IsBold = value)); }
        bool SpreadsheetFont.Italic { set => Each(c => sheet.Workbook.Refont(c, "italic:" + value, f => f.IsItalic = value)); }
        Color SpreadsheetFont.Color
        {
            set => Each(c => sheet.Workbook.Refont(c, "color:" + value.ToArgb(), f => f.SetColor(new XSSFColor([value.R, value.G, value.B]))));
        }

        int Alignment.Indent { set => Each(c => sheet.Workbook.Restyle(c, "indent:" + value, s => s.Indention = (short)value)); }

        /// <summary>Takes the place of the cells' formula or value; a date gets a date format when it has none.</summary>
        public void SetValue(object value) => Each(c =>
        {
            if (c.CellType == CellType.Formula) c.SetBlank();
            switch (value)
            {
                case null: c.SetBlank(); break;
                case string s: c.SetCellValue(s); break;
                case bool b: c.SetCellValue(b); break;
                case DateTime d:
                    c.SetCellValue(d);
                    if (c.CellStyle.DataFormat == 0) sheet.Workbook.Restyle(c, "format:#14", s => s.DataFormat = 14);
                    break;
                case IConvertible n when n is not char: c.SetCellValue(n.ToDouble(null)); break;
                default: c.SetCellValue(value.ToString()); break;
            }
        });

        public string GetReferenceA1() => string.Join(",", areas.Select(a =>
            new CellRangeAddress(a.Top, a.Bottom, a.Left, a.Right).FormatAsString()));

        /// <summary>
        /// Copies a row into a row, or a column into a column, as an Excel paste: formats are the
        /// cells' styles; formulas and constants are copied, the formulas' relative references moved.
        /// </summary>
        public void CopyFrom(CellRange source, PasteSpecial pasteOptions)
        {
            var from = (Zone)source;
            var npoi = sheet.Npoi;
            if (pasteOptions.HasFlag(PasteSpecial.Formats))
                foreach (var c in from.Existing().ToList())
                    Cell(c).CellStyle = c.CellStyle;
            if (!pasteOptions.HasFlag(PasteSpecial.Formulas)) return;

            var before = Existing().ToDictionary(c => (c.RowIndex, c.ColumnIndex), c => c.CellStyle);
            var policy = new CellCopyPolicy { IsCopyCellValue = true, IsCopyCellFormula = true, IsCopyCellStyle = false, IsCopyHyperlink = false };
            // Formulas and values are copied here only from a whole row onto a whole row or from a
            // whole column onto a whole column; any other pair of ranges gets the formats alone,
            // whereas DevExpress's CopyFrom pastes between any ranges.
            if (WholeRow && from.WholeRow && npoi.GetRow(from.TopRowIndex) is { } row)
                ((XSSFRow)(npoi.GetRow(TopRowIndex) ?? npoi.CreateRow(TopRowIndex))).CopyRowFrom(row, policy);
            else if (WholeColumn && from.WholeColumn)
                ((XSSFColumn)(npoi.GetColumn(LeftColumnIndex) ?? npoi.CreateColumn(LeftColumnIndex)))
                    .CopyColumnFrom(npoi.GetColumn(from.LeftColumnIndex, true), policy);
            // NPOI makes the copied cells anew, so they get back the formats they had.
            foreach (var c in Existing())
                if (before.TryGetValue((c.RowIndex, c.ColumnIndex), out var style)) c.CellStyle = style;
            sheet.Workbook.Changed();
        }

        /// <summary>Deletes the rows or the columns of the zone; the cells after them move back.</summary>
        public void Delete()
        {
            var npoi = sheet.Npoi;
            if (WholeRow)
            {
                if (npoi.GetRow(TopRowIndex) is { } row) npoi.RemoveRow(row);
                if (TopRowIndex + 1 <= npoi.LastRowNum) npoi.ShiftRows(TopRowIndex + 1, npoi.LastRowNum, -1);
            }
            else
            {
                var last = sheet.LastUsedColumn;
                npoi.RemoveColumn(npoi.GetColumn(LeftColumnIndex) ?? npoi.CreateColumn(LeftColumnIndex));
                if (LeftColumnIndex + 1 <= last) npoi.ShiftColumns(LeftColumnIndex + 1, last, -1);
            }
            sheet.Workbook.Changed();
        }

        /// <summary>The cell at the same place as <paramref name="other"/> once this zone's first row or column is taken for the source's.</summary>
        private ICell Cell(ICell other) => WholeRow
            ? sheet.Make(TopRowIndex, other.ColumnIndex)
            : sheet.Make(other.RowIndex, LeftColumnIndex);

        /// <summary>The cells of the zone that exist.</summary>
        internal IEnumerable<ICell> Existing() => areas.SelectMany(a => Enumerable
            .Range(a.Top, Math.Max(0, Math.Min(a.Bottom, sheet.Npoi.LastRowNum) - a.Top + 1))
            .Select(r => sheet.Npoi.GetRow(r)).OfType<IRow>()
            .SelectMany(r => r.Cells.Where(c => c.ColumnIndex >= a.Left && c.ColumnIndex <= a.Right)));

        /// <summary>Writes into every cell of the zone, made if needed; a whole row or column only where cells are.</summary>
        private void Each(Action<ICell> write)
        {
            // Formatting a whole row or column reaches only the cells that already exist here, so
            // empty cells and cells made later stay plain; in DevExpress, row and column
            // formatting covers the whole row or column.
            var cells = WholeRow || WholeColumn
                ? Existing().ToList()
                : areas.SelectMany(a => Enumerable.Range(a.Top, a.Bottom - a.Top + 1)
                    .SelectMany(r => Enumerable.Range(a.Left, a.Right - a.Left + 1).Select(c => sheet.Make(r, c)))).ToList();
            foreach (var c in cells) write(c);
            sheet.Workbook.Changed();
        }

        internal static CellValue Read(ICell? c)
        {
            if (c is null) return CellValue.Empty;
            var type = c.CellType == CellType.Formula ? c.CachedFormulaResultType : c.CellType;
            return type switch
            {
                CellType.Numeric when DateUtil.IsCellDateFormatted(c) => new CellValue(DateTime.FromOADate(c.NumericCellValue)),
                CellType.Numeric => new CellValue(c.NumericCellValue),
                CellType.String => new CellValue(c.StringCellValue),
                CellType.Boolean => new CellValue(c.BooleanCellValue),
                CellType.Error => new CellValue(FormulaError.ForInt(c.ErrorCellValue).String, error: true),
                _ => CellValue.Empty,
            };
        }

        private static CellValue FromEval(ValueEval v, ICell? cell) => v switch
        {
            NumberEval n when cell is not null && DateUtil.IsCellDateFormatted(cell) => new CellValue(DateTime.FromOADate(n.NumberValue)),
            NumberEval n => new CellValue(n.NumberValue),
            StringEval s => new CellValue(s.StringValue),
            BoolEval b => new CellValue(b.BooleanValue),
            ErrorEval e => new CellValue(e.ErrorString, error: true),
            _ => CellValue.Empty,
        };
    }
}
