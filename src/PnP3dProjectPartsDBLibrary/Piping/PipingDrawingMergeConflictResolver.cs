/*
 * Resolves conflicts while drawing data is merged, with special handling for nozzle rows added on
 * the client. Such a row is inserted on the server with its Tag blanked, and its original tag is
 * queued under the new row id. End then writes each queued tag back to that row id in the
 * project's PnPDatabase. Start clears the queue, Resolve fills it and End drains it, so they must
 * run in that order. Server-added P3dLineGroup and Port rows are also marked resolved before the
 * base resolver sees them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.P3dProjectParts
{
  class PipingDrawingMergeConflictResolver : DrawingBlobMergeConflictResolver
  {
    private PipingProject m_prj;
    /// <summary>
    /// Each entry pairs the row id returned by the server insert with the tag the client row had,
    /// kept in insertion order.
    /// </summary>
    private List<KeyValuePair<int, string>> m_nozzleTags;

    public PipingDrawingMergeConflictResolver(PipingProject prj)
    {
      m_prj = prj;
      // The list is created here as well as in Start, so End finds an empty list rather than null
      // if Start was never called.
      Initialize();
    }

    private void Initialize()
    {
      m_nozzleTags = new List<KeyValuePair<int, string>>();
    }

    public override void Start()
    {
      base.Start();
      // Runs after base.Start and drops any tags queued by an earlier merge.
      Initialize();
    }

    public override void End()
    {
      // With no project, nothing is written. A missing row is skipped. If a row throws, only its
      // edit is cancelled and the loop moves on to the next entry.
      if (m_prj != null)
      {
        PnPDatabase db = m_prj.DataLinksManager.GetPnPDatabase();

        foreach (KeyValuePair<int, string> entry in m_nozzleTags)
        {
          PnPRow editRow = null;
          try
          {
            editRow = db.GetRow(entry.Key);
            if (editRow != null)
            {
              editRow.BeginEdit();
              editRow["Tag"] = entry.Value;
              editRow.EndEdit();
            }
          }
          catch (Exception)
          {
            if (editRow != null)
              editRow.CancelEdit();
          }
        }
      }
    }

    
    /// <summary>
    /// Takes over only client-added rows in tables of kind "Nozzle" whose Tag is valid. For
    /// example, "N-1" is inserted with an empty Tag and queued, while "N-1?", null or "" goes to
    /// the base resolver untouched. A conflict handled here is marked resolved and given the new
    /// server id.
    /// </summary>
    public override void Resolve(PnPSyncConflict conflict)
    {
      if (conflict.ConflictObjectType == PnPSyncObjectType.TableItem)
      {
        if (conflict.ConflictType == PnPSyncConflictType.AddedOnClient)
        {
          PnPSyncDbId clientId = (PnPSyncDbId)conflict.ClientSyncId;
          PnPDatabase clientDb = m_prj.DataLinksManager.GetPnPDatabase();
          if (clientDb.Tables.Contains(clientId.TableName) &&
            clientDb.Tables[clientId.TableName].IsKindOf("Nozzle"))
          {
            PnPSyncTableItem tableItem = conflict.ClientItemProvider.GetItem(clientId, false) as PnPSyncTableItem;
            
            if (tableItem != null)
            {
              string storedTag = tableItem.Row["Tag"] as string;

              Dictionary<string, object> fieldValues = null;
              if (IsValidTag(storedTag))
              {
                fieldValues = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                // The dictionary ignores case, so this override matches the field however the
                // insert spells "Tag".
                fieldValues["Tag"] = string.Empty;

                PnPSyncDbId serverId = conflict.ServerItemProvider.InsertItem(tableItem, fieldValues, false) 
                  as PnPSyncDbId;
                if (serverId != null && !string.IsNullOrEmpty(storedTag))
                {
                  m_nozzleTags.Add(new KeyValuePair<int, string>(serverId.RowId, storedTag));
                }

                conflict.ServerSyncId = serverId;
                conflict.Resolved = true;
              }
            }
          }
        }

        // This is a separate check from the client-added branch, so each conflict is tested
        // against both.
        if(conflict.ConflictType == PnPSyncConflictType.AddedOnServer)
        {
          PnPSyncDbId serverId = (PnPSyncDbId)conflict.ServerSyncId;
          // CompareIdentifiers returning 0 means the table name matches under the database's
          // identifier comparison.
          if(
            PnPDatabase.CompareIdentifiers(serverId.TableName,"P3dLineGroup")==0 ||
            PnPDatabase.CompareIdentifiers(serverId.TableName,"Port")==0
          )
          {
            conflict.Resolved = true;
          }
        }
      }
      // base.Resolve is called on every path, including conflicts already marked resolved above.
      base.Resolve(conflict);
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
