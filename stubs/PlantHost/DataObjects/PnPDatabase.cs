// Stand-in for the plant-design CAD host's API: the project database (Autodesk.ProcessPower.DataObjects).
// An in-memory database over a System.Data DataSet, read from and written to the project's data cache file
// (DataSet XML with its schema). Every row has a row id (PnPID) unique in the database and a timestamp
// (PnPTimestamp) that grows whenever the row changes. A table names the table it derives from in its
// "BaseTable" property; a relationship table is marked by its "Relationship" property.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using Autodesk.ProcessPower.DataObjects.DbEngine;

namespace Autodesk.ProcessPower.DataObjects
{
    public class PnPDatabaseLink
    {
    }

    public class PnPRowIdArray : LinkedList<int>
    {
        public PnPRowIdArray()
        {
        }

        public PnPRowIdArray(IEnumerable<int> ids) : base(ids)
        {
        }
    }

    public class PnPDatabase
    {
        public const string PnPBase = "PnPBase";
        public const string RowIdColumn = "PnPID";
        public const string TimestampColumn = "PnPTimestamp";

        private readonly DataSet m_data;
        private readonly Dictionary<DataTable, PnPTable> m_tables = new Dictionary<DataTable, PnPTable>();
        private int m_nextRowId;
        private long m_nextTimestamp;

        private PnPDatabase(DataSet data)
        {
            m_data = data;
            m_data.EnforceConstraints = false;
            m_nextRowId = 1 + AllRows().Select(r => (int)r[RowIdColumn]).DefaultIfEmpty(0).Max();
            m_nextTimestamp = 1 + AllRows().Select(r => (long)r[TimestampColumn]).DefaultIfEmpty(0).Max();
            Tables = new PnPTableCollection(this);
            RelationshipTypes = new PnPRelationshipTypeCollection(this);
            DBEngine = new PnPDbEngine(this);
        }

        /// <summary>Host side: reads a database from a data cache file.</summary>
        public static PnPDatabase Load(string fileName)
        {
            DataSet data = new DataSet();
            data.ReadXml(fileName, XmlReadMode.ReadSchema);
            data.AcceptChanges();
            return new PnPDatabase(data);
        }

        /// <summary>Host side: a new database with the schema and, but for the excluded tables, the rows of another.</summary>
        public static PnPDatabase CopyOf(PnPDatabase source, IEnumerable<string> tablesWithoutRows)
        {
            DataSet data = source.m_data.Copy();
            foreach (string name in tablesWithoutRows ?? new string[0])
            {
                if (data.Tables.Contains(name))
                    data.Tables[name].Clear();
            }
            data.AcceptChanges();
            return new PnPDatabase(data);
        }

        /// <summary>Host side: writes the database to a data cache file.</summary>
        public void Save(string fileName)
        {
            m_data.WriteXml(fileName, XmlWriteMode.WriteSchema);
        }

        public PnPTableCollection Tables { get; private set; }
        public PnPRelationshipTypeCollection RelationshipTypes { get; private set; }
        public PnPDbEngine DBEngine { get; private set; }

        internal DataSet Data { get { return m_data; } }

