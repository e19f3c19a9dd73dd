// Stand-in for the plant-design CAD host's API: the CAD drawing database (Autodesk.AutoCAD.DatabaseServices).
// A drawing is held in memory as objects with ids, starting at its named objects dictionary; a drawing file
// is a small XML file holding the drawing's fingerprint GUID and that dictionary tree.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.ProcessPower.Styles;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Keeps a drawing in memory as objects numbered by handle, reached from a named objects
    /// dictionary of nested dictionaries, xrecords and annotation styles, and loads or saves that
    /// tree with the fingerprint GUID as XML rather than as a DWG file; transactions hand out the
    /// stored objects directly, with nothing to commit or roll back.
    /// </summary>
    public enum OpenMode { ForRead, ForWrite }

    public enum DxfCode { Text = 1, Int16 = 70, Int32 = 90, Int64 = 160, Real = 40 }

    public enum DwgVersion { Current }

    public enum DuplicateRecordCloning { Ignore }

    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database m_db;
        private readonly long m_handle;

        internal ObjectId(Database db, long handle)
        {
            m_db = db;
            m_handle = handle;
        }

        public static ObjectId Null { get { return new ObjectId(null, 0); } }
        public bool IsNull { get { return m_db == null || m_handle == 0; } }
        public Database Database { get { return m_db; } }
        public long Handle { get { return m_handle; } }

        public bool Equals(ObjectId other) { return m_db == other.m_db && m_handle == other.m_handle; }
        public override bool Equals(object obj) { return obj is ObjectId && Equals((ObjectId)obj); }
        public override int GetHashCode() { return m_handle.GetHashCode(); }
        public static bool operator ==(ObjectId a, ObjectId b) { return a.Equals(b); }
        public static bool operator !=(ObjectId a, ObjectId b) { return !a.Equals(b); }
    }

    public class DBObject
    {
        public ObjectId ObjectId { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public Database Database { get { return ObjectId.Database; } }

        /// <summary>
        /// Empty in this stub, unlike AutoCAD, where it upgrades an object opened for read to open
        /// for write; here every object can always be changed.
        /// </summary>
        public void UpgradeOpen()
        {
        }

        internal virtual DBObject CloneInto(Database db)
        {
            DBObject clone = (DBObject)MemberwiseClone();
            clone.ObjectId = ObjectId.Null;
            clone.OwnerId = ObjectId.Null;
            return clone;
        }
    }

    public class DBDictionary : DBObject
    {
        private readonly Dictionary<string, ObjectId> m_entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> m_order = new List<string>();

        public bool Contains(string key) { return m_entries.ContainsKey(key); }

        public ObjectId GetAt(string key)
        {
            ObjectId id;
            if (!m_entries.TryGetValue(key, out id))
                throw new Autodesk.AutoCAD.Runtime.Exception("Key not found: " + key);
            return id;
        }

        public ObjectId SetAt(string key, DBObject value)
        {
            Database db = Database;
            if (value.ObjectId.IsNull)
                db.AddObject(value);
            Remove(key);
            m_entries[key] = value.ObjectId;
            m_order.Add(key);
            value.OwnerId = ObjectId;
            if (value is Style && ((Style)value).Name == null)
                ((Style)value).SetName(key);
            return value.ObjectId;
        }

        public void Remove(string key)
        {
            if (m_entries.Remove(key))
                m_order.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<KeyValuePair<string, ObjectId>> Entries
        {
            get { return m_order.Select(k => new KeyValuePair<string, ObjectId>(k, m_entries[k])).ToList(); }
        }

        internal void Rename(string oldKey, string newKey)
        {
            ObjectId id;
            if (!m_entries.TryGetValue(oldKey, out id) || string.Equals(oldKey, newKey, StringComparison.OrdinalIgnoreCase))
                return;
            Remove(oldKey);
            m_entries[newKey] = id;
            m_order.Add(newKey);
        }

        internal string KeyOf(ObjectId id)
        {
            return m_order.FirstOrDefault(k => m_entries[k] == id);
        }

        internal override DBObject CloneInto(Database db)
        {
            DBDictionary copy = new DBDictionary();
            db.AddObject(copy);
            foreach (KeyValuePair<string, ObjectId> kvp in Entries)
                copy.SetAt(kvp.Key, db.GetObject(kvp.Value).CloneInto(db));
            return copy;
        }
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }

        internal override DBObject CloneInto(Database db)
        {
            return new Xrecord { Data = Data == null ? null : new ResultBuffer(Data.AsArray()) };
        }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; private set; }
        public object Value { get; private set; }
    }

    public class ResultBuffer : IDisposable
    {
        private readonly List<TypedValue> m_values;

        public ResultBuffer(params TypedValue[] values)
        {
            m_values = new List<TypedValue>(values ?? new TypedValue[0]);
        }

        public TypedValue[] AsArray() { return m_values.ToArray(); }

        public void Dispose()
        {
        }
    }

    public class ObjectIdCollection : List<ObjectId>
    {
    }

    public class IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned)
        {
            Key = key;
            Value = value;
            IsCloned = isCloned;
        }

        public ObjectId Key { get; private set; }
        public ObjectId Value { get; private set; }
        public bool IsCloned { get; private set; }
    }

    public class IdMapping
    {
        private readonly Dictionary<ObjectId, IdPair> m_pairs = new Dictionary<ObjectId, IdPair>();

        internal void Add(IdPair pair) { m_pairs[pair.Key] = pair; }

        public IdPair Lookup(ObjectId key)
        {
            IdPair pair;
            return m_pairs.TryGetValue(key, out pair) ? pair : new IdPair(key, ObjectId.Null, false);
        }
    }

    public class Transaction : IDisposable
    {
        private readonly Database m_db;

        internal Transaction(Database db)
        {
            m_db = db;
        }

        /// <summary>
        /// The open mode is ignored in this stub, so an object opened ForRead can be changed
        /// freely, unlike AutoCAD, which throws when an object opened only for read is modified.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return (id.Database ?? m_db).GetObject(id);
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj.ObjectId.IsNull)
                m_db.AddObject(obj);
        }

        /// <summary>
        /// Empty in this stub, unlike AutoCAD, where changes are kept only on Commit and disposing
        /// an uncommitted transaction aborts them; here every change takes effect at once and
        /// nothing is ever rolled back.
        /// </summary>
        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }

    public class TransactionManager
    {
        private readonly Database m_db;

        internal TransactionManager(Database db)
        {
            m_db = db;
        }

        public Transaction StartTransaction() { return new Transaction(m_db); }
        public Transaction StartOpenCloseTransaction() { return new Transaction(m_db); }
    }

    public class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> m_objects = new Dictionary<long, DBObject>();
        private long m_nextHandle = 1;

        /// <summary>
        /// Both arguments are ignored in this stub: unlike AutoCAD, which with buildDefaultDrawing
        /// true builds the default symbol tables, only the named objects dictionary is created.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            NamedObjectsDictionaryId = AddObject(new DBDictionary());
        }

        public TransactionManager TransactionManager { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public string FingerprintGuid { get; set; }

        internal ObjectId AddObject(DBObject obj)
        {
            obj.ObjectId = new ObjectId(this, m_nextHandle++);
            m_objects[obj.ObjectId.Handle] = obj;
            return obj.ObjectId;
        }

        /// <summary>The dictionary at the path under the named objects dictionary; null when missing and not created.</summary>
        internal DBDictionary NamedDictionary(bool create, params string[] path)
        {
            DBDictionary dict = (DBDictionary)GetObject(NamedObjectsDictionaryId);
            foreach (string key in path)
            {
                if (!dict.Contains(key))
                {
                    if (!create)
                        return null;
                    dict.SetAt(key, new DBDictionary());
                }
                dict = (DBDictionary)GetObject(dict.GetAt(key));
            }
            return dict;
        }

        internal DBObject GetObject(ObjectId id)
        {
            DBObject obj;
            if (id.Database != this || !m_objects.TryGetValue(id.Handle, out obj))
                throw new Autodesk.AutoCAD.Runtime.Exception("Invalid object id");
            return obj;
        }

        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId ownerId, IdMapping map, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            DBDictionary owner = (DBDictionary)GetObject(ownerId);
            foreach (ObjectId id in ids)
            {
                DBObject source = id.Database.GetObject(id);
                DBObject clone = source.CloneInto(this);
                string key = id.Database.GetObject(source.OwnerId) is DBDictionary
                    ? ((DBDictionary)id.Database.GetObject(source.OwnerId)).KeyOf(id) : "*U";
                string freeKey = key;
                for (int i = 1; owner.Contains(freeKey); i++)
                    freeKey = key + "$" + i;
                if (clone is Style)
                    ((Style)clone).SetName(freeKey);
                owner.SetAt(freeKey, clone);
                map.Add(new IdPair(id, clone.ObjectId, true));
            }
        }

        /// <summary>
        /// Reads the XML written by SaveAs rather than a DWG file, and ignores the share,
        /// conversion and password arguments.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password)
        {
            XElement root = XElement.Load(fileName);
            m_objects.Clear();
            FingerprintGuid = (string)root.Attribute("FingerprintGuid");
            NamedObjectsDictionaryId = AddObject(new DBDictionary());
            ReadDictionary(root, (DBDictionary)GetObject(NamedObjectsDictionaryId));
        }

        public void SaveAs(string fileName, DwgVersion version)
        {
            XElement root = new XElement("Drawing", new XAttribute("FingerprintGuid", FingerprintGuid ?? string.Empty));
            WriteDictionary(root, (DBDictionary)GetObject(NamedObjectsDictionaryId));
            root.Save(fileName);
        }

        private void ReadDictionary(XElement element, DBDictionary dict)
        {
            foreach (XElement child in element.Elements())
            {
                string key = (string)child.Attribute("Key");
                switch (child.Name.LocalName)
                {
                    case "Dictionary":
                        DBDictionary sub = new DBDictionary();
                        dict.SetAt(key, sub);
                        ReadDictionary(child, sub);
                        break;
                    case "Xrecord":
                        dict.SetAt(key, new Xrecord { Data = new ResultBuffer(child.Elements("Value").Select(v =>
                            new TypedValue((int)v.Attribute("Code"), Convert.ChangeType(v.Value, Type.GetType((string)v.Attribute("Type")), CultureInfo.InvariantCulture))).ToArray()) });
                        break;
                    case "AnnotationStyle":
                        AnnotationStyle style = new AnnotationStyle((string)child.Attribute("ClassName"));
                        foreach (XElement setting in child.Elements("Setting"))
                            style.Settings[(string)setting.Attribute("Name")] = setting.Value;
                        dict.SetAt(key, style);
                        break;
                }
            }
        }

        private void WriteDictionary(XElement element, DBDictionary dict)
        {
            foreach (KeyValuePair<string, ObjectId> kvp in dict.Entries)
            {
                DBObject obj = GetObject(kvp.Value);
                XElement child;
                if (obj is DBDictionary)
                {
                    child = new XElement("Dictionary");
                    WriteDictionary(child, (DBDictionary)obj);
                }
                else if (obj is AnnotationStyle)
                {
                    AnnotationStyle style = (AnnotationStyle)obj;
                    child = new XElement("AnnotationStyle", new XAttribute("ClassName", style.ClassName ?? string.Empty),
                        style.Settings.Select(s => new XElement("Setting", new XAttribute("Name", s.Key), s.Value)));
                }
                else
                {
                    TypedValue[] values = ((Xrecord)obj).Data == null ? new TypedValue[0] : ((Xrecord)obj).Data.AsArray();
                    child = new XElement("Xrecord", values.Select(v => new XElement("Value", new XAttribute("Code", v.TypeCode),
                        new XAttribute("Type", v.Value.GetType().FullName), Convert.ToString(v.Value, CultureInfo.InvariantCulture))));
                }
                child.Add(new XAttribute("Key", kvp.Key));
                element.Add(child);
            }
        }

        public void Dispose()
        {
        }
    }
}
