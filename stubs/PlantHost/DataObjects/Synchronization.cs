// Stand-in for the plant-design CAD host's API: database synchronisation (conflicts between a client and a
// server database, the providers that read and insert their rows, and the base conflict resolvers).
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    public enum PnPSyncObjectType { TableItem }

    public enum PnPSyncConflictType { AddedOnClient, AddedOnServer }

    public enum PnPSyncDirection { DbToDb }

    public enum PnPSyncConflictResolution { DoNothing }

    public class PnPSyncConflicts : List<PnPSyncConflict>
    {
    }

    public class PnPSyncDbId
    {
        public PnPSyncDbId(string tableName, int rowId)
        {
            TableName = tableName;
            RowId = rowId;
        }

        public string TableName { get; private set; }
        public int RowId { get; private set; }
    }

    public class PnPSyncTableItem
    {
        public PnPSyncTableItem(PnPRow row)
        {
            Row = row;
        }

        public PnPRow Row { get; private set; }
    }

    /// <summary>Reads and inserts the rows of one side's database.</summary>
    public class PnPSyncItemProvider
    {
        private readonly PnPDatabase m_db;

        public PnPSyncItemProvider(PnPDatabase db)
        {
            m_db = db;
        }

        public object GetItem(object id, bool lockItem)
        {
            PnPSyncDbId dbId = id as PnPSyncDbId;
            PnPRow row = dbId == null ? null : m_db.GetRow(dbId.RowId);
            return row == null ? null : new PnPSyncTableItem(row);
        }

        /// <summary>Copies the item's row into this database, with the given field values, and answers its new id.</summary>
        public object InsertItem(object item, Dictionary<string, object> fieldValues, bool lockItem)
        {
            PnPRow source = ((PnPSyncTableItem)item).Row;
            PnPTable table = m_db.Tables[source.TableName];
            PnPRow row = table.NewRow();
            foreach (System.Data.DataColumn column in source.Row.Table.Columns)
            {
                string name = column.ColumnName;
                if (name != PnPDatabase.RowIdColumn && name != PnPDatabase.TimestampColumn && table.Columns.Contains(name))
                    row[name] = source[name];
            }
            if (fieldValues != null)
            {
                foreach (KeyValuePair<string, object> kvp in fieldValues)
                    row[kvp.Key] = kvp.Value;
            }
            table.Rows.Add(row);
            return new PnPSyncDbId(table.Name, row.RowId);
        }
    }

    public class PnPSyncConflict
    {
        public PnPSyncConflict(PnPSyncObjectType objectType, PnPSyncConflictType conflictType, object clientSyncId, object serverSyncId,
            PnPSyncItemProvider clientItemProvider, PnPSyncItemProvider serverItemProvider)
        {
            ConflictObjectType = objectType;
            ConflictType = conflictType;
            ClientSyncId = clientSyncId;
            ServerSyncId = serverSyncId;
            ClientItemProvider = clientItemProvider;
            ServerItemProvider = serverItemProvider;
        }

        public PnPSyncObjectType ConflictObjectType { get; private set; }
        public PnPSyncConflictType ConflictType { get; private set; }
        public object ClientSyncId { get; private set; }
        public object ServerSyncId { get; set; }
        public bool Resolved { get; set; }
        public PnPSyncItemProvider ClientItemProvider { get; private set; }
        public PnPSyncItemProvider ServerItemProvider { get; private set; }
    }
}

namespace Autodesk.ProcessPower.SyncExtension
{
    /// <summary>The host's resolver for database-to-database sync; with DoNothing it leaves each conflict as it is.</summary>
    public class PnPSyncDirectFilteredConflictResolver
    {
        public PnPSyncDirectFilteredConflictResolver(PnPSyncDirection dir, PnPSyncConflictResolution res)
        {
        }

        public virtual bool StartResolving(PnPSyncConflicts conflicts)
        {
            return true;
        }

        public virtual void DoneResolving(PnPSyncConflicts conflicts, bool bCanceled)
        {
        }

        public virtual void Cleanup()
        {
        }

        public virtual void Resolve(PnPSyncConflict conflict)
        {
        }

        public virtual string MakeRegistryTag(int rowId, string tableName, string tag)
        {
            return tag;
        }
    }
}

namespace Autodesk.ProcessPower.SyncExtension.EntityCreator
{
    /// <summary>Placeholder: PipingLocalWorkspaceConflictResolver imports this namespace but uses nothing from it.</summary>
    public static class NamespacePlaceholder
    {
    }
}
