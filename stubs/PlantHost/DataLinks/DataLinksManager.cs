// Stand-in for the plant-design CAD host's API: the data links manager (Autodesk.ProcessPower.DataLinks), which
// joins the project database to the open drawings: which drawings are open, which rows are linked to objects
// in them, the project items (rows of PnPDrawings), and the drawing and tag registry events.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.DataLinks
{
    public enum DrawingEventType { eVersionChanged }

    public class DrawingEventArgs : EventArgs
    {
        public DrawingEventArgs(DrawingEventType type, int dwgId)
        {
            Type = type;
            DwgId = dwgId;
        }

        public DrawingEventType Type { get; private set; }
        public int DwgId { get; private set; }
    }

    public delegate void DrawingEventHandler(object sender, DrawingEventArgs e);

    /// <summary>The host's resolver for merging a drawing's data into the project database: a row added in the
    /// drawing and not yet resolved is inserted into the project database as it is.</summary>
    public class DrawingBlobMergeConflictResolver
    {
        public virtual void Start()
        {
        }

        public virtual void End()
        {
        }

        public virtual void Resolve(PnPSyncConflict conflict)
        {
            if (conflict.Resolved || conflict.ConflictObjectType != PnPSyncObjectType.TableItem
                || conflict.ConflictType != PnPSyncConflictType.AddedOnClient)
                return;
            object item = conflict.ClientItemProvider.GetItem(conflict.ClientSyncId, false);
            if (item == null)
                return;
            conflict.ServerSyncId = conflict.ServerItemProvider.InsertItem(item, null, false);
            conflict.Resolved = true;
        }
    }

    public class DataLinksManager
    {
        public const string ProjectItemsTable = "PnPDrawings";

        private readonly PnPDatabase m_db;
        private readonly Dictionary<int, Database> m_drawings = new Dictionary<int, Database>();
        private readonly List<PpObjectId> m_links = new List<PpObjectId>();

        public DataLinksManager(PnPDatabase db)
        {
            m_db = db;
        }

        public PnPDatabase GetPnPDatabase() { return m_db; }

        public DrawingBlobMergeConflictResolver ConflictResolver { get; set; }

        internal object NDUnits { get; set; }

        public event DrawingEventHandler DrawingEventOccurred;

        public event EventHandler<TagRegistryEventArgs> TagRegistryEventOccurred;

        /// <summary>Host side: raises a drawing event.</summary>
        public void RaiseDrawingEvent(DrawingEventType type, int dwgId)
        {
            if (DrawingEventOccurred != null)
                DrawingEventOccurred(this, new DrawingEventArgs(type, dwgId));
        }

        /// <summary>Host side: raises a tag registry event; the handlers may set its candidate tag.</summary>
        public void RaiseTagRegistryEvent(TagRegistryEventArgs e)
        {
            if (TagRegistryEventOccurred != null)
                TagRegistryEventOccurred(this, e);
        }

        /// <summary>Host side: a drawing of the project (its project item's GUID) is open as this database; answers its id.</summary>
        public int RegisterDrawing(string guid, Database db)
        {
            PnPRow row = m_db.Tables[ProjectItemsTable].Select().FirstOrDefault(r => string.Equals(r["PnPDrawingGuid"] as string, guid, StringComparison.OrdinalIgnoreCase));
            if (row == null)
                throw new ArgumentException("No project drawing has this GUID.", "guid");
            m_drawings[row.RowId] = db;
            return row.RowId;
        }

        /// <summary>Host side: links a row to an object drawn in an open drawing.</summary>
        public PpObjectId LinkRow(int rowId, int dwgId)
        {
            PpObjectId id = new PpObjectId(rowId, dwgId);
            m_links.Add(id);
            return id;
        }

        public int GetDrawingId(Database db)
        {
            foreach (KeyValuePair<int, Database> kvp in m_drawings)
            {
                if (kvp.Value == db)
                    return kvp.Key;
            }
            return -1;
        }

        public Database GetDrawing(int dwgId)
        {
            Database db;
            return m_drawings.TryGetValue(dwgId, out db) ? db : null;
        }

        public PnPRowIdArray SelectAcPpRowIds(Database db)
        {
            int dwgId = GetDrawingId(db);
            return new PnPRowIdArray(m_links.Where(l => l.DwgId == dwgId).Select(l => l.RowId).Distinct());
        }

        public bool HasLinks(int rowId, bool includeErased)
        {
            return m_links.Any(l => l.RowId == rowId);
        }

        public IEnumerable<PpObjectId> FindAcPpObjectIds(int rowId, bool includeErased)
        {
            return m_links.Where(l => l.RowId == rowId).ToList();
        }

        public PnPRowIdArray GetRelatedRowIds(string relationshipName, string role, int rowId, string otherRole)
        {
            PnPRelationshipType rel = m_db.RelationshipTypes[relationshipName];
            return rel == null ? new PnPRowIdArray() : new PnPRowIdArray(rel.FindRelatedRows(new KeyValuePair<string, int>(role, rowId), otherRole));
        }

        public int CreateItem(string type, string name)
        {
            PnPTable table = m_db.Tables[ProjectItemsTable];
            PnPRow row = table.NewRow();
            row["Type"] = type;
            row["Name"] = name;
            row["PnPDrawingGuid"] = Guid.NewGuid().ToString();
            table.Rows.Add(row);
            return row.RowId;
        }

        public void RemoveItem(int rowId)
        {
            PnPRow row = m_db.GetRow(rowId);
            if (row == null || row.TableName != ProjectItemsTable)
                throw new ArgumentException("No project item has this row id.", "rowId");
            row.Delete();
            m_db.AcceptChanges(new PnPRowIdArray(new[] { rowId }));
        }
    }
}

