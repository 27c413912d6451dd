// Stand-in for DevExpress WPF spreadsheet control (DevExpress.Xpf.Spreadsheet): a control that holds a
// Workbook of the DevExpress stand-in and a selected cell. It draws no grid and builds no ribbon.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Markup;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Bars;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/spreadsheet", "DevExpress.Xpf.Spreadsheet")]

namespace DevExpress.Xpf.Spreadsheet
{
    public class SpreadsheetControl : Control
    {
        private (int Row, int Column) _selection;

        public CommandBarStyle CommandBarStyle { get; set; }
        public ActiveViewType ActiveViewType { get; set; }
        public ObservableCollection<IControllerAction> RibbonActions { get; } = [];

        public IWorkbook Document { get; private set; } = new Workbook();

        /// <summary>
        /// One cell: the top-left cell of the range set last (A1 when none), read on the active sheet of
        /// the document held now.
        /// </summary>
        public CellRange SelectedCell
        {
            get => Document.Worksheets.ActiveWorksheet.Cells[_selection.Row, _selection.Column];
            set => _selection = (value.TopRowIndex, value.LeftColumnIndex);
        }

        public bool CreateNewDocument()
        {
            Document = new Workbook();
            _selection = default;
            return true;
        }

        public void SaveDocument(string fileName, DocumentFormat format) => Document.SaveDocument(fileName, format);
    }

    public enum CommandBarStyle
    {
        Ribbon,
    }

    public enum ActiveViewType
    {
        Normal,
    }

    public static class DefaultBarItemNames
    {
        public const string RibbonCategory_Default = "RibbonCategory_Default";
    }
}
