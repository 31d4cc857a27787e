// Stand-in for the CAD host's .NET API: the drawing database, object ids, handles, transactions and the plain-text drawing file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7, Microinches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14, Dekameters = 15, Hectometers = 16, Gigameters = 17, Astronomical = 18, LightYears = 19, Parsecs = 20, USSurveyFeet = 21, USSurveyInch = 22, USSurveyYard = 23, USSurveyMile = 24 }
    public enum DwgVersion { Current = 33, Newest = 33, AC1800 = 27, AC1024 = 29, AC1027 = 31, AC1032 = 33 }
    public enum FileOpenMode { OpenForReadAndAllShare = 3, OpenForReadAndWriteNoShare = 1, OpenForReadAndReadShare = 2, OpenTryForReadShare = 4 }
    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, Xref = 3, MangleName = 4, UnmangleName = 5 }

    public static class UnitsConverter
    {
        private static readonly Dictionary<UnitsValue, double> meters = new Dictionary<UnitsValue, double>
        {
            [UnitsValue.Undefined] = 1, [UnitsValue.Inches] = 0.0254, [UnitsValue.Feet] = 0.3048, [UnitsValue.Miles] = 1609.344,
            [UnitsValue.Millimeters] = 0.001, [UnitsValue.Centimeters] = 0.01, [UnitsValue.Meters] = 1, [UnitsValue.Kilometers] = 1000,
            [UnitsValue.Microinches] = 0.0254e-6, [UnitsValue.Mils] = 0.0254e-3, [UnitsValue.Yards] = 0.9144, [UnitsValue.Angstroms] = 1e-10,
            [UnitsValue.Nanometers] = 1e-9, [UnitsValue.Microns] = 1e-6, [UnitsValue.Decimeters] = 0.1, [UnitsValue.Dekameters] = 10,
            [UnitsValue.Hectometers] = 100, [UnitsValue.Gigameters] = 1e9, [UnitsValue.Astronomical] = 1.495978707e11,
            [UnitsValue.LightYears] = 9.4607304725808e15, [UnitsValue.Parsecs] = 3.0856775814913673e16,
            [UnitsValue.USSurveyFeet] = 1200.0 / 3937, [UnitsValue.USSurveyInch] = 100.0 / 3937, [UnitsValue.USSurveyYard] = 3600.0 / 3937, [UnitsValue.USSurveyMile] = 6336000.0 / 3937
        };
        public static double GetConversionFactor(UnitsValue unitFrom, UnitsValue unitTo) => meters[unitFrom] / meters[unitTo];
    }

    public struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public bool Equals(Handle h) => h.Value == Value;
        public override bool Equals(object o) => o is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        internal ObjectId(Database db, long handle) { Db = handle == 0 ? null : db; H = handle; }
        internal Database Db { get; }
        internal long H { get; }
        public static ObjectId Null => default;
        public bool IsNull => H == 0;
        public bool IsValid => Db != null && Db.Objects.ContainsKey(H);
        public bool IsErased => IsValid && Db.Objects[H].IsErased;
        /// <summary>
        /// Only the object's own erase flag counts in this stub, whereas AutoCAD's
        /// IsEffectivelyErased is also true when an owner of the object is erased.
        /// </summary>
        public bool IsEffectivelyErased => IsErased;
        public bool IsResident => IsValid;
        public bool IsWellBehaved => IsValid && !IsErased;
        public Handle Handle => new Handle(H);
        public Database Database => Db;
        public RXClass ObjectClass => IsValid ? RXClass.GetClass(Db.Objects[H].GetType()) : null;
        internal DBObject Obj => Db != null && Db.Objects.TryGetValue(H, out var o) ? o : throw new Runtime.Exception(IsNull ? ErrorStatus.NullObjectId : ErrorStatus.NotInDatabase);
        public DBObject GetObject(OpenMode mode) => GetObject(mode, false, false);
        public DBObject GetObject(OpenMode mode, bool openErased) => GetObject(mode, openErased, false);
        /// <summary>
        /// forceOpenOnLockedLayer is ignored here, so an entity on a locked layer opens for write
        /// either way; AutoCAD refuses that open unless the flag is true.
        /// </summary>
        public DBObject GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            var tr = Db?.TransactionManager.TopTransaction;
            return tr != null ? tr.GetObject(this, mode, openErased) : Db.TransactionManager.Open(this, mode, openErased);
        }
        [Obsolete] public DBObject Open(OpenMode mode) => GetObject(mode);
        public bool Equals(ObjectId o) => o.H == H && (H == 0 || o.Db == Db);
        public override bool Equals(object o) => o is ObjectId id && Equals(id);
        public override int GetHashCode() => H.GetHashCode();
        public int CompareTo(ObjectId o) => H.CompareTo(o.H);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public static bool operator <(ObjectId a, ObjectId b) => a.H < b.H;
        public static bool operator >(ObjectId a, ObjectId b) => a.H > b.H;
        public override string ToString() => "(" + H + ")";
    }

    public class ObjectIdCollection : List<ObjectId>, IDisposable
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
        public void Dispose() { }
    }

    public class DBObjectCollection : List<DBObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class Database : DisposableWrapper
    {
        // header: serialized with the drawing
        private long nextHandle = 1;
        private ObjectId blockTableId, layerTableId, linetypeTableId, textStyleTableId, regAppTableId, viewTableId, viewportTableId, nodId;
        private ObjectId clayer, celtype, textstyle, cmlstyle;
        private UnitsValue insunits = UnitsValue.Undefined;
        private int useri1, useri2, useri3, useri4, useri5, lunits = 2, luprec = 4, aunits, auprec, pdmode;
        private double ltscale = 1, celtscale = 1, textsize = 0.2, pdsize, elevation;
        private bool msltscale = true, tilemode = true;
        private Point3d extmin = new Point3d(1e20, 1e20, 1e20), extmax = new Point3d(-1e20, -1e20, -1e20);
        private string cannoscale = "1:1";
        [NonSerialized] internal Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();
        [NonSerialized] private TransactionManager tm;

        /// <summary>
        /// noDocument is not used, so the database is never tied to a document here; in AutoCAD,
        /// false ties the new database to the current document.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            tm = new TransactionManager(this);
            if (!buildDefaultDrawing) return;
            blockTableId = Register(new BlockTable(), ObjectId.Null);
            layerTableId = Register(new LayerTable(), ObjectId.Null);
            linetypeTableId = Register(new LinetypeTable(), ObjectId.Null);
            textStyleTableId = Register(new TextStyleTable(), ObjectId.Null);
            regAppTableId = Register(new RegAppTable(), ObjectId.Null);
            viewTableId = Register(new ViewTable(), ObjectId.Null);
            viewportTableId = Register(new ViewportTable(), ObjectId.Null);
            nodId = Register(new DBDictionary(), ObjectId.Null);
            var bt = (BlockTable)blockTableId.Obj;
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            clayer = ((LayerTable)layerTableId.Obj).Add(new LayerTableRecord { Name = "0" });
            var lt = (LinetypeTable)linetypeTableId.Obj;
            lt.Add(new LinetypeTableRecord { Name = "ByBlock" });
            celtype = lt.Add(new LinetypeTableRecord { Name = "ByLayer" });
            lt.Add(new LinetypeTableRecord { Name = "Continuous", AsciiDescription = "Solid line" });
            textstyle = ((TextStyleTable)textStyleTableId.Obj).Add(new TextStyleTableRecord { Name = "Standard" });
            ((RegAppTable)regAppTableId.Obj).Add(new RegAppTableRecord { Name = "ACAD" });
            ((ViewportTable)viewportTableId.Obj).Add(new ViewportTableRecord { Name = "*Active" });
            var nod = (DBDictionary)nodId.Obj;
            nod.SetAt("ACAD_GROUP", new DBDictionary());
            nod.SetAt("ACAD_LAYOUT", new DBDictionary());
        }

        public TransactionManager TransactionManager => tm;
        public ObjectId BlockTableId => blockTableId;
        public ObjectId LayerTableId => layerTableId;
        public ObjectId LinetypeTableId => linetypeTableId;
        public ObjectId TextStyleTableId => textStyleTableId;
        public ObjectId RegAppTableId => regAppTableId;
        public ObjectId ViewTableId => viewTableId;
        public ObjectId ViewportTableId => viewportTableId;
        public ObjectId NamedObjectsDictionaryId => nodId;
        public ObjectId GroupDictionaryId => ((DBDictionary)nodId.Obj).GetAt("ACAD_GROUP");
        public ObjectId CurrentSpaceId => tilemode ? ((BlockTable)blockTableId.Obj)[BlockTableRecord.ModelSpace] : ((BlockTable)blockTableId.Obj)[BlockTableRecord.PaperSpace];
        public ObjectId Clayer { get => clayer; set => clayer = value; }
        public ObjectId Celtype { get => celtype; set => celtype = value; }
        public UnitsValue Insunits { get => insunits; set => insunits = value; }
        public int Useri1 { get => useri1; set => useri1 = value; }
        public int Lunits { get => lunits; set => lunits = value; }
        public int Luprec { get => luprec; set => luprec = value; }
        public int Pdmode { get => pdmode; set => pdmode = value; }
        public double Pdsize { get => pdsize; set => pdsize = value; }
        public double Ltscale { get => ltscale; set => ltscale = value; }
        public double Celtscale { get => celtscale; set => celtscale = value; }
        public double Elevation { get => elevation; set => elevation = value; }
        public bool MsLtScale { get => msltscale; set => msltscale = value; }
        public AnnotationScale Cannoscale { get => new AnnotationScale(cannoscale); set => cannoscale = value.Name; }
        public string Filename { get; private set; } = "";
        /// <summary>
        /// Whenever the database holds objects, the extents are computed afresh from the current
        /// space on each read, and the stored values are used only when no entity there has
        /// extents. AutoCAD returns the stored header values, which change only through UpdateExt
        /// or a regeneration.
        /// </summary>
        public Point3d Extmin => Objects.Count > 0 && ComputeExtents(out var e) ? e.MinPoint : extmin;
        public Point3d Extmax => Objects.Count > 0 && ComputeExtents(out var e) ? e.MaxPoint : extmax;
        public bool UndoRecording { get; private set; } = true;
        public void DisableUndoRecording(bool disable) { UndoRecording = !disable; }
        public void UpdateExt(bool bestFit) { if (ComputeExtents(out var e)) { extmin = e.MinPoint; extmax = e.MaxPoint; } }

        private bool ComputeExtents(out Extents3d ext)
        {
            ext = new Extents3d(); bool any = false;
            foreach (var e in Objects.Values.OfType<Entity>())
                if (!e.IsErased && e.OwnerId == CurrentSpaceId && e.TryExtents(out var x)) { if (any) ext.AddExtents(x); else ext = x; any = true; }
            return any;
        }

        /// <summary>
        /// createIfNotFound and identifier are ignored, so an unknown handle gives ObjectId.Null
        /// here; AutoCAD, with createIfNotFound true, hands back a new id for that handle.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int identifier)
            => Objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;
        public bool TryGetObjectId(Handle handle, out ObjectId id) { id = GetObjectId(false, handle, 0); return !id.IsNull; }
        public ObjectId AddDBObject(DBObject obj) => Register(obj, ObjectId.Null);

        internal ObjectId Register(DBObject obj, ObjectId owner)
        {
            if (obj.Database != null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "object already in a database");
            long h = nextHandle++;
            obj.Attach(this, h, owner);
            Objects[h] = obj;
            obj.OnAddedToDatabase();
            RaiseAppended(obj);
            return obj.ObjectId;
        }

        /// <summary>
        /// fileName is never opened. AutoCAD reads the definition from that file and throws when
        /// the name is not in it or is already in the table, while this stub passes over an
        /// existing name silently.
        /// </summary>
        public void LoadLineTypeFile(string lineTypeName, string fileName)
        {
            // The stand-in knows the linetypes named by the standard file; a name is added as a plain record.
            var lt = (LinetypeTable)linetypeTableId.Obj;
            if (!lt.Has(lineTypeName)) lt.Add(new LinetypeTableRecord { Name = lineTypeName, AsciiDescription = lineTypeName });
        }

        public void SaveAs(string fileName, DwgVersion version) { SaveAs(fileName, false, version, null); }
        /// <summary>
        /// This stub writes a line-based text file rather than a DWG file: a marker line, the
        /// header fields, then each object that is not erased under an #OBJECT line giving its
        /// handle and type name. Handles are not renumbered, so erased objects leave gaps.
        /// bBakAndRename, version and security are ignored.
        /// </summary>
        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, object security)
        {
            BeginSave?.Invoke(this, new DatabaseIOEventArgs(fileName));
            var lines = new List<string> { "CADHOST-DRAWING 1", "#HEADER" };
            lines.AddRange(FieldCodec.Write(this, this).Select(kv => kv.Key + "=" + kv.Value));
            foreach (var o in Objects.Values.Where(o => !o.IsErased).OrderBy(o => o.ObjectId.H))
            {
                lines.Add("#OBJECT " + o.ObjectId.H + " " + o.GetType().FullName);
                lines.AddRange(FieldCodec.Write(o, this).Select(kv => kv.Key + "=" + kv.Value));
            }
            File.WriteAllLines(fileName, lines);
            Filename = fileName;
            SaveComplete?.Invoke(this, new DatabaseIOEventArgs(fileName));
        }

        /// <summary>
        /// Both overloads read only the text format that SaveAs writes and ignore the sharing mode,
        /// the code-page flag and the password. A DWG file fails with InvalidInput because its
        /// first line is not the marker.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password) => Read(fileName);
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => Read(fileName);

        private void Read(string fileName)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
            var lines = File.ReadAllLines(fileName);
            if (lines.Length == 0 || lines[0] != "CADHOST-DRAWING 1") throw new Runtime.Exception(ErrorStatus.InvalidInput, "not a drawing file of this host");
            Objects.Clear();
            object target = this; var fields = new Dictionary<string, string>();
            void Flush() { FieldCodec.Read(target, fields, this); fields.Clear(); }
            foreach (var line in lines.Skip(2))
            {
                if (line.StartsWith("#OBJECT "))
                {
                    Flush();
                    var parts = line.Split(' ');
                    var obj = (DBObject)Activator.CreateInstance(typeof(Database).Assembly.GetType(parts[2]), true);
                    long h = long.Parse(parts[1], CultureInfo.InvariantCulture);
                    Objects[h] = obj; obj.Attach(this, h, ObjectId.Null);
                    target = obj;
                }
                else { int i = line.IndexOf('='); fields[line.Substring(0, i)] = line.Substring(i + 1); }
            }
            Flush();
            Filename = fileName;
        }

        /// <summary>
        /// Copies the objects, with what they own (block entities, dictionary entries, extension dictionaries, attributes) and the
        /// layers their entities are on, into the owner (a block, table or dictionary), then points the copies' references at the copies.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            // deferTranslation is ignored: references in the copies are always repointed before
            // return, whereas AutoCAD leaves that step to the caller when the flag is true. No
            // check is made that the owner lies in another database.
            var map = mapping ?? new IdMapping(); var made = new List<DBObject>();
            foreach (ObjectId id in ids) CloneInto(id, owner, map, cloning, made);
            foreach (var o in made) FieldCodec.MapIds(o, map);
        }

        private static ObjectId CloneInto(ObjectId id, ObjectId owner, IdMapping map, DuplicateRecordCloning cloning, List<DBObject> made)
        {
            if (map.Contains(id)) return map.Lookup(id).Value;
            var src = id.Obj; var tdb = owner.Database;
            var copy = (DBObject)src.Clone();
            ObjectId newId;
            switch (owner.Obj)
            {
                case BlockTableRecord b: newId = b.AppendEntity((Entity)copy); break;
                // Xref, MangleName and the other modes besides Replace reuse the existing record
                // here, just as Ignore does; AutoCAD gives the copy a mangled name under
                // MangleName.
                case SymbolTable t when t.Has(((SymbolTableRecord)copy).Name) && cloning != DuplicateRecordCloning.Replace:
                    newId = t[((SymbolTableRecord)copy).Name]; map.Add(new IdPair(id, newId, false)); return newId;
                case SymbolTable t: var n = ((SymbolTableRecord)copy).Name; newId = t.Has(n) ? t.Replace(n, (SymbolTableRecord)copy) : t.Add((SymbolTableRecord)copy); break;
                case DBDictionary d:
                    var key = ((DBDictionary)src.OwnerId.Obj).NameOf(id);
                    if (d.Contains(key) && cloning == DuplicateRecordCloning.Ignore) { newId = d.GetAt(key); map.Add(new IdPair(id, newId, false)); return newId; }
                    newId = d.SetAt(key, copy); break;
                default: newId = tdb.AddDBObject(copy); break;
            }
            map.Add(new IdPair(id, newId, true)); made.Add(copy);
            if (src is BlockTableRecord sb) foreach (ObjectId e in sb) CloneInto(e, newId, map, cloning, made);
            if (src is DBDictionary sd) foreach (var e in sd) CloneInto(e.Value, newId, map, cloning, made);
            if (src is BlockReference sr) foreach (ObjectId a in sr.AttributeCollection) { var ac = (AttributeReference)a.Obj.Clone(); map.Add(new IdPair(a, ((BlockReference)copy).AppendAttribute(ac), true)); made.Add(ac); }
            if (!src.ExtensionDictionary.IsNull) { copy.CreateExtensionDictionary(); foreach (var e in (DBDictionary)src.ExtensionDictionary.Obj) CloneInto(e.Value, copy.ExtensionDictionary, map, cloning, made); }
            if (src is Entity se && !((LayerTable)tdb.LayerTableId.Obj).Has(se.Layer)) CloneInto(((LayerTable)src.Database.LayerTableId.Obj)[se.Layer], tdb.LayerTableId, map, cloning, made);
            return newId;
        }

        /// <summary>Copies the objects into the owner (a block, table or dictionary) of this drawing.</summary>
        public void DeepCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping mapping, bool deferTranslation) => WblockCloneObjects(ids, owner, mapping, DuplicateRecordCloning.Ignore, deferTranslation);
        [field: NonSerialized] public System.Drawing.Bitmap ThumbnailBitmap { get; set; }
        public DatabaseSummaryInfo SummaryInfo { get; set; } = new DatabaseSummaryInfoBuilder().ToDatabaseSummaryInfo();
        public object SecurityParameters => null;

        internal void RaiseErased(DBObject o, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(o, erased));
        internal void RaiseModified(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));
        internal void RaiseAppended(DBObject o) => ObjectAppended?.Invoke(this, new ObjectEventArgs(o));
        public event ObjectErasedEventHandler ObjectErased;
        public event ObjectEventHandler ObjectModified;
        public event ObjectEventHandler ObjectAppended;
        public event DatabaseIOEventHandler BeginSave;
        public event DatabaseIOEventHandler SaveComplete;
        public ObjectContextManager ObjectContextManager => new ObjectContextManager(this);
        public ObjectId GeoDataObject
        {
            get { var nod = (DBDictionary)nodId.Obj; return nod.Contains("ACAD_GEOGRAPHICDATA") ? nod.GetAt("ACAD_GEOGRAPHICDATA") : ObjectId.Null; }
        }
    }

    public class ObjectEventArgs : EventArgs { internal ObjectEventArgs(DBObject o) { DBObject = o; } public DBObject DBObject { get; } }
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public class ObjectErasedEventArgs : ObjectEventArgs { internal ObjectErasedEventArgs(DBObject o, bool erased) : base(o) { Erased = erased; } public bool Erased { get; } }
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    public struct DatabaseSummaryInfo
    {
        public string Title { get; internal set; }
        public string Subject { get; internal set; }
        public string Author { get; internal set; }
        public string Keywords { get; internal set; }
        public string Comments { get; internal set; }
        public string LastSavedBy { get; internal set; }
        public string HyperlinkBase { get; internal set; }
    }

    public class DatabaseSummaryInfoBuilder
    {
        public string Title { get; set; }
        public string Subject { get; set; }
        public string Author { get; set; }
        public string Keywords { get; set; }
        public string Comments { get; set; }
        public string LastSavedBy { get; set; }
        public string HyperlinkBase { get; set; }
        public DatabaseSummaryInfo ToDatabaseSummaryInfo() => new DatabaseSummaryInfo { Title = Title, Subject = Subject, Author = Author, Keywords = Keywords, Comments = Comments, LastSavedBy = LastSavedBy, HyperlinkBase = HyperlinkBase };
    }

    public class AnnotationScale : IDisposable
    {
        public void Dispose() { }
        public AnnotationScale() : this("1:1") { }
        internal AnnotationScale(string name) { Name = name; }
        public string Name { get; set; }
        public double Scale
        {
            get
            {
                var p = Name.Split(':');
                return p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var a) && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && a != 0 ? b / a : 1;
            }
        }
    }

    public struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned) { Key = key; Value = value; IsCloned = isCloned; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
    }

    public class IdMapping : IEnumerable<IdPair>, IDisposable
    {
        private readonly List<IdPair> pairs = new List<IdPair>();
        public void Add(IdPair pair) => pairs.Add(pair);
        public bool Contains(ObjectId key) => pairs.Any(p => p.Key == key);
        public IdPair Lookup(ObjectId key) => pairs.First(p => p.Key == key);
        public IdPair this[ObjectId key] => Lookup(key);
        public IEnumerator<IdPair> GetEnumerator() => pairs.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class TransactionManager : RXObject
    {
        private readonly Database db;
        internal readonly List<Transaction> Stack = new List<Transaction>();
        internal TransactionManager(Database db) { this.db = db; }
        public Transaction TopTransaction => Stack.Count == 0 ? null : Stack[^1];
        public Transaction StartTransaction() { var t = new Transaction(db, this); Stack.Add(t); return t; }
        public Transaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(db, this); Stack.Add(t); return t; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
            => (TopTransaction ?? throw new Runtime.Exception(ErrorStatus.NoActiveTransactions)).GetObject(id, mode, openErased);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => TopTransaction?.AddNewlyCreatedDBObject(obj, add);
        /// <summary>
        /// This is empty because there is no display; AutoCAD pushes pending graphics changes to
        /// the screen here.
        /// </summary>
        public void FlushGraphics() { }
        internal DBObject Open(ObjectId id, OpenMode mode, bool openErased)
        {
            var o = id.Obj;
            if (o.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            o.Mode = mode;
            return o;
        }
    }

    /// <summary>Objects opened for write keep a copy of their state, which Abort puts back; objects added in it are removed on Abort.</summary>
    public class Transaction : DisposableWrapper
    {
        private readonly Database db;
        private readonly TransactionManager tm;
        private readonly Dictionary<DBObject, Dictionary<string, string>> saved = new Dictionary<DBObject, Dictionary<string, string>>();
        private readonly List<DBObject> added = new List<DBObject>();
        private bool done;
        internal Transaction(Database db, TransactionManager tm) { this.db = db; this.tm = tm; }
        public TransactionManager TransactionManager => tm;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        /// <summary>
        /// As in ObjectId.GetObject, forceOpenOnLockedLayer has no effect in this stub.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            var o = tm.Open(id, mode, openErased);
            o.Transaction = this;
            if (mode == OpenMode.ForWrite) { Keep(o); o.RaiseOpenedForModify(); }
            return o;
        }

        internal void Keep(DBObject o)
        {
            if (!added.Contains(o) && !saved.ContainsKey(o)) saved[o] = FieldCodec.Write(o, o.Database);
        }

        internal bool Holds(DBObject o) => !done && added.Contains(o);

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add) { if (!added.Contains(obj)) added.Add(obj); obj.Transaction = this; obj.Mode = OpenMode.ForWrite; }
            else added.Remove(obj);
        }

        public void Commit()
        {
            if (done) throw new InvalidOperationException("transaction already ended");
            done = true; tm.Stack.Remove(this);
            var parent = tm.TopTransaction;
            if (parent != null)
            {
                foreach (var kv in saved) if (!parent.saved.ContainsKey(kv.Key) && !parent.added.Contains(kv.Key)) parent.saved[kv.Key] = kv.Value;
                parent.added.AddRange(added);
            }
            else foreach (var o in saved.Keys.ToList()) o.RaiseModified();
            Close();
        }

        public void Abort()
        {
            if (done) return;
            done = true; tm.Stack.Remove(this);
            foreach (var kv in saved) FieldCodec.Read(kv.Key, kv.Value, db);
            foreach (var o in added) o.Remove();
            Close();
        }

        private void Close()
        {
            foreach (var o in saved.Keys.Concat(added)) o.Mode = OpenMode.ForRead;
        }

        /// <summary>A transaction that ends without Commit is aborted.</summary>
        internal override void OnDispose() { if (!done) Abort(); }
    }

    /// <summary>
    /// This behaves exactly as Transaction here: it is pushed on the same stack and is seen as
    /// TopTransaction. In AutoCAD it opens and closes objects directly and is not returned by
    /// TopTransaction.
    /// </summary>
    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(Database db, TransactionManager tm) : base(db, tm) { }
    }

    /// <summary>Writes and reads the fields of a database object (or the database header) as one JSON value per field.</summary>
    internal static class FieldCodec
    {
        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute)) && Supported(f.FieldType)) yield return f;
        }

        private static bool Supported(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(Point2d) || t == typeof(Point3d) || t == typeof(Vector3d)
            || t == typeof(ObjectId) || t == typeof(Color) || t == typeof(TypedValue) || t == typeof(Matrix3d)
            || t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>) || t.GetGenericTypeDefinition() == typeof(SortedDictionary<,>)) && t.GetGenericArguments().All(Supported);

        internal static Dictionary<string, string> Write(object o, Database db)
        {
            var r = new Dictionary<string, string>();
            foreach (var f in Fields(o.GetType())) { var v = f.GetValue(o); if (v != null) r[f.DeclaringType.Name + "." + f.Name] = Enc(v)?.ToJsonString() ?? "null"; }
            return r;
        }

        /// <summary>Points the object's references (ids, id lists, ids in typed values) at the copies that the mapping gives.</summary>
        internal static void MapIds(object o, IdMapping map)
        {
            ObjectId M(ObjectId id) => map.Contains(id) ? map.Lookup(id).Value : id;
            foreach (var f in Fields(o.GetType()))
                switch (f.GetValue(o))
                {
                    case ObjectId id: f.SetValue(o, M(id)); break;
                    case List<ObjectId> l: for (int i = 0; i < l.Count; i++) l[i] = M(l[i]); break;
                    case List<TypedValue> l: for (int i = 0; i < l.Count; i++) if (l[i].Value is ObjectId v) l[i] = new TypedValue(l[i].TypeCode, M(v)); break;
                }
        }

        internal static void Read(object o, Dictionary<string, string> values, Database db)
        {
            foreach (var f in Fields(o.GetType()))
                if (values.TryGetValue(f.DeclaringType.Name + "." + f.Name, out var s)) f.SetValue(o, Dec(JsonNode.Parse(s), f.FieldType, db));
        }

        private static JsonNode Enc(object v) => v switch
        {
            null => null,
            string s => JsonValue.Create(s),
            bool b => JsonValue.Create(b),
            double d => JsonValue.Create(d.ToString("R", CultureInfo.InvariantCulture)),
            DateTime t => JsonValue.Create(t.ToString("o", CultureInfo.InvariantCulture)),
            Enum e => JsonValue.Create(e.ToString()),
            Point2d p => new JsonArray(p.X, p.Y),
            Point3d p => new JsonArray(p.X, p.Y, p.Z),
            Vector3d p => new JsonArray(p.X, p.Y, p.Z),
            Matrix3d m => new JsonArray(m.ToArray().Select(x => (JsonNode)x).ToArray()),
            ObjectId id => JsonValue.Create(id.H),
            Color c => JsonValue.Create(c.Encode()),
            // A value of another kind (DBNull, a wrapped string...) is kept as its text.
            TypedValue tv => tv.Value == null || tvTypes.Contains(tv.Value.GetType()) ? new JsonArray(tv.TypeCode, tv.Value?.GetType().Name, Enc(tv.Value))
                : new JsonArray(tv.TypeCode, nameof(String), Convert.ToString(tv.Value, CultureInfo.InvariantCulture)),
            IDictionary d => new JsonObject(d.Keys.Cast<object>().Select(k => KeyValuePair.Create(k.ToString(), Enc(d[k])))),
            IList l => new JsonArray(l.Cast<object>().Select(Enc).ToArray()),
            _ => JsonValue.Create(Convert.ToInt64(v, CultureInfo.InvariantCulture))
        };

        private static readonly Type[] tvTypes = { typeof(string), typeof(short), typeof(int), typeof(long), typeof(double), typeof(Point3d), typeof(Point2d), typeof(ObjectId), typeof(bool), typeof(byte), typeof(DateTime) };

        private static object Dec(JsonNode n, Type t, Database db)
        {
            if (n == null) return null;
            if (t == typeof(string)) return (string)n;
            if (t == typeof(bool)) return (bool)n;
            if (t == typeof(double)) return double.Parse((string)n, CultureInfo.InvariantCulture);
            if (t == typeof(DateTime)) return DateTime.Parse((string)n, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (t.IsEnum) return Enum.Parse(t, (string)n);
            if (t == typeof(Point2d)) return new Point2d((double)n[0], (double)n[1]);
            if (t == typeof(Point3d)) return new Point3d((double)n[0], (double)n[1], (double)n[2]);
            if (t == typeof(Vector3d)) return new Vector3d((double)n[0], (double)n[1], (double)n[2]);
            if (t == typeof(Matrix3d)) return new Matrix3d(n.AsArray().Select(x => (double)x).ToArray());
            if (t == typeof(ObjectId)) return new ObjectId(db, (long)n);
            if (t == typeof(Color)) return Color.Decode((string)n);
            if (t == typeof(TypedValue))
            {
                var vt = tvTypes.FirstOrDefault(x => x.Name == (string)n[1]);
                // A drawing holds no null value: one saved without a value (a null text) reads back as an empty string.
                return new TypedValue((int)n[0], vt == null ? "" : Dec(n[2], vt, db));
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(SortedDictionary<,>))
            {
                var d = (IDictionary)Activator.CreateInstance(t, StringComparer.OrdinalIgnoreCase);
                foreach (var kv in n.AsObject()) d[kv.Key] = Dec(kv.Value, t.GetGenericArguments()[1], db);
                return d;
            }
            if (t.IsGenericType)
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (var x in n.AsArray()) l.Add(Dec(x, t.GetGenericArguments()[0], db));
                return l;
            }
            return Convert.ChangeType((long)n, t, CultureInfo.InvariantCulture);
        }
    }
}
