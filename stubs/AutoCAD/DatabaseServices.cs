// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members the add-in calls.
// The drawing is an in-memory database; transactions keep an undo log so an uncommitted one rolls back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
    }

    public enum UnitsValue
    {
        Inches = 1,
        Feet = 2,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6,
        Decimeters = 14,
    }

    public enum LineWeight
    {
        ByLineWeightDefault = -3,
        LineWeight013 = 13,
        LineWeight035 = 35,
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString() { return Value.ToString("X", CultureInfo.InvariantCulture); }
    }

    // An id is the object itself; an object rolled out of the database reads as erased and invalid.
    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        internal DBObject Target { get; }
        public static ObjectId Null { get { return default(ObjectId); } }
        public bool IsNull { get { return Target == null; } }
        public bool IsValid { get { return Target != null && Target.Database != null; } }
        public bool IsErased { get { return Target != null && Target.IsErased; } }

        public bool Equals(ObjectId other) { return ReferenceEquals(Target, other.Target); }
        public override bool Equals(object obj) { return obj is ObjectId && Equals((ObjectId)obj); }
        public override int GetHashCode() { return RuntimeHelpers.GetHashCode(Target); }
        public static bool operator ==(ObjectId a, ObjectId b) { return a.Equals(b); }
        public static bool operator !=(ObjectId a, ObjectId b) { return !a.Equals(b); }
    }

    public class ObjectIdCollection : IDisposable, IEnumerable
    {
        readonly List<ObjectId> items = new List<ObjectId>();

        public int Add(ObjectId value) { items.Add(value); return items.Count - 1; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : IDisposable
    {
        readonly List<TypedValue> items = new List<TypedValue>();

        public ResultBuffer(params TypedValue[] values)
        {
            if (values != null) items.AddRange(values);
        }

        public TypedValue[] AsArray() { return items.ToArray(); }
        public void Dispose() { }
    }

    public abstract class DBObject
    {
        internal Database db;
        internal long handle;
        internal bool erased;
        // One array per application, each starting with its 1001 name.
        List<TypedValue[]> xdata = new List<TypedValue[]>();
        readonly List<ObjectId> reactors = new List<ObjectId>();

        public ObjectId ObjectId { get { return db == null ? ObjectId.Null : new ObjectId(this); } }
        public Handle Handle { get { return new Handle(handle); } }
        public Database Database { get { return db; } }
        public bool IsErased { get { return erased; } }

        public void Erase()
        {
            if (db == null) throw new AcadException(ErrorStatus.NotInDatabase);
            if (erased) throw new AcadException(ErrorStatus.WasErased);
            Log(() => erased = false);
            erased = true;
            OnErased();
        }

        internal virtual void OnErased()
        {
        }

        public ObjectIdCollection GetPersistentReactorIds()
        {
            var c = new ObjectIdCollection();
            foreach (ObjectId id in reactors) c.Add(id);
            return c;
        }

        internal void AddReactor(ObjectId id)
        {
            if (reactors.Contains(id)) return;
            reactors.Add(id);
            Log(() => reactors.Remove(id));
        }

        internal void RemoveReactor(ObjectId id)
        {
            int i = reactors.IndexOf(id);
            if (i < 0) return;
            reactors.RemoveAt(i);
            Log(() => reactors.Insert(i, id));
        }

        public ResultBuffer XData
        {
            set
            {
                if (value == null) return;
                // The buffer is split per application; each part replaces that application's data.
                var parts = new List<List<TypedValue>>();
                foreach (TypedValue v in value.AsArray())
                {
                    if (v.TypeCode == 1001) parts.Add(new List<TypedValue>());
                    else if (parts.Count == 0) throw new AcadException(ErrorStatus.InvalidInput);
                    parts[parts.Count - 1].Add(v);
                }
                foreach (List<TypedValue> p in parts)
                {
                    if (db != null && !db.RegApps.Has((string)p[0].Value))
                        throw new AcadException(ErrorStatus.RegappIdNotFound);
                }
                var old = xdata;
                Log(() => xdata = old);
                xdata = new List<TypedValue[]>(xdata);
                foreach (List<TypedValue> p in parts)
                {
                    int i = FindXData((string)p[0].Value);
                    // A part holding only the application name removes that application's data.
                    if (p.Count == 1) { if (i >= 0) xdata.RemoveAt(i); }
                    else if (i >= 0) xdata[i] = p.ToArray();
                    else xdata.Add(p.ToArray());
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string appName)
        {
            int i = FindXData(appName);
            return i < 0 ? null : new ResultBuffer(xdata[i]);
        }

        int FindXData(string appName)
        {
            return xdata.FindIndex(a => string.Equals((string)a[0].Value, appName, StringComparison.OrdinalIgnoreCase));
        }

        // Records how to undo a change made inside a transaction.
        internal void Log(Action undo)
        {
            if (db != null) db.Log(undo);
        }
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable
    {
        List<DBDictionaryEntry> entries = new List<DBDictionaryEntry>();

        int Find(string key)
        {
            return entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public bool Contains(string searchKey) { return Find(searchKey) >= 0; }

        public ObjectId GetAt(string entryName)
        {
            int i = Find(entryName);
            if (i < 0) throw new AcadException(ErrorStatus.KeyNotFound);
            return entries[i].Value;
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (db == null) throw new AcadException(ErrorStatus.NotInDatabase);
            ObjectId id = db.Add(newValue);
            Change(list =>
            {
                int i = Find(searchKey);
                if (i >= 0) list[i] = new DBDictionaryEntry(list[i].Key, id);
                else list.Add(new DBDictionaryEntry(searchKey, id));
            });
            return id;
        }

        internal void RemoveValue(ObjectId id)
        {
            if (entries.Any(e => e.Value == id)) Change(list => list.RemoveAll(e => e.Value == id));
        }

        void Change(Action<List<DBDictionaryEntry>> change)
        {
            var old = entries;
            Log(() => entries = old);
            entries = new List<DBDictionaryEntry>(entries);
            change(entries);
        }

        public IEnumerator GetEnumerator() { return entries.ToList().GetEnumerator(); }
    }

    public class Group : DBObject
    {
        readonly List<ObjectId> members = new List<ObjectId>();

        // Nothing reads the description or the selectable flag back, so they are not kept.
        public Group(string description, bool selectable)
        {
        }

        public void Append(ObjectIdCollection ids)
        {
            if (db == null) throw new AcadException(ErrorStatus.NotInDatabase);
            foreach (ObjectId id in ids)
            {
                if (!id.IsValid) throw new AcadException(ErrorStatus.NotInDatabase);
                if (members.Contains(id)) continue;
                members.Add(id);
                Log(() => members.Remove(id));
                // As in AutoCAD, a member knows its group only as a persistent reactor.
                id.Target.AddReactor(ObjectId);
            }
        }

        public ObjectId[] GetAllEntityIds()
        {
            return members.Where(id => !id.IsErased).ToArray();
        }

        internal override void OnErased()
        {
            db.Groups.RemoveValue(ObjectId);
            foreach (ObjectId id in members) id.Target.RemoveReactor(ObjectId);
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject
    {
        readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();

        SymbolTableRecord Find(string key)
        {
            return records.Find(r => !r.IsErased && string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));
        }

        public bool Has(string key) { return Find(key) != null; }

        public ObjectId this[string key]
        {
            get
            {
                SymbolTableRecord r = Find(key);
                if (r == null) throw new AcadException(ErrorStatus.KeyNotFound);
                return r.ObjectId;
            }
        }

        public ObjectId Add(SymbolTableRecord value)
        {
            if (db == null) throw new AcadException(ErrorStatus.NotInDatabase);
            if (string.IsNullOrEmpty(value.Name)) throw new AcadException(ErrorStatus.InvalidInput);
            // A duplicate name throws DuplicateKey here, while AutoCAD throws
            // eDuplicateRecordName.
            if (Has(value.Name)) throw new AcadException(ErrorStatus.DuplicateKey);
            ObjectId id = db.Add(value);
            records.Add(value);
            Log(() => records.Remove(value));
            return id;
        }
    }

    public class LayerTable : SymbolTable
    {
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public bool IsLocked { get; set; }
        public bool IsFrozen { get; set; }
    }

    public class RegAppTable : SymbolTable
    {
    }

    public class RegAppTableRecord : SymbolTableRecord
    {
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        // In the order appended, which is how AutoCAD enumerates a block; the draw order is kept apart.
        internal readonly List<Entity> entities = new List<Entity>();
        internal DrawOrderTable drawOrder;

        public ObjectId DrawOrderTableId { get { return drawOrder.ObjectId; } }

        public ObjectId AppendEntity(Entity entity)
        {
            if (db == null) throw new AcadException(ErrorStatus.NotInDatabase);
            // AutoCAD only accepts an entity whose layer exists in the drawing.
            if (!db.Layers.Has(entity.Layer)) throw new AcadException(ErrorStatus.KeyNotFound, "eKeyNotFound: no layer " + entity.Layer);
            ObjectId id = db.Add(entity);
            entities.Add(entity);
            drawOrder.order.Add(entity);
            Log(() =>
            {
                entities.Remove(entity);
                drawOrder.order.Remove(entity);
            });
            return id;
        }

        public IEnumerator GetEnumerator()
        {
            return entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
        }
    }

    public class DrawOrderTable : DBObject
    {
        // Bottom to top: the last entity is drawn over the others.
        internal List<Entity> order = new List<Entity>();

        public void MoveToTop(ObjectIdCollection objectIds)
        {
            List<Entity> old = order;
            Log(() => order = old);
            order = new List<Entity>(old);
            foreach (ObjectId id in objectIds)
            {
                var e = id.Target as Entity;
                if (e != null && order.Remove(e)) order.Add(e);
            }
        }
    }

    public class Database
    {
        readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        long nextHandle = 1;
        internal readonly LayerTable Layers = new LayerTable();
        internal readonly RegAppTable RegApps = new RegAppTable();
        internal readonly DBDictionary Groups = new DBDictionary();
        internal readonly BlockTableRecord ModelSpace = new BlockTableRecord { Name = "*Model_Space" };

        /// <summary>
        /// Both arguments are ignored: a drawing with layer 0, the ACAD application and model space
        /// is always built. In AutoCAD, buildDefaultDrawing false gives an empty database meant to
        /// be filled by reading a file.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager();
            Add(Layers);
            Add(RegApps);
            Add(Groups);
            Add(ModelSpace);
            ModelSpace.drawOrder = new DrawOrderTable();
            Add(ModelSpace.drawOrder);
            Clayer = Layers.Add(new LayerTableRecord { Name = "0" });
            RegApps.Add(new RegAppTableRecord { Name = "ACAD" });
        }

        public ObjectId LayerTableId { get { return Layers.ObjectId; } }
        public ObjectId RegAppTableId { get { return RegApps.ObjectId; } }
        public ObjectId GroupDictionaryId { get { return Groups.ObjectId; } }
        public ObjectId CurrentSpaceId { get { return ModelSpace.ObjectId; } }
        public ObjectId Clayer { get; set; }
        public UnitsValue Insunits { get; set; }
        public TransactionManager TransactionManager { get; }

        /// <summary>
        /// Here createIfNotFound and identifier are ignored, so an unknown handle always throws. In
        /// AutoCAD, createIfNotFound true yields an id for the handle instead.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            DBObject o;
            if (!objects.TryGetValue(objHandle.Value, out o)) throw new AcadException(ErrorStatus.UnknownHandle);
            return o.ObjectId;
        }

        // Makes the object database-resident with the next handle; a rollback takes it out again.
        internal ObjectId Add(DBObject o)
        {
            if (o.db == this) return o.ObjectId;
            if (o.db != null) throw new AcadException(ErrorStatus.InvalidInput, "eInvalidInput: the object belongs to another database");
            o.db = this;
            o.handle = nextHandle++;
            objects[o.handle] = o;
            Log(() =>
            {
                objects.Remove(o.handle);
                o.db = null;
                o.erased = true;
            });
            return o.ObjectId;
        }

        internal void Log(Action undo)
        {
            Transaction t = TransactionManager.TopTransaction;
            if (t != null) t.undo.Add(undo);
        }
    }

    public class TransactionManager
    {
        internal readonly List<Transaction> open = new List<Transaction>();

        internal TransactionManager()
        {
        }

        public Transaction TopTransaction { get { return open.Count == 0 ? null : open[open.Count - 1]; } }

        public Transaction StartTransaction()
        {
            var t = new Transaction(this);
            open.Add(t);
            return t;
        }
    }

    public class Transaction : IDisposable
    {
        readonly TransactionManager manager;
        internal readonly List<Action> undo = new List<Action>();

        internal Transaction(TransactionManager manager)
        {
            this.manager = manager;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return GetObject(id, mode, false, false);
        }

        // Every open hands out the one in-memory object; open modes and locked layers are not enforced.
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (!id.IsValid) throw new AcadException(ErrorStatus.NotInDatabase);
            if (id.IsErased && !openErased) throw new AcadException(ErrorStatus.WasErased);
            return id.Target;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj.Database == null) throw new AcadException(ErrorStatus.NotInDatabase);
        }

        public void Commit() { End(true); }
        public void Dispose() { End(false); }

        void End(bool commit)
        {
            int i = manager.open.IndexOf(this);
            if (i < 0) return;
            // Transactions started inside this one and still open are aborted first.
            while (manager.open.Count > i + 1) manager.TopTransaction.End(false);
            manager.open.RemoveAt(i);
            Transaction outer = manager.TopTransaction;
            if (commit && outer != null) outer.undo.AddRange(undo);
            else if (!commit) for (int k = undo.Count - 1; k >= 0; k--) undo[k]();
            undo.Clear();
        }
    }
}
