/*
 * Resolves conflicts between a local workspace and the project database through a filtered,
 * direction-based resolver. It marks server-added P3dLineGroup and Port rows resolved before
 * calling the base resolver. It also makes registry tags for nozzle rows differ by owner. Owners
 * are read from the AssetOwnership table through the engine's row reader. That reader is
 * invalidated when resolving starts (before the base call) and again in Cleanup.
 */
using Autodesk.ProcessPower.SyncExtension;
using Autodesk.ProcessPower.SyncExtension.EntityCreator;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using System.Data;
using System.Collections.Specialized;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.P3dProjectParts
{
  public class PipingLocalWorkspaceConflictResolver : PnPSyncDirectFilteredConflictResolver
  {
    private PnPDatabase m_db;

    public PipingLocalWorkspaceConflictResolver(PnPDatabase db,PnPSyncDirection dir,PnPSyncConflictResolution res)
      : base(dir,res)
    {
      m_db = db;
      Initialize();
    }

    private void Initialize()
    {
    }

    /// <summary>
    /// Reports true whatever the base call did.
    /// </summary>
    public override bool StartResolving(Autodesk.ProcessPower.DataObjects.Synchronization.PnPSyncConflicts conflicts)
    {
      m_db.DBEngine.InvalidateRowReader("AssetOwnership");
      base.StartResolving(conflicts);

      Initialize(); //after base call.
      return true;
    }

    public override void DoneResolving(Autodesk.ProcessPower.DataObjects.Synchronization.PnPSyncConflicts conflicts,
    bool bCanceled)
    {
      base.DoneResolving(conflicts, bCanceled);

    }

    public override void Cleanup()
    {
      m_db.DBEngine.InvalidateRowReader("AssetOwnership");
    }


    public override void Resolve(PnPSyncConflict conflict)
    {
      if (conflict.ConflictObjectType == PnPSyncObjectType.TableItem)
      {
        // Client-added conflicts get no special handling here and go straight to base.Resolve.
        if(conflict.ConflictType == PnPSyncConflictType.AddedOnClient)
        {
        }
        else if (conflict.ConflictType == PnPSyncConflictType.AddedOnServer)
        {
          PnPSyncDbId serverId = (PnPSyncDbId)conflict.ServerSyncId;
          if (
            PnPDatabase.CompareIdentifiers(serverId.TableName, "P3dLineGroup") == 0 ||
            PnPDatabase.CompareIdentifiers(serverId.TableName, "Port") == 0
          )
          {
            conflict.Resolved = true;
          }
        }
      }
      base.Resolve(conflict);
    }

    /// <summary>
    /// Only tables of kind "Nozzle" are transformed. Any other table, including a name the database
    /// does not contain, keeps the tag unchanged.
    /// </summary>
    public override string MakeRegistryTag(int rowId, string tableName, string tag)
    {
      //Make tag unique by transforming it.
      if (m_db.Tables.Contains(tableName) && m_db.Tables[tableName].IsKindOf("Nozzle"))
      {
        return (MakeNozzleTag(rowId, tag));
      }
      return (tag);

    }

    private string MakeNozzleTag(int rowid, string tag)
    {

      PnPDbEngine dbEngine = m_db.DBEngine;
      int ownerId = -1;

      // Reads the Owner column from the first AssetOwnership row whose Owned value is rowid. A
      // null reader or no row leaves ownerId at -1.
      using (IDataReader reader = dbEngine.GetRowReader("AssetOwnership",
                                                      "Owned",
                                                      rowid,
                                                      new StringCollection { "Owner" }))
      {
        if ((reader != null) && reader.Read())
          ownerId = reader.GetInt32(0);
      }

      // Only positive owner ids count. Tag "N1" owned by row 42 becomes "N1_42". With no owner it
      // becomes "N1?", and both resolvers' IsValidTag reject any tag containing '?'.
      if (ownerId > 0)
        return string.Format("{0}_{1}", tag, ownerId);

      // nozzle with invalid connection 
      return string.Format("{0}?", tag);
    
    }

    private static bool IsValidTag(string tag)
    {
      if (string.IsNullOrEmpty(tag))
        return (false);

      if (tag.Contains("?"))
        return (false);

      return (true);
    }

  }

}
