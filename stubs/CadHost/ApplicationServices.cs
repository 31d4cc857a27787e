// Stand-in for the CAD host's .NET API: application, documents, document manager, system variables and their events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public enum DocumentLockMode { NotLocked = 0, Write = 1, ProtectedAutoWrite = 2, Read = 4, ProtectedRead = 8, ExclusiveWrite = 16, AutoWrite = 32 }

    /// <summary>Holds the document's lock mode until disposed.</summary>
    public class DocumentLock : IDisposable
    {
        private readonly Document doc; private readonly DocumentLockMode previous;
        internal DocumentLock(Document doc, DocumentLockMode mode) { this.doc = doc; previous = doc.LockMode; doc.LockMode = mode; }
        public void Dispose() => doc.LockMode = previous;
    }

    public class DocumentCollectionEventArgs : EventArgs { internal DocumentCollectionEventArgs(Document d) { Document = d; } public Document Document { get; } }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public class DocumentLockModeChangedEventArgs : EventArgs
    {
        internal DocumentLockModeChangedEventArgs(Document d, string cmd) { Document = d; GlobalCommandName = cmd ?? ""; }
        public Document Document { get; }
        public string GlobalCommandName { get; }
        /// <summary>
        /// Veto does nothing in this stub, so the lock mode change still goes ahead, unlike
        /// AutoCAD, where vetoing stops it.
        /// </summary>
        public void Veto() { }
    }
    public class CommandEventArgs : EventArgs { internal CommandEventArgs(string n) { GlobalCommandName = n; } public string GlobalCommandName { get; } }
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public class DocumentBeginCloseEventArgs : EventArgs { public void Veto() { Vetoed = true; } internal bool Vetoed; }
    public delegate void DocumentBeginCloseEventHandler(object sender, DocumentBeginCloseEventArgs e);
    /// <summary>
    /// Changed is always true in this stub, and the event fires on every set even when the value
    /// stays the same.
    /// </summary>
    public class SystemVariableChangedEventArgs : EventArgs { internal SystemVariableChangedEventArgs(string n) { Name = n; } public string Name { get; } public bool Changed => true; }
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public class Document : IDisposable
    {
        internal Document(Database db, string name) { Database = db; Name = name; Editor = new Editor(this); }
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; internal set; }
        public string CommandInProgress { get; internal set; } = "";
        public Hashtable UserData { get; } = new Hashtable();
        public bool IsActive => Core.Application.DocumentManager.MdiActiveDocument == this;
        public bool IsReadOnly { get; internal set; }
        public bool IsNamedDrawing => !string.IsNullOrEmpty(Database.Filename);
        public TransactionManager TransactionManager => Database.TransactionManager;
        public object AcadDocument => this;
        public Windows.Window Window { get; } = new Windows.Window();

        internal DocumentLockMode LockMode = DocumentLockMode.NotLocked;
        public DocumentLock LockDocument() => new DocumentLock(this, DocumentLockMode.Write);
        public DocumentLock LockDocument(DocumentLockMode lockMode) => new DocumentLock(this, lockMode);
        public bool IsDisposed => !Core.Application.DocumentManager.Cast<Document>().Contains(this);
        public event EventHandler ViewChanged;
        internal void RaiseViewChanged() => ViewChanged?.Invoke(this, EventArgs.Empty);
        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails) => new DocumentLock(this, lockMode);

        /// <summary>
        /// Runs the text as typed at the command line, through the command runner that the host program sets: leading
        /// cancels (Ctrl+C, Esc) are dropped; each space or newline ends one input, so an empty input is an Enter.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // The activate, wrapUpInactiveDoc and echoCommand flags are all ignored here.
            var parts = command.TrimStart('\x03', '\x1b').Replace("\r", "").Split(' ', '\n').ToList();
            if (parts.Count > 1 && parts[^1].Length == 0) parts.RemoveAt(parts.Count - 1);
            (Core.Application.TypedInput ?? Core.Application.CommandRunner)?.Invoke(this, parts.ToArray());
        }
        public void CloseAndSave(string fileName) { Database.SaveAs(fileName, DwgVersion.Current); Core.Application.DocumentManager.Close(this); }
        public void Dispose() { }

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public event DocumentBeginCloseEventHandler BeginDocumentClose;

        /// <summary>The host program raises the command events through this.</summary>
        public void RaiseCommandEvent(string eventName, string commandName)
        {
            var a = new CommandEventArgs(commandName);
            switch (eventName)
            {
                case nameof(CommandWillStart): CommandInProgress = commandName; CommandWillStart?.Invoke(this, a); break;
                case nameof(CommandEnded): CommandInProgress = ""; CommandEnded?.Invoke(this, a); break;
                case nameof(CommandCancelled): CommandInProgress = ""; CommandCancelled?.Invoke(this, a); break;
                case nameof(CommandFailed): CommandInProgress = ""; CommandFailed?.Invoke(this, a); break;
            }
        }
        internal bool RaiseBeginClose() { var a = new DocumentBeginCloseEventArgs(); BeginDocumentClose?.Invoke(this, a); return !a.Vetoed; }
    }

    public class DocumentCollection : IEnumerable
    {
        private readonly List<Document> docs = new List<Document>();
        private Document active;
        private int drawingNumber;
        public int Count => docs.Count;
        /// <summary>
        /// DocumentActivationEnabled is stored but never read, so setting it to false still lets
        /// MdiActiveDocument switch documents, unlike AutoCAD, where switching is then blocked.
        /// </summary>
        public bool DocumentActivationEnabled { get; set; } = true;
        private Document current;
        /// <summary>The document that commands work on: the active one unless set otherwise.</summary>
        public Document CurrentDocument { get => current ?? active; set => current = value; }
        public Document MdiActiveDocument
        {
            get => active;
            set
            {
                current = null;
                if (active == value) return;
                if (active != null) DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(active));
                active = value;
                if (value != null) { DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value)); }
            }
        }
        public IEnumerator GetEnumerator() => docs.ToList().GetEnumerator();
        public Document GetDocument(Database db) => docs.FirstOrDefault(d => d.Database == db);

        /// <summary>A new drawing (the template is not read: the stand-in's new drawing has the default tables), made the active one.</summary>
        public Document Add(string templateFileName)
        {
            var doc = new Document(new Database(true, false), "Drawing" + (++drawingNumber) + ".dwg");
            return Open(doc);
        }
        public Document Open(string fileName) => Open(fileName, false, null);
        public Document Open(string fileName, bool forReadOnly, string password)
        {
            var db = new Database(false, false);
            db.ReadDwgFile(fileName, System.IO.FileShare.Read, true, password);
            return Open(new Document(db, fileName) { IsReadOnly = forReadOnly });
        }
        private Document Open(Document doc)
        {
            docs.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc;
            return doc;
        }
        internal void Close(Document doc)
        {
            if (!doc.RaiseBeginClose()) return;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            docs.Remove(doc);
            if (active == doc) MdiActiveDocument = docs.LastOrDefault();
        }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDeactivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
    }

    /// <summary>The application as the plug-ins see it; its members forward to the core application.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static ResultBuffer Invoke(ResultBuffer args) => Core.Application.Invoke(args);
        public static void UpdateScreen() => Core.Application.UpdateScreen();
        public static bool IsQuiescent => Core.Application.IsQuiescent;
        public static Hashtable UserData => Core.Application.UserData;
        public static Windows.Window MainWindow => Core.Application.MainWindow;
        public static Windows.StatusBar StatusBar { get; } = new Windows.StatusBar();
        public static Windows.Data.UIBindings UIBindings { get; } = new Windows.Data.UIBindings();
        public static string Version => Core.Application.Version;
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
        public static bool? ShowModalWindow(System.Windows.Window window) => Core.Application.ShowModalWindow(window);
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window window) => Core.Application.ShowModalWindow(owner, window);
        public static void ShowModelessWindow(System.Windows.Window window) => Core.Application.ShowModelessWindow(window);
        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window window, bool persistSizeAndPosition) => Core.Application.ShowModelessWindow(owner, window, persistSizeAndPosition);
        public static void DoEvents() { }
        internal static readonly List<(Runtime.RXClass cls, Windows.ContextMenuExtension menu)> ContextMenus = new List<(Runtime.RXClass, Windows.ContextMenuExtension)>();
        public static void AddObjectContextMenuExtension(Runtime.RXClass runtimeClass, Windows.ContextMenuExtension extension) => ContextMenus.Add((runtimeClass, extension));
        public static void RemoveObjectContextMenuExtension(Runtime.RXClass runtimeClass, Windows.ContextMenuExtension extension) => ContextMenus.Remove((runtimeClass, extension));
        public static void AddMessageFilter(System.Windows.Forms.IMessageFilter filter) => Core.Application.MessageFilters.Add(filter);
        public static void RemoveMessageFilter(System.Windows.Forms.IMessageFilter filter) => Core.Application.MessageFilters.Remove(filter);
        public static event SystemVariableChangedEventHandler SystemVariableChanged { add => Core.Application.SystemVariableChanged += value; remove => Core.Application.SystemVariableChanged -= value; }
        public static event EventHandler Idle { add => Core.Application.Idle += value; remove => Core.Application.Idle -= value; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Hashtable UserData { get; } = new Hashtable();
        public static Windows.Window MainWindow { get; } = new Windows.Window();
        /// <summary>
        /// This stub always reports this fixed version, unlike AutoCAD, which gives the version
        /// that is running.
        /// </summary>
        public static string Version => "25.0";
        public static bool IsQuiescent => DocumentManager.MdiActiveDocument == null || DocumentManager.MdiActiveDocument.CommandInProgress == "";
        internal static readonly List<object> MessageFilters = new List<object>();

        /// <summary>Hook for the host program: calls the LISP function that the first value names with the rest as its arguments.</summary>
        public static Func<ResultBuffer, ResultBuffer> LispInvoker { get; set; }
        /// <summary>Hook for the host program: runs a command line (command name then its answers) in a document.</summary>
        public static Action<Document, string[]> CommandRunner { get; set; }
        /// <summary>Hook for the host program: text typed at the command line (SendStringToExecute), run once the command line is free.</summary>
        public static Action<Document, string[]> TypedInput { get; set; }

        public static ResultBuffer Invoke(ResultBuffer args) => (LispInvoker ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "no LISP function host"))(args);
        /// <summary>
        /// UpdateScreen has an empty body here; nothing is redrawn.
        /// </summary>
        public static void UpdateScreen() { }
        /// <summary>
        /// The window gets no owner in this stub, and a passed owner is ignored, unlike AutoCAD,
        /// which parents it to its main window.
        /// </summary>
        public static bool? ShowModalWindow(System.Windows.Window window) => window.ShowDialog();
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window window) => window.ShowDialog();
        public static void ShowModelessWindow(System.Windows.Window window) => window.Show();
        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window window, bool persistSizeAndPosition) => window.Show();
        /// <summary>
        /// The message goes to the console in this stub, unlike AutoCAD, which shows it in a
        /// message box.
        /// </summary>
        public static void ShowAlertDialog(string message) => Console.WriteLine(message);

        private static readonly Dictionary<string, object> vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["CMDACTIVE"] = (short)0, ["COLORTHEME"] = (short)0, ["CVPORT"] = (short)2, ["NOMUTT"] = (short)0, ["FILEDIA"] = (short)1, ["CMDECHO"] = (short)1,
            ["OSMODE"] = (short)0, ["PICKFIRST"] = (short)1, ["TILEMODE"] = (short)1, ["LOCALE"] = "ENU", ["PRODUCT"] = "CadHost", ["ACADVER"] = "25.0",
            ["MEASUREMENT"] = (short)0, ["DIMZIN"] = (short)8, ["EXPERT"] = (short)0, ["PDMODE"] = (short)0, ["ATTREQ"] = (short)1, ["ATTDIA"] = (short)0,
            ["DWGPREFIX"] = "", ["VIEWCTR"] = new Geometry.Point3d(0, 0, 0), ["VIEWSIZE"] = 10.0, ["SCREENSIZE"] = new Geometry.Point2d(800, 600),
            ["CTAB"] = "Model", ["CANNOSCALE"] = "1:1"
        };
        public static object GetSystemVariable(string name)
        {
            var doc = DocumentManager.MdiActiveDocument; var db = doc?.Database;
            switch (name.ToUpperInvariant())
            {
                case "CLAYER": return db == null ? "0" : ((LayerTableRecord)db.Clayer.Obj).Name;
                case "CMDNAMES": return doc?.CommandInProgress ?? "";
                case "CMDACTIVE": return (short)(string.IsNullOrEmpty(doc?.CommandInProgress) ? 0 : 1);
                case "DWGTITLED": return (short)(db != null && db.Filename != "" ? 1 : 0);
                case "DWGNAME": return System.IO.Path.GetFileName(doc?.Name ?? "");
                case "INSUNITS": return (short)(db?.Insunits ?? 0);
                case "LUPREC": return (short)(db?.Luprec ?? 4);
                case "LUNITS": return (short)(db?.Lunits ?? 2);
                case "USERI1": return db?.Useri1 ?? 0;
                case "LTSCALE": return db?.Ltscale ?? 1.0;
                case "EXTMIN": return db?.Extmin;
                case "EXTMAX": return db?.Extmax;
            }
            return vars.TryGetValue(name, out var v) ? v : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "unknown system variable " + name);
        }
        public static void SetSystemVariable(string name, object value)
        {
            var db = DocumentManager.MdiActiveDocument?.Database;
            switch (name.ToUpperInvariant())
            {
                case "CLAYER": db.Clayer = ((LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead))[(string)value]; break;
                case "INSUNITS": db.Insunits = (UnitsValue)Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
                case "LUPREC": db.Luprec = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
                case "USERI1": db.Useri1 = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
                default:
                    if (!vars.TryGetValue(name, out var old)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "unknown system variable " + name);
                    vars[name] = old == null ? value : Convert.ChangeType(value, old.GetType(), CultureInfo.InvariantCulture); break;
            }
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }

        public static event SystemVariableChangedEventHandler SystemVariableChanged;
        public static event EventHandler Idle;
        /// <summary>The host program raises Idle when it waits for input.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}
