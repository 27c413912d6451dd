// Stand-in for DevExpress WPF bars (DevExpress.Xpf.Bars): bar items with an ItemClick event, a popup menu,
// and the action that puts a ribbon page in place. Nothing is drawn.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/bars", "DevExpress.Xpf.Bars")]

namespace DevExpress.Xpf.Bars
{
    public interface IControllerAction;

    public interface IPopupControl;

    [ContentProperty(nameof(Element))]
    public class InsertAction : IControllerAction
    {
        public int Index { get; set; }
        public string? ContainerName { get; set; }
        public object? Element { get; set; }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class ItemClickEventArgs(BarItem item) : EventArgs
    {
        public BarItem Item { get; } = item;
    }

    public abstract class BarItem : FrameworkContentElement
    {
        public object? Content { get; set; }
        public object? Hint { get; set; }
        public bool IsVisible { get; set; } = true;

        public event ItemClickEventHandler? ItemClick;
    }

    public class BarButtonItem : BarItem;

    public class BarSplitButtonItem : BarButtonItem
    {
        public IPopupControl? PopupControl { get; set; }
    }

    [ContentProperty(nameof(Items))]
    public class PopupMenu : IPopupControl
    {
        public List<BarItem> Items { get; } = [];
    }
}