        public static int CompareIdentifiers(string a, string b)
        {
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string ToSQLIdentifier(string name)
        {
            return "[" + name.Replace("]", "\\]") + "]";
        }

        public static string ToSQLLiteral(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        public PnPRow GetRow(int rowId)
        {
            DataRow row = AllRows().FirstOrDefault(r => (int)r[RowIdColumn] == rowId);
            return row == null ? null : Wrap(row);
        }

        public void AcceptChanges(PnPRowIdArray rowIds)
        {
            foreach (DataRow row in RowsWithIds(rowIds))
                row.AcceptChanges();
        }

        public void RejectChanges(PnPRowIdArray rowIds)
        {
            foreach (DataRow row in RowsWithIds(rowIds))
                row.RejectChanges();
        }

        private List<DataRow> RowsWithIds(PnPRowIdArray rowIds)
        {
            HashSet<int> ids = new HashSet<int>(rowIds);
            return m_data.Tables.Cast<DataTable>().SelectMany(t => t.Rows.Cast<DataRow>())
                .Where(r => ids.Contains((int)r[RowIdColumn, r.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current]))
                .ToList();
        }

        internal IEnumerable<DataRow> AllRows()
        {
            return m_data.Tables.Cast<DataTable>().SelectMany(t => t.Rows.Cast<DataRow>()).Where(r => r.RowState != DataRowState.Deleted);
        }

        internal PnPTable Wrap(DataTable table)
        {
            PnPTable wrapper;
            if (!m_tables.TryGetValue(table, out wrapper))
                m_tables[table] = wrapper = new PnPTable(this, table);
            return wrapper;
        }

        internal PnPRow Wrap(DataRow row)
        {
            return new PnPRow(this, row);
        }

        internal int NewRowId() { return m_nextRowId++; }
        internal long NewTimestamp() { return m_nextTimestamp++; }

        internal static string BaseOf(DataTable table)
        {
            return table.ExtendedProperties["BaseTable"] as string;
        }

        internal bool IsKindOf(DataTable table, string tableName)
        {
            for (DataTable t = table; t != null; t = BaseOf(t) == null ? null : m_data.Tables[BaseOf(t)])
            {
                if (CompareIdentifiers(t.TableName, tableName) == 0)
                    return true;
            }
            return false;
        }
    }

    public class PnPTableCollection
    {
        private readonly PnPDatabase m_db;

        internal PnPTableCollection(PnPDatabase db)
        {
            m_db = db;
        }

        public bool Contains(string name) { return m_db.Data.Tables.Contains(name); }

        public PnPTable this[string name]
        {
            get { return Contains(name) ? m_db.Wrap(m_db.Data.Tables[name]) : null; }
        }
    }

    public class PnPTable
    {
        private readonly PnPDatabase m_db;
        private readonly DataTable m_table;

        internal PnPTable(PnPDatabase db, DataTable table)
        {
            m_db = db;
            m_table = table;
            Columns = new PnPColumnCollection(table);
            Rows = new PnPRowCollection(db, table);
        }

        public string Name { get { return m_table.TableName; } }
        public PnPColumnCollection Columns { get; private set; }
        public PnPRowCollection Rows { get; private set; }

        public bool IsKindOf(string tableName) { return m_db.IsKindOf(m_table, tableName); }

        public PnPRow NewRow() { return m_db.Wrap(m_table.NewRow()); }

        public string GetColumnAttribute(string column, string attribute)
        {
            DataColumn col = m_table.Columns[column];
            return col == null ? null : col.ExtendedProperties[attribute] as string;
        }

        // rows of this table and of the tables derived from it
        private IEnumerable<DataRow> KindRows(string filter)
        {
            return m_db.Data.Tables.Cast<DataTable>().Where(t => m_db.IsKindOf(t, Name)).SelectMany(t => t.Select(filter));
        }

        private IEnumerable<DataRow> KindRows(string filter, PnPRowIdArray ids)
        {
            IEnumerable<DataRow> rows = KindRows(filter);
            if (ids == null)
                return rows;
            HashSet<int> set = new HashSet<int>(ids);
            return rows.Where(r => set.Contains((int)r[PnPDatabase.RowIdColumn]));
        }

        public PnPRow[] Select() { return Select(null); }

        public PnPRow[] Select(string filter)
        {
            return KindRows(filter).Select(r => m_db.Wrap(r)).ToArray();
        }

        public PnPRow[] Select(string filter, PnPRowIdArray ids)
        {
            return KindRows(filter, ids).Select(r => m_db.Wrap(r)).ToArray();
        }

        public PnPRow[] Select(string filter, PnPRowIdArray ids, bool includeDeleted, bool lockRows, bool refresh)
        {
            return Select(filter, ids);
        }

        public PnPRowIdArray SelectIds(string filter, PnPRowIdArray ids)
        {
            return new PnPRowIdArray(KindRows(filter, ids).Select(r => (int)r[PnPDatabase.RowIdColumn]));
        }

        public DataTable SelectDistinct(StringCollection columns, string filter, PnPRowIdArray ids)
        {
            DataTable result = new DataTable(Name);
            foreach (string column in columns)
                result.Columns.Add(column, m_table.Columns[column].DataType);
            HashSet<string> seen = new HashSet<string>();
            foreach (DataRow row in KindRows(filter, ids))
            {
                object[] values = columns.Cast<string>().Select(c => row[c]).ToArray();
                if (seen.Add(string.Join("\u0001", values)))
                    result.Rows.Add(values);
            }
            return result;
        }
    }

    public class PnPColumn
    {
        internal PnPColumn(DataColumn column)
        {
            Column = column;
        }

        internal DataColumn Column { get; private set; }
        public string Name { get { return Column.ColumnName; } }
    }

    public class PnPColumnCollection
    {
        private readonly DataTable m_table;

        internal PnPColumnCollection(DataTable table)
        {
            m_table = table;
        }

        public bool Contains(string name) { return m_table.Columns.Contains(name); }

        public PnPColumn this[string name]
        {
            get { return Contains(name) ? new PnPColumn(m_table.Columns[name]) : null; }
        }
    }

    public class PnPRowCollection
    {
        private readonly PnPDatabase m_db;
        private readonly DataTable m_table;

        internal PnPRowCollection(PnPDatabase db, DataTable table)
        {
            m_db = db;
            m_table = table;
        }

        public int Count
        {
            get { return m_table.Rows.Cast<DataRow>().Count(r => r.RowState != DataRowState.Deleted); }
        }

        public void Add(PnPRow row)
        {
            row.Row[PnPDatabase.RowIdColumn] = m_db.NewRowId();
            row.Row[PnPDatabase.TimestampColumn] = m_db.NewTimestamp();
            m_table.Rows.Add(row.Row);
        }
    }

    public class PnPRow
    {
        private readonly PnPDatabase m_db;

        internal PnPRow(PnPDatabase db, DataRow row)
        {
            m_db = db;
            Row = row;
        }

        internal DataRow Row { get; private set; }

        public string TableName { get { return Row.Table.TableName; } }
        public int RowId { get { return (int)Row[PnPDatabase.RowIdColumn]; } }
        public long Timestamp { get { return (long)Row[PnPDatabase.TimestampColumn]; } }

        public object this[string column]
        {
            get { return Get(Row[column]); }
            set { Set(column, value); }
        }

        public object this[PnPColumn column]
        {
            get { return Get(Row[column.Name]); }
            set { Set(column.Name, value); }
        }

        private static object Get(object value)
        {
            return value == DBNull.Value ? null : value;
        }

        private void Set(string column, object value)
        {
            Row[column] = value ?? DBNull.Value;
            SetModified();
        }

        public void BeginEdit() { Row.BeginEdit(); }
        public void EndEdit() { Row.EndEdit(); }
        public void CancelEdit() { Row.CancelEdit(); }
        public void Delete() { Row.Delete(); }

        public void SetModified()
        {
            Row[PnPDatabase.TimestampColumn] = m_db.NewTimestamp();
        }
    }

    public class PnPRelationshipType
    {
        private readonly PnPTable m_table;

        internal PnPRelationshipType(PnPTable table)
        {
            m_table = table;
        }

        public int[] FindRelatedRows(KeyValuePair<string, int> role, string otherRole)
        {
            return m_table.Select().Where(r => r[role.Key] != null && (int)r[role.Key] == role.Value && r[otherRole] != null)
                .Select(r => (int)r[otherRole]).ToArray();
        }
    }

    public class PnPRelationshipTypeCollection
    {
        private readonly PnPDatabase m_db;

        internal PnPRelationshipTypeCollection(PnPDatabase db)
        {
            m_db = db;
        }

        public bool Contains(string name)
        {
            return m_db.Data.Tables.Contains(name) && "true".Equals(m_db.Data.Tables[name].ExtendedProperties["Relationship"] as string, StringComparison.OrdinalIgnoreCase);
        }

        public PnPRelationshipType this[string name]
        {
            get { return Contains(name) ? new PnPRelationshipType(m_db.Tables[name]) : null; }
        }
    }
}

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public class PnPDbEngine
    {
        private readonly PnPDatabase m_db;
        private readonly Dictionary<string, DataTable> m_readerCache = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);

        internal PnPDbEngine(PnPDatabase db)
        {
            m_db = db;
        }

        /// <summary>Drops the cached copy of a relationship's rows that the row readers read from.</summary>
        public void InvalidateRowReader(string relationshipName)
        {
            m_readerCache.Remove(relationshipName);
        }

        /// <summary>Reads the given columns of the relationship's rows whose role column holds the row id.</summary>
        public IDataReader GetRowReader(string relationshipName, string role, int rowId, StringCollection columns)
        {
            DataTable cached;
            if (!m_readerCache.TryGetValue(relationshipName, out cached))
            {
                if (!m_db.RelationshipTypes.Contains(relationshipName))
                    return null;
                m_readerCache[relationshipName] = cached = m_db.Data.Tables[relationshipName].Copy();
            }
            DataTable result = new DataTable(relationshipName);
            foreach (string column in columns)
                result.Columns.Add(column, cached.Columns[column].DataType);
            foreach (DataRow row in cached.Select(PnPDatabase.ToSQLIdentifier(role) + " = " + rowId.ToString(CultureInfo.InvariantCulture)))
                result.Rows.Add(columns.Cast<string>().Select(c => row[c]).ToArray());
            return result.CreateDataReader();
        }
    }
}
