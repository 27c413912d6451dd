// Stand-in for DevExpress WPF ribbon (DevExpress.Xpf.Ribbon): pages and groups that hold bar items, and
// the ribbon control's quick access toolbar settings. Nothing is drawn.
using System.Windows.Controls;
using System.Windows.Markup;
using DevExpress.Xpf.Bars;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/ribbon", "DevExpress.Xpf.Ribbon")]

namespace DevExpress.Xpf.Ribbon
{
    [ContentProperty(nameof(Groups))]
    public class RibbonPage
    {
        public object? Caption { get; set; }
        public List<RibbonPageGroup> Groups { get; } = [];
    }

    [ContentProperty(nameof(Items))]
    public class RibbonPageGroup
    {
        public string? Caption { get; set; }
        public List<BarItem> Items { get; } = [];
    }

    public class RibbonControl : Control
    {
        public RibbonQuickAccessToolbarShowMode ToolbarShowMode { get; set; }
        public bool ToolbarShowCustomizationButton { get; set; } = true;
    }

    public enum RibbonQuickAccessToolbarShowMode
    {
        Hide,
    }
}
