// Stand-in for DevExpress Spreadsheet's Workbook (DevExpress.Spreadsheet): an XSSF workbook of NPOI, its
// sheets, its calculation (NPOI's formula evaluator, custom functions as user-defined functions) and
// its styles. ExportToPdf is in Pdf.cs.
using DevExpress.Spreadsheet.Functions;
using NPOI.SS.Formula;
using NPOI.SS.Formula.Eval;
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.UDF;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace DevExpress.Spreadsheet
{
    public partial class Workbook : IWorkbook, WorksheetCollection, WorkbookFunctions
    {
        private readonly List<Sheet> _sheets = [];
        private readonly Dictionary<(short Style, string Change), short> _styles = [];
        private readonly CustomFunctionList _functions;
        private readonly FunctionDescriptions _descriptions = new();
        private XSSFFormulaEvaluator? _evaluator;

        public Workbook()
        {
            _functions = new CustomFunctionList(f => Register([f]));
            Book = new XSSFWorkbook();
            Book.CreateSheet("Sheet1");
            Attach();
        }

        internal XSSFWorkbook Book { get; private set; }

        public WorksheetCollection Worksheets => this;
        public XtraSpreadsheet.DocumentOptions Options { get; } = new();
        public WorkbookFunctions Functions => this;
        CustomFunctionCollection WorkbookFunctions.CustomFunctions => _functions;

        public object? GetService(Type serviceType)
            => serviceType == typeof(ICustomFunctionDescriptionsRegisterService) ? _descriptions : null;

        /// <summary>Nothing is drawn or recalculated on each change, so there is nothing to hold back.</summary>
        public void BeginUpdate() { }
        public void EndUpdate() { }

        /// <summary>
        /// Calculates every formula cell, each on its own: an error, or a function that no one answers,
        /// gives an error value in that cell only. Results already calculated are kept until a cell changes.
        /// </summary>
        public void Calculate()
        {
            _evaluator ??= (XSSFFormulaEvaluator)Book.GetCreationHelper().CreateFormulaEvaluator();
            foreach (var sheet in _sheets)
                foreach (IRow row in sheet.Npoi)
                    foreach (var cell in row.Cells.Where(c => c.CellType == CellType.Formula))
                    {
                        try { _evaluator.EvaluateFormulaCell(cell); }
                        catch (NotImplementedException) { cell.SetCellErrorValue(FormulaError.NAME.Code); }
                        catch (Exception) { cell.SetCellErrorValue(FormulaError.VALUE.Code); }
                    }
        }

        /// <summary>Forgets every result first, so functions that read outside data are called again.</summary>
        public void CalculateFull()
        {
            _evaluator?.ClearAllCachedResultValues();
            Calculate();
        }

        public void SaveDocument(string fileName, DocumentFormat format)
        {
            using var file = File.Create(fileName);
            SaveDocument(file, format);
        }

        public void SaveDocument(Stream stream, DocumentFormat format) => Book.Write(stream, leaveOpen: true);

        public bool LoadDocument(Stream stream, DocumentFormat format)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            Book.Close();
            Book = new XSSFWorkbook(copy);
            _styles.Clear();
            Attach();
            Register(_functions);
            return true;
        }

        /// <summary>Any change to the cells: the next Calculate starts from fresh results.</summary>
        internal void Changed() => _evaluator = null;

        private void Attach()
        {
            _sheets.Clear();
            for (var i = 0; i < Book.NumberOfSheets; i++) _sheets.Add(new Sheet(this, (XSSFSheet)Book.GetSheetAt(i)));
            Changed();
        }

        /// <summary>The functions go to NPOI as a tool pack; after a load, all of them again.</summary>
        private void Register(IReadOnlyCollection<ICustomFunction> functions)
        {
            Book.AddToolPack(new DefaultUDFFinder(
                functions.Select(f => f.Name).ToArray(),
                functions.Select(f => (FreeRefFunction)new FunctionBridge(this, f)).ToArray()));
            Changed();
        }

        internal Sheet SheetAt(int index) => _sheets[index];

        /// <summary>Gives the cell a style that is its own with one change; one style is made for each change of a style.</summary>
        internal void Restyle(ICell cell, string change, Action<XSSFCellStyle> apply)
        {
            var from = cell.CellStyle.Index;
            if (!_styles.TryGetValue((from, change), out var to))
            {
                var style = (XSSFCellStyle)Book.CreateCellStyle();
                style.CloneStyleFrom(cell.CellStyle);
                apply(style);
                _styles[(from, change)] = to = style.Index;
            }
            cell.CellStyle = Book.GetCellStyleAt(to);
        }

        /// <summary>A style change of the font: the style gets a copy of its font with the change.</summary>
        internal void Refont(ICell cell, string change, Action<XSSFFont> apply) => Restyle(cell, "font:" + change, style =>
        {
            var old = (XSSFFont)style.GetFont();
            var font = (XSSFFont)Book.CreateFont();
            font.FontName = old.FontName;
            font.FontHeight = old.FontHeight;
            font.IsBold = old.IsBold;
            font.IsItalic = old.IsItalic;
            font.Underline = old.Underline;
            font.IsStrikeout = old.IsStrikeout;
            if (old.GetXSSFColor() is { } color) font.SetColor(color);
            apply(font);
            style.SetFont(font);
        });

        // WorksheetCollection
        public Worksheet this[int index] => _sheets[index];

        public Worksheet ActiveWorksheet
        {
            get => _sheets[Book.ActiveSheetIndex];
            set => Book.SetActiveSheet(_sheets.IndexOf((Sheet)value));
        }

        public Worksheet Add(string name)
        {
            var sheet = new Sheet(this, (XSSFSheet)Book.CreateSheet(name));
            _sheets.Add(sheet);
            return sheet;
        }

        public void Remove(Worksheet worksheet)
        {
            var index = _sheets.IndexOf((Sheet)worksheet);
            Book.RemoveSheetAt(index);
            _sheets.RemoveAt(index);
            Changed();
        }

        public IEnumerator<Worksheet> GetEnumerator() => _sheets.Cast<Worksheet>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One custom function called by NPOI's evaluator: its arguments and its result converted.</summary>
    internal sealed class FunctionBridge(Workbook workbook, ICustomFunction function) : FreeRefFunction
    {
        public ValueEval Evaluate(ValueEval[] args, OperationEvaluationContext ec)
        {
            ParameterValue result;
            try { result = function.Evaluate(args.Select(Argument).ToList(), null!); }
            catch (Exception) { return ErrorEval.VALUE_INVALID; }
            return Result(result);
        }

        private ParameterValue Argument(ValueEval arg) => arg switch
        {
            RefEval r => ParameterValue.Range(workbook.SheetAt(r.FirstSheetIndex)
                .At(r.Row, r.Column, r.Row, r.Column, r.GetInnerValueEval(r.FirstSheetIndex))),
            AreaEval a => ParameterValue.Range(workbook.SheetAt(a.FirstSheetIndex)
                .At(a.FirstRow, a.FirstColumn, a.LastRow, a.LastColumn, a.GetRelativeValue(0, 0))),
            StringEval s => s.StringValue,
            NumberEval n => n.NumberValue,
            BoolEval b => b.BooleanValue,
            ErrorEval => ParameterValue.Error,
            _ => ParameterValue.Empty,
        };

        private static ValueEval Result(ParameterValue value)
        {
            if (value.IsError || value.IsRange && value.RangeValue.Value.IsError) return ErrorEval.VALUE_INVALID;
            var raw = value.IsRange ? value.RangeValue.Value.ToObject() : value.Value;
            return raw switch
            {
                null => BlankEval.instance,
                double d => new NumberEval(d),
                bool b => BoolEval.ValueOf(b),
                DateTime t => new NumberEval(t.ToOADate()),
                _ => new StringEval(raw.ToString()),
            };
        }
    }
}
