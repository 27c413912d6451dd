// Stand-in for DevExpress (DevExpress.Utils, DevExpress.XtraSpreadsheet and DevExpress.XtraSpreadsheet.Export):
// the batch-update contract and the export options that TalsaVel sets.
namespace DevExpress.Utils
{
    public interface IBatchUpdateable
    {
        void BeginUpdate();
        void EndUpdate();
    }
}

namespace DevExpress.XtraSpreadsheet.Export
{
    public enum CustomFunctionExportMode
    {
        /// <summary>The cell keeps the formula text that calls the function (what NPOI always writes).</summary>
        Formula,
    }

    public class WorkbookExportOptions
    {
        public CustomFunctionExportMode CustomFunctionExportMode { get; set; }
    }
}

namespace DevExpress.XtraSpreadsheet
{
    public class DocumentOptions
    {
        public Export.WorkbookExportOptions Export { get; } = new();
    }
}
