// Stand-in for the CAD host's .NET API: database objects, symbol tables, dictionaries, xrecords, result buffers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class DBObject : Drawable
    {
        private long handle, ownerHandle;
        private ObjectId extDict;
        private List<TypedValue> xdata = new List<TypedValue>();
        private bool erased;
        [NonSerialized] private Database db;
        [NonSerialized] internal OpenMode Mode = OpenMode.ForWrite;
        [NonSerialized] internal Transaction Transaction;

        internal void Attach(Database database, long h, ObjectId owner) { db = database; handle = h; if (!owner.IsNull) ownerHandle = owner.H; Mode = OpenMode.ForWrite; }
        internal virtual void OnAddedToDatabase() { }
        internal void Remove() { if (db == null) return; OwnerId.Db?.Objects.GetValueOrDefault(ownerHandle)?.ForgetChild(ObjectId); db.Objects.Remove(handle); db = null; handle = 0; ownerHandle = 0; }
        internal virtual void ForgetChild(ObjectId id) { }

        public Database Database => db;
        internal override bool StaysAlive => db != null;
        public ObjectId ObjectId => new ObjectId(db, handle);
        public override ObjectId Id => ObjectId;
        public Handle Handle => new Handle(handle);
        public ObjectId OwnerId { get => new ObjectId(db, ownerHandle); internal set => ownerHandle = value.H; }
        public ObjectId ExtensionDictionary => extDict;
        public bool IsErased => erased;
        public bool IsNewObject => db == null || Transaction != null && Transaction.Holds(this);
        public bool IsWriteEnabled => Mode == OpenMode.ForWrite;
        public override bool IsPersistent => db != null;

        private AnnotativeStates annotative = AnnotativeStates.NotApplicable;
        public AnnotativeStates Annotative { get => annotative; set => annotative = value; }
        public ObjectIdCollection GetPersistentReactorIds() => new ObjectIdCollection();
        public void AddContext(ObjectContext context) { }
        public event EventHandler OpenedForModify;
        public event EventHandler Modified;
        internal void RaiseOpenedForModify() => OpenedForModify?.Invoke(this, EventArgs.Empty);
        internal void RaiseModified() { Modified?.Invoke(this, EventArgs.Empty); db?.RaiseModified(this); }

        public void UpgradeOpen() { Mode = OpenMode.ForWrite; Transaction?.Keep(this); RaiseOpenedForModify(); }
        public void Close() { }
        /// <summary>
        /// Does nothing in this stub, so changes made since opening stay. The host's Cancel closes
        /// the object and discards those changes.
        /// </summary>
        public void Cancel() { }
        public void DisableUndoRecording(bool disable) { }
        public void Erase() => Erase(true);
        public virtual void Erase(bool erasing) { erased = erasing; db?.RaiseErased(this, erasing); }

        public void CreateExtensionDictionary()
        {
            if (!extDict.IsNull) return;
            var d = new DBDictionary();
            extDict = db.Register(d, ObjectId);
        }

        public ResultBuffer XData
        {
            get => xdata.Count == 0 ? null : new ResultBuffer(xdata.ToArray());
            set
            {
                // Setting xdata replaces the groups of each application named in the value; an application with no data after its name is removed.
                if (value == null) return;
                var incoming = Split(value.AsArray().ToList());
                var current = Split(xdata);
                foreach (var kv in incoming) current[kv.Key] = kv.Value;
                xdata = current.Where(kv => kv.Value.Count > 1).SelectMany(kv => kv.Value).ToList();
            }
        }

        private static Dictionary<string, List<TypedValue>> Split(List<TypedValue> values)
        {
            var r = new Dictionary<string, List<TypedValue>>(StringComparer.OrdinalIgnoreCase); List<TypedValue> cur = null;
            foreach (var v in values)
            {
                if (v.TypeCode == (short)DxfCode.ExtendedDataRegAppName) r[(string)v.Value] = cur = new List<TypedValue>();
                cur?.Add(v);
            }
            return r;
        }

        public override object Clone()
        {
            var copy = (DBObject)Activator.CreateInstance(GetType(), true);
            FieldCodec.Read(copy, FieldCodec.Write(this, db), db);
            copy.handle = 0; copy.ownerHandle = 0; copy.extDict = ObjectId.Null; copy.db = null; copy.erased = false;
            copy.AfterClone();
            return copy;
        }
        internal virtual void AfterClone() { }

    }

    public class Xrecord : DBObject
    {
        private List<TypedValue> data = new List<TypedValue>();
        public ResultBuffer Data { get => data.Count == 0 ? null : new ResultBuffer(data.ToArray()); set => data = value?.AsArray().ToList() ?? new List<TypedValue>(); }
    }

    public class DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; m_key = key; }
        private readonly string m_key;
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private SortedDictionary<string, ObjectId> entries = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        private bool treatElementsAsHard;
        private IEnumerable<KeyValuePair<string, ObjectId>> Live => entries.Where(kv => kv.Value.IsValid && !kv.Value.IsErased);

        public int Count => Live.Count();
        public bool TreatElementsAsHard { get => treatElementsAsHard; set => treatElementsAsHard = value; }
        public bool Contains(string key) => entries.TryGetValue(key, out var id) && id.IsValid && !id.IsErased;
        public bool Contains(ObjectId id) => Live.Any(kv => kv.Value == id);
        public ObjectId GetAt(string key) => Contains(key) ? entries[key] : throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);
        public ObjectId this[string key] => GetAt(key);
        public string NameAt(ObjectId id) => NameOf(id);
        internal string NameOf(ObjectId id) => entries.FirstOrDefault(kv => kv.Value == id).Key;

        public ObjectId SetAt(string key, DBObject value)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            if (entries.TryGetValue(key, out var old) && old.IsValid && old != value.ObjectId && !old.IsErased) old.Obj.Erase();
            var id = value.Database == null ? Database.Register(value, ObjectId) : value.ObjectId;
            value.OwnerId = ObjectId;
            entries[key] = id;
            return id;
        }

        public void Remove(string key) { entries.Remove(key); }
        public void Remove(ObjectId id) { var k = NameOf(id); if (k != null) entries.Remove(k); }
        internal override void ForgetChild(ObjectId id) => Remove(id);
        public void SetName(string oldName, string newName) { var id = entries[oldName]; entries.Remove(oldName); entries[newName] = id; }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live.Select(kv => new DBDictionaryEntry(kv.Key, kv.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal override void AfterClone() { entries = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase); }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        private string name = "";
        public string Name
        {
            get => name;
            set
            {
                var old = name; name = value;
                if (Database != null && OwnerId.Obj is SymbolTable t) t.Rename(old, value, ObjectId);
            }
        }
        public bool IsDependent => name.Contains('|');
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private List<ObjectId> records = new List<ObjectId>();
        private IEnumerable<ObjectId> Live => records.Where(id => id.IsValid && !id.IsErased);
        private ObjectId Find(string name) => Live.FirstOrDefault(id => string.Equals(((SymbolTableRecord)id.Obj).Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string name) => !Find(name).IsNull;
        public bool Has(ObjectId id) => Live.Contains(id);
        public ObjectId this[string name] { get { var id = Find(name); return id.IsNull ? throw new Runtime.Exception(ErrorStatus.KeyNotFound, name) : id; } }
        public ObjectId Add(SymbolTableRecord record)
        {
            if (string.IsNullOrEmpty(record.Name) || Has(record.Name)) throw new Runtime.Exception(string.IsNullOrEmpty(record.Name) ? ErrorStatus.InvalidInput : ErrorStatus.DuplicateRecordName, record.Name);
            var id = Database.Register(record, ObjectId);
            records.Add(id);
            return id;
        }
        internal ObjectId Replace(string name, SymbolTableRecord record) { Find(name).Obj.Erase(); return Add(record); }
        internal void Rename(string oldName, string newName, ObjectId self)
        {
            var other = Find(newName);
            if (!other.IsNull && other != self) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, newName);
        }
        internal override void ForgetChild(ObjectId id) => records.Remove(id);
        public IEnumerator<ObjectId> GetEnumerator() => Live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable
    {
        /// <summary>
        /// Hidden layers are always enumerated in this stub. The host leaves them out of the
        /// table's own enumeration and lists them only through IncludingHidden.
        /// </summary>
        public LayerTable IncludingHidden => this;
        /// <summary>
        /// Does nothing in this stub, because IsUsed is worked out afresh on every read. In the
        /// host, IsUsed is only filled in by this call.
        /// </summary>
        public void GenerateUsageData() { }
    }
    public class LinetypeTable : SymbolTable { }
    public class TextStyleTable : SymbolTable { }
    public class RegAppTable : SymbolTable { }
    public class ViewTable : SymbolTable { }
    public class ViewportTable : SymbolTable { }

    public class LayerTableRecord : SymbolTableRecord
    {
        private bool off, frozen, hidden, locked, plottable = true;
        private Colors.Color color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        private ObjectId linetype;
        private LineWeight lineWeight = LineWeight.ByLineWeightDefault;
        private string description = "";
        private byte transparency = 255;
        public bool IsOff { get => off; set => off = value; }
        public bool IsFrozen { get => frozen; set => frozen = value; }
        public bool IsHidden { get => hidden; set => hidden = value; }
        public bool IsLocked { get => locked; set => locked = value; }
        public bool IsUsed => Database != null && Database.Objects.Values.OfType<Entity>().Any(e => !e.IsErased && string.Equals(e.Layer, Name, StringComparison.OrdinalIgnoreCase));
        public Colors.Color Color { get => color; set => color = value; }
        public ObjectId LinetypeObjectId { get => linetype.IsNull && Database != null ? ((LinetypeTable)Database.LinetypeTableId.Obj)["Continuous"] : linetype; set => linetype = value; }
        public LineWeight LineWeight { get => lineWeight; set => lineWeight = value; }
        public string Description { get => description; set => description = value; }
        public Colors.Transparency Transparency { get => new Colors.Transparency(transparency); set => transparency = value.Alpha; }
    }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        private string description = "";
        public string AsciiDescription { get => description; set => description = value; }
        public string Comments { get => description; set => description = value; }
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        private string fileName = "txt", bigFont = "";
        private double textSize;
        public string FileName { get => fileName; set => fileName = value; }
    }

    public class RegAppTableRecord : SymbolTableRecord { }
    public class ViewportTableRecord : AbstractViewTableRecord
    {
        private short number = 2;
        public short Number => number;
    }

    public class ViewTableRecord : AbstractViewTableRecord
    {
        private string annotationScale = "1:1";
        public AnnotationScale AnnotationScale { get => new AnnotationScale(annotationScale); set => annotationScale = value.Name; }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private List<ObjectId> entities = new List<ObjectId>();
        private Geometry.Point3d origin;
        private string comments = "";
        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        /// <summary>
        /// Always false in this stub. The host gives true for a block that comes from an external
        /// reference.
        /// </summary>
        public bool IsFromExternalReference => false;
        public bool IsFromOverlayReference => false;
        public bool HasAttributeDefinitions => this.Any(id => id.Obj is AttributeDefinition);
        private ObjectId drawOrder;
        public ObjectId DrawOrderTableId => drawOrder.IsValid ? drawOrder : drawOrder = Database.Register(new DrawOrderTable(), ObjectId);
        public Geometry.Point3d Origin { get => origin; set => origin = value; }
        public string Comments { get => comments; set => comments = value; }
        public ObjectId AppendEntity(Entity entity)
        {
            var id = entity.Database == null ? Database.Register(entity, ObjectId) : entity.ObjectId;
            entity.OwnerId = ObjectId;
            entities.Add(id);
            return id;
        }
        internal override void ForgetChild(ObjectId id) => entities.Remove(id);
        internal override void AfterClone() { entities = new List<ObjectId>(); drawOrder = ObjectId.Null; }
        public IEnumerator<ObjectId> GetEnumerator() => entities.Where(id => id.IsValid && !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Both flags are ignored in this stub, and only direct references to this record are
        /// found. When directOnly is false, the host also returns references nested inside other
        /// blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
            => new ObjectIdCollection(Database.Objects.Values.OfType<BlockReference>().Where(b => !b.IsErased && b.BlockTableRecord == ObjectId).Select(b => b.ObjectId).ToArray());
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.Obj)[BlockTableRecord.ModelSpace];
    }

    public enum DxfCode
    {
        Operator = -4, Start = 0, Text = 1, BlockName = 2, Description = 3, LinetypeName = 6, TextStyleName = 7, LayerName = 8, XCoordinate = 10, Real = 40,
        ViewportVisibility = 67, Int16 = 70, Int32 = 90, Bool = 290, SoftPointerId = 330, HardPointerId = 340, ExtendedDataRegAppName = 1001
    }

    public struct TypedValue : IEquatable<TypedValue>
    {
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public bool Equals(TypedValue o) => o.TypeCode == TypeCode && Equals(o.Value, Value);
        public override bool Equals(object o) => o is TypedValue t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(TypeCode, Value);
        public static bool operator ==(TypedValue a, TypedValue b) => a.Equals(b);
        public static bool operator !=(TypedValue a, TypedValue b) => !a.Equals(b);
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public class ResultBuffer : DisposableWrapper, IEnumerable
    {
        private readonly List<TypedValue> values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }
        public void Add(TypedValue value) => values.Add(value);
        public void Add(object value) => values.Add((TypedValue)value);
        public TypedValue[] AsArray() => values.ToArray();
        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator(values);
        IEnumerator IEnumerable.GetEnumerator() => values.GetEnumerator();
        public override bool Equals(object o) => o is ResultBuffer r && r.values.SequenceEqual(values);
        public override int GetHashCode() => values.Count;
        public override string ToString() => "(" + string.Join(",", values) + ")";
    }

    public class ResultBufferEnumerator : IEnumerator
    {
        private readonly List<TypedValue> values; private int i = -1;
        internal ResultBufferEnumerator(List<TypedValue> values) { this.values = values; }
        public TypedValue Current => values[i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++i < values.Count;
        public void Reset() { i = -1; }
    }
}
