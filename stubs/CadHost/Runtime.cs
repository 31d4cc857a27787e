// Stand-in for the CAD host's .NET API: runtime (attributes, classes, errors, progress meter).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPerspective = 8, NoMultiple = 16, NoTileMode = 32, NoPaperSpace = 64, NoOem = 256, Undefined = 512, InProgress = 1024, Defun = 2048, NoNewStack = 65536, NoInternalLock = 131072, DocReadLock = 524288, DocExclusiveLock = 1048576, Session = 2097152, Interruptible = 4194304, NoHistory = 8388608, NoUndoMarker = 16777216, NoBlockEditor = 33554432, NoActionRecording = 67108864, ActionMacro = 134217728, NoInferConstraint = 1073741824 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(groupName, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        { GroupName = groupName; GlobalName = globalName; LocalizedNameId = localizedNameId; Flags = flags; }
        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
        public string HelpTopic { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public LispFunctionAttribute(string globalName, string localizedNameId) { GlobalName = globalName; LocalizedNameId = localizedNameId; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum LispDataType : short
    {
        None = 5000, Double = 5001, Point2d = 5002, Int16 = 5003, Angle = 5004, Text = 5005, ObjectId = 5006,
        SelectionSet = 5007, Orientation = 5008, Point3d = 5009, Int32 = 5010, Void = 5014, ListBegin = 5016,
        ListEnd = 5017, DottedPair = 5018, Nil = 5019, T_atom = 5021
    }

    public enum ErrorStatus
    {
        OK = 0, NotImplementedYet = 3, InvalidInput = 5, NotApplicable = 8, InvalidIndex = 13, KeyNotFound = 29,
        DuplicateKey = 31, WasErased = 43, NotOpenForWrite = 67, NoActiveTransactions = 75, InvalidKey = 132,
        NullObjectId = 96, WrongDatabase = 154, NotInDatabase = 161, DuplicateRecordName = 293, FileNotFound = 102,
        NotFromThisDocument = 344, LockViolation = 345, UserBreak = 348, InvalidExtents = 76, NullExtents = 78, BadDxfSequence = 136
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public abstract class DisposableWrapper : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public IntPtr UnmanagedObject => IntPtr.Zero;
        public bool AutoDelete => true;
        public void Dispose() { IsDisposed = true; GC.SuppressFinalize(this); }
    }

    public class RXObject : DisposableWrapper, ICloneable
    {
        public virtual object Clone() => MemberwiseClone();
        public static RXClass GetClass(Type type) => RXClass.GetClass(type);
        public RXClass GetRXClass() => RXClass.GetClass(GetType());
    }

    public class RXClass : RXObject
    {
        private static readonly Dictionary<Type, RXClass> classes = new Dictionary<Type, RXClass>();
        private RXClass(Type type) { Type = type; }
        internal Type Type { get; }
        public string Name => "AcDb" + Type.Name;
        public string DxfName => Autodesk.AutoCAD.DatabaseServices.DxfNames.Of(Type);
        public RXClass MyParent => Type.BaseType == null || Type.BaseType == typeof(object) ? null : GetClass(Type.BaseType);
        public bool IsDerivedFrom(RXClass other) => other.Type.IsAssignableFrom(Type);
        public static new RXClass GetClass(Type type)
        {
            lock (classes) { if (!classes.TryGetValue(type, out var c)) classes[type] = c = new RXClass(type); return c; }
        }
    }

    public class ProgressMeter : DisposableWrapper
    {
        private int limit, pos;
        private string text;
        public void SetLimit(int max) { limit = max; }
        public void Start() { pos = 0; }
        public void Start(string displayString) { text = displayString; pos = 0; Console.WriteLine(displayString); }
        public void MeterProgress() { pos++; }
        public void MeterProgressUpdate() { pos++; }
        public void MeterProgressUpdate(int steps) { pos += steps; }
        public void Stop() { }
    }

    public static class SystemObjects
    {
        public static DynamicLinker DynamicLinker { get; } = new DynamicLinker();
    }

    public class DynamicLinker
    {
        public int ProductLcid => System.Globalization.CultureInfo.CurrentUICulture.LCID == 127 ? 1033 : System.Globalization.CultureInfo.CurrentUICulture.LCID;
        public string ProductKey => "CadHost";
    }
}
