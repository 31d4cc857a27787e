// Stand-in for the CAD host's .NET API: the ribbon and its items; they hold what is set on them and draw nothing.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public class RibbonItemCollection : ObservableCollection<RibbonItem> { }

    public class RibbonItem : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        /// <summary>
        /// Setters here raise no PropertyChanged, unlike the host's ribbon items, whose bound
        /// controls update when a property is set.
        /// </summary>
        public Uri HelpSource { get; set; }
        public string HelpTopic { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public string KeyTip { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; } = true;
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public Orientation Orientation { get; set; } = Orientation.Horizontal;
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public bool IsToolTipEnabled { get; set; } = true;
        public bool ShowToolTipOnDisabled { get; set; }
        public object ToolTip { get; set; }
        public object Tag { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
        public bool IsChecked { get; set; }
    }

    public class RibbonButton : RibbonCommandItem { }
    public class RibbonRowBreak : RibbonItem { }

    public class RibbonListButton : RibbonButton
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
        public RibbonItem Current { get; set; }
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }
    public class RibbonSplitButton : RibbonListButton
    {
        public bool IsSplit { get; set; } = true;
        /// <summary>
        /// Nothing in this stub ever raises DropDownOpened, while the host raises it each time the
        /// split button's list opens.
        /// </summary>
        public event EventHandler DropDownOpened;
    }

    public class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public string Command { get; set; }
        public string HelpTopic { get; set; }
        public Uri HelpSource { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string KeyTip { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string KeyTip { get; set; }
        public bool IsActive { get; set; }
        public bool IsVisible { get; set; } = true;
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    /// <summary>A host without a ribbon leaves Ribbon null; one that shows a ribbon sets it and raises ItemInitialized.</summary>
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
        public static void RaiseItemInitialized() => ItemInitialized?.Invoke(null, new RibbonItemEventArgs());
    }
    public class RibbonItemEventArgs : EventArgs { }
}

namespace Autodesk.Windows
{
    [Flags] public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogResult { Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }
    public enum TaskDialogIcon : ushort { None = 0 }

    /// <summary>Shows its texts on the console and asks the editor's answer source; an answer starting with Y is Yes, N is No, else Cancel/Ok.</summary>
    public class TaskDialog
    {
        public string WindowTitle { get; set; }
        public string MainInstruction { get; set; }
        public string ContentText { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public bool AllowDialogCancellation { get; set; }
        public bool CanBeMinimized { get; set; }
        public int Show(IntPtr hWndOwner)
        {
            var a = Autodesk.AutoCAD.EditorInput.Editor.AnswerSource?.Invoke(string.Join(" ", new[] { WindowTitle, MainInstruction, ContentText }.Where(s => !string.IsNullOrEmpty(s))) + " [" + CommonButtons + "]")?.Trim().ToUpperInvariant() ?? "";
            if (a.StartsWith("Y") && CommonButtons.HasFlag(TaskDialogCommonButtons.Yes)) return (int)TaskDialogResult.Yes;
            if (a.StartsWith("N") && CommonButtons.HasFlag(TaskDialogCommonButtons.No)) return (int)TaskDialogResult.No;
            return (int)(CommonButtons.HasFlag(TaskDialogCommonButtons.Cancel) || AllowDialogCancellation ? TaskDialogResult.Cancel : CommonButtons.HasFlag(TaskDialogCommonButtons.No) ? TaskDialogResult.No : TaskDialogResult.Ok);
        }
    }
}

namespace Autodesk.AutoCAD.Ribbon
{
    public class RibbonPaletteSet : Windows.PaletteSet
    {
        internal RibbonPaletteSet() : base("Ribbon") { }
        public Autodesk.Windows.RibbonControl RibbonControl => Autodesk.Windows.ComponentManager.Ribbon;
    }

    public static class RibbonServices
    {
        private static readonly RibbonPaletteSet palette = new RibbonPaletteSet();
        public static RibbonPaletteSet RibbonPaletteSet => Autodesk.Windows.ComponentManager.Ribbon == null ? null : palette;
    }
}
