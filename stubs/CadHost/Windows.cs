// Stand-in for the CAD host's .NET API: windows, status bar, palette sets and UI bindings; they hold what is set on them and draw nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Windows
{
    public enum Visibility { Hidden = 0, Visible = 1 }
    [Flags] public enum DockSides { None = 0, Left = 4096, Right = 8192, Top = 16384, Bottom = 32768 }

    public class Window
    {
        public enum State { Normal = 0, Minimized = 1, Maximized = 2, Hidden = 3 }
        public State WindowState { get; set; }
        /// <summary>
        /// The handle is always zero here, while the host returns the window's real handle, so code
        /// that passes it on to Win32 calls gets no window.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public bool Visible { get; set; } = true;
        public string Text { get; set; } = "";
        public Size Size { get; set; }
        public Point Location { get; set; }
        public Icon Icon { get; set; }
        public void Focus() { }
        /// <summary>Makes the document that this window shows the active one.</summary>
        public void Activate()
        {
            var dm = ApplicationServices.Core.Application.DocumentManager;
            var doc = dm.Cast<ApplicationServices.Document>().FirstOrDefault(d => d.Window == this);
            if (doc != null) dm.MdiActiveDocument = doc;
        }
    }


    public class Palette
    {
        internal Palette(string name, object content) { Name = name; Content = content; }
        public string Name { get; set; }
        public object Content { get; }
    }

    public class PaletteSet : Window, IEnumerable
    {
        private readonly List<Palette> palettes = new List<Palette>();
        public PaletteSet(string name) { Name = name; Text = name; }
        public PaletteSet(string name, Guid toolId) : this(name) { Id = toolId; }
        public PaletteSet(string name, string cmd, Guid toolId) : this(name, toolId) { Command = cmd; }
        public string Name { get; set; }
        public string Command { get; }
        public Guid Id { get; }
        public int Count => palettes.Count;
        public Palette this[int index] => palettes[index];
        public new bool Visible { get; set; }
        public bool KeepFocus { get; set; }
        public int Opacity { get; set; } = 100;
        public DockSides Dock { get; set; }
        public DockSides DockEnabled { get; set; }
        public int ActivePaletteIndex { get; private set; } = -1;
        public Palette Add(string name, System.Windows.Forms.Control control) => AddPalette(name, control);
        public Palette Add(string name, Uri htmlPage) => AddPalette(name, htmlPage);
        public Palette AddVisual(string name, System.Windows.Media.Visual control) => AddPalette(name, control);
        /// <summary>
        /// The resize flag is ignored in this stub; the host uses it to decide whether the content
        /// follows the palette's size.
        /// </summary>
        public Palette AddVisual(string name, System.Windows.Media.Visual control, bool bResizeContentToPaletteSize) => AddPalette(name, control);
        private Palette AddPalette(string name, object content) { var p = new Palette(name, content); palettes.Add(p); return p; }
        public void Remove(int index) => palettes.RemoveAt(index);
        public void Activate(int index) { ActivePaletteIndex = index; }
        public IEnumerator GetEnumerator() => palettes.GetEnumerator();
    }

    public class StatusBarItem
    {
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public string ToolTipText { get; set; } = "";
        public Icon Icon { get; set; }
    }

    public enum PaneStyles { Normal = 1, NoBorders = 2, PopOut = 4, Command = 8, Stretch = 16, Shadow = 32 }
    public class Pane : StatusBarItem
    {
        public string Text { get; set; } = "";
        public PaneStyles Style { get; set; } = PaneStyles.Normal;
    }

    public class TrayItemBubbleWindowClosedEventArgs : EventArgs { public TrayItemBubbleWindowClosedReason CloseReason { get; internal set; } }
    public enum TrayItemBubbleWindowClosedReason { FailedToCreate = 0, ClosedByUser = 1, TimedOut = 2, HyperlinkClicked = 3, DocumentDeactivated = 4 }
    public enum IconType { None = 0, Information = 1, Warning = 2, Critical = 3 }
    public delegate void TrayItemBubbleWindowClosedEventHandler(object sender, TrayItemBubbleWindowClosedEventArgs e);
    public class TrayItemBubbleWindow
    {
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public string HyperText { get; set; } = "";
        public string HyperLink { get; set; } = "";
        public string Text2 { get; set; } = "";
        public IconType IconType { get; set; }
        public event TrayItemBubbleWindowClosedEventHandler Closed;
        internal void Close(TrayItemBubbleWindowClosedReason r) => Closed?.Invoke(this, new TrayItemBubbleWindowClosedEventArgs { CloseReason = r });
    }
    public class TrayItem : StatusBarItem
    {
        /// <summary>
        /// Only the title and text go to the console, and Closed is never raised here; the host
        /// shows a bubble and raises Closed when it goes away.
        /// </summary>
        public void ShowBubbleWindow(TrayItemBubbleWindow bubble) => Console.WriteLine(bubble.Title + ": " + bubble.Text);
    }

    /// <summary>Asks the editor's answer source for a color index (1-255); an empty answer cancels.</summary>
    public class ColorDialog
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public System.Windows.Forms.DialogResult ShowDialog()
        {
            var a = EditorInput.Editor.AnswerSource?.Invoke("Color index (1-255):")?.Trim();
            if (!short.TryParse(a, out var i) || i < 1 || i > 255) return System.Windows.Forms.DialogResult.Cancel;
            Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, i);
            return System.Windows.Forms.DialogResult.OK;
        }
    }

    public class MenuItem
    {
        public MenuItem(string value) { Text = value; }
        public string Text { get; set; }
        public bool Enabled { get; set; } = true;
        public List<MenuItem> MenuItems { get; } = new List<MenuItem>();
        public event EventHandler Click;
    }

    public class ContextMenuExtension
    {
        public string Title { get; set; }
        public List<MenuItem> MenuItems { get; } = new List<MenuItem>();
    }

    public class PaneCollection : List<Pane> { }
    public class TrayItemCollection : List<TrayItem> { }

    public class StatusBar
    {
        public PaneCollection Panes { get; } = new PaneCollection();
        public TrayItemCollection TrayItems { get; } = new TrayItemCollection();
        /// <summary>
        /// Nothing is redrawn here; in the host, Update is what makes changes to panes and tray
        /// items appear.
        /// </summary>
        public void Update() { }
        public Window Window { get; } = new Window();
    }
}

namespace Autodesk.AutoCAD.Windows.Data
{
    public interface INamedValue { string Name { get; } }

    internal class NamedValue : INamedValue { internal NamedValue(string n) { Name = n; } public string Name { get; } }

    /// <summary>The layers of the active drawing, read when asked.</summary>
    public class DataItemCollection : IEnumerable<object>
    {
        private readonly Func<IEnumerable<object>> items;
        internal DataItemCollection(Func<IEnumerable<object>> items) { this.items = items; }
        public int Count => items().Count();
        public IEnumerator<object> GetEnumerator() => items().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DataBindings
    {
        public DataItemCollection Layers { get; } = new DataItemCollection(() =>
        {
            var db = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            return db == null ? Enumerable.Empty<object>() : ((LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead)).Select(id => (object)new NamedValue(((LayerTableRecord)id.GetObject(OpenMode.ForRead)).Name)).ToList();
        });
    }

    public class UIBindings
    {
        public DataBindings Collections { get; } = new DataBindings();
    }
}
