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
        private CellRange? _selection;

        public CommandBarStyle CommandBarStyle { get; set; }
        public ActiveViewType ActiveViewType { get; set; }
        public ObservableCollection<IControllerAction> RibbonActions { get; } = [];

        public IWorkbook Document { get; private set; } = new Workbook();

        /// <summary>The cell set last, else A1 of the active sheet.</summary>
        public CellRange SelectedCell
        {
            get => _selection ?? Document.Worksheets.ActiveWorksheet.Cells[0, 0];
            set => _selection = value;
        }

        public bool CreateNewDocument()
        {
            Document = new Workbook();
            _selection = null;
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
