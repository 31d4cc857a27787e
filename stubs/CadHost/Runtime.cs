// Stand-in for the CAD host's .NET API: runtime (attributes, classes, errors, progress meter).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, UsePickSet = 2, Redraw = 4, NoPaperSpace = 64, NoHistory = 8388608, NoUndoMarker = 16777216, NoBlockEditor = 33554432 }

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

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum LispDataType : short
    {
        Double = 5001, Point2d = 5002, Int16 = 5003, Text = 5005, ObjectId = 5006, SelectionSet = 5007, Point3d = 5009, Int32 = 5010,
        ListBegin = 5016, ListEnd = 5017, DottedPair = 5018, Nil = 5019, T_atom = 5021
    }

    public enum ErrorStatus
    {
        OK = 0, NotImplementedYet = 3, InvalidInput = 5, NotApplicable = 8, KeyNotFound = 29, WasErased = 43, NoActiveTransactions = 75,
        InvalidExtents = 76, NullObjectId = 96, FileNotFound = 102, NotInDatabase = 161, DuplicateRecordName = 293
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
        public void Dispose() { if (!IsDisposed) { OnDispose(); Dispose(true); } IsDisposed = !StaysAlive; GC.SuppressFinalize(this); }
        internal virtual void OnDispose() { }
        protected virtual void Dispose(bool disposing) { }
        /// <summary>Objects held by a drawing live on after a wrapper of theirs is disposed.</summary>
        internal virtual bool StaysAlive => false;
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
    }
}
