// Stand-in for DevExpress Spreadsheet (DevExpress.Spreadsheet): the document model that TalsaVel calls.
// Workbook.cs and Worksheet.cs carry it out on NPOI's XSSF model.
using System.Drawing;

namespace DevExpress.Spreadsheet
{
    public interface IWorkbook : IServiceProvider, Utils.IBatchUpdateable
    {
        WorksheetCollection Worksheets { get; }
        XtraSpreadsheet.DocumentOptions Options { get; }
        Functions.WorkbookFunctions Functions { get; }
        void Calculate();
        void CalculateFull();
        void SaveDocument(string fileName, DocumentFormat format);
        void SaveDocument(Stream stream, DocumentFormat format);
        bool LoadDocument(Stream stream, DocumentFormat format);
        void ExportToPdf(string fileName);
    }

    public interface WorksheetCollection : IEnumerable<Worksheet>
    {
        Worksheet ActiveWorksheet { get; set; }
        Worksheet this[int index] { get; }
        Worksheet Add(string name);
        void Remove(Worksheet worksheet);
    }

    public interface Worksheet
    {
        string Name { get; }
        bool Visible { set; }
        CellCollection Cells { get; }
        IRangeProvider Range { get; }
        RowCollection Rows { get; }
        ColumnCollection Columns { get; }
        CellRange GetUsedRange();
        void ClearContents(CellRange range);
        void Clear(CellRange range);
    }

    public interface CellCollection
    {
        Cell this[int rowIndex, int columnIndex] { get; }
    }

    public interface IRangeProvider
    {
        CellRange FromLTRB(int leftColumnIndex, int topRowIndex, int rightColumnIndex, int bottomRowIndex);
        CellRange Union(IEnumerable<CellRange> ranges);
    }

    public interface CellRange
    {
        int TopRowIndex { get; }
        int BottomRowIndex { get; }
        int LeftColumnIndex { get; }
        int RightColumnIndex { get; }
        CellValue Value { get; }
        string Formula { get; }
        string FormulaInvariant { set; }
        bool HasFormula { get; }
        string NumberFormat { set; }
        Color FillColor { set; }
        SpreadsheetFont Font { get; }
        Alignment Alignment { get; }
        void SetValue(object value);
        string GetReferenceA1();
        void CopyFrom(CellRange source, PasteSpecial pasteOptions);
    }

    public interface Cell : CellRange;

    public interface Row : CellRange
    {
        void Delete();
    }

    public interface Column : CellRange
    {
        void Delete();
    }

    public interface RowCollection
    {
        Row this[int index] { get; }
        void Insert(int index, int count);
    }

    public interface ColumnCollection
    {
        Column this[int index] { get; }
        void Insert(int index, int count);
    }

    public interface SpreadsheetFont
    {
        string Name { set; }
        double Size { set; }
        bool Bold { set; }
        bool Italic { set; }
        Color Color { set; }
    }

    public interface Alignment
    {
        int Indent { set; }
    }

    /// <summary>
    /// Xlsx is the only format here, and the stub workbook's load and save ignore the format
    /// argument; DevExpress also reads and writes other formats such as Xls and Csv.
    /// </summary>
    public enum DocumentFormat
    {
        Xlsx,
    }

    [Flags]
    public enum PasteSpecial
    {
        Formulas = 1,
        Formats = 2,
    }

    /// <summary>A cell's value: empty, number, text, boolean, date or error.</summary>
    public class CellValue
    {
        internal static readonly CellValue Empty = new(null);

        private readonly object? _value;
        private readonly bool _error;

        /// <param name="value">null, double, string, bool or DateTime; for an error, its text.</param>
        internal CellValue(object? value, bool error = false)
        {
            _value = value;
            _error = error;
        }

        public bool IsEmpty => _value is null;
        public bool IsNumeric => _value is double;
        public double NumericValue => _value is double d ? d : 0;
        public bool IsBoolean => _value is bool;
        public bool BooleanValue => _value is true;
        public bool IsDateTime => _value is DateTime;
        public DateTime DateTimeValue => _value is DateTime d ? d : default;
        /// <summary>
        /// This is internal in the stub, so code outside it cannot test a value for an error;
        /// DevExpress's CellValue has a public IsError and an ErrorValue.
        /// </summary>
        internal bool IsError => _error;
        public string? TextValue => _value is string s && !_error ? s : null;

        public object? ToObject() => _value;
    }
}