namespace Autodesk.ProcessPower.PnP3dObjects
{
    /// <summary>An object drawn in an open drawing, linked to a row.</summary>
    public class PpObjectId
    {
        public PpObjectId(int rowId, int dwgId)
        {
            RowId = rowId;
            DwgId = dwgId;
        }

        public int RowId { get; private set; }
        public int DwgId { get; private set; }
    }
}

namespace Autodesk.ProcessPower.PnP3dDataLinks
{
    /// <summary>The 3D view of a data links manager: its nominal diameter units and the line groups.</summary>
    public class DataLinksManager3d : IDisposable
    {
        private readonly DataLinksManager m_dlm;

        private DataLinksManager3d(DataLinksManager dlm)
        {
            m_dlm = dlm;
        }

        public static DataLinksManager3d Get3dManager(DataLinksManager dlm)
        {
            return dlm == null ? null : new DataLinksManager3d(dlm);
        }

        public Autodesk.ProcessPower.PartsRepository.Units NDUnits
        {
            get { return m_dlm.NDUnits == null ? Autodesk.ProcessPower.PartsRepository.Units.Inch : (Autodesk.ProcessPower.PartsRepository.Units)m_dlm.NDUnits; }
            set { m_dlm.NDUnits = value; }
        }

        /// <summary>Removes the line groups that no part belongs to, with their links to drawings; answers their row ids.</summary>
        public System.Collections.Specialized.StringCollection RemoveUnusedLineGroups()
        {
            System.Collections.Specialized.StringCollection removed = new System.Collections.Specialized.StringCollection();
            PnPDatabase db = m_dlm.GetPnPDatabase();
            if (!db.Tables.Contains("P3dLineGroup"))
                return removed;
            foreach (PnPRow row in db.Tables["P3dLineGroup"].Select())
            {
                if (m_dlm.GetRelatedRowIds("P3dLineGroupPartRelationship", "LineGroup", row.RowId, "Part").Count == 0)
                {
                    removed.Add(row.RowId.ToString());
                    foreach (PnPRow link in db.Tables["P3dDrawingLineGroupRelationship"].Select("LineGroup = " + row.RowId))
                        link.Delete();
                    row.Delete();
                }
            }
            return removed;
        }

        public void Dispose()
        {
        }
    }
}
