/*
 * Extends the base project with piping behaviour: creating a project from a template, storing
 * line-group and spec timestamps in each drawing's named-object dictionary, keeping weld and
 * reference-dimension settings as project variables, and keeping layer-and-color automation
 * schemes in three metadata tables. It also registers and renames spec sheets, moves support files
 * to and from a document server, and compares and merges piping settings between projects. Cached
 * config paths, the connection manager and the scheme-change event are shared by many members.
 * Create runs InitializeNewContent, then CreateCommonProject, then Save, and only then the 3d data
 * link and connection managers; Compare fills a ProjectDiffs that Merge later applies.
 */
#pragma warning disable CA1416
using System;
using System.Data;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.ComponentModel;
using System.Collections.Specialized;

using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PartsRepository.Specification;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.SyncExtension;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;

using Autodesk.ProcessPower.DataLinks;

using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.PnP3dDataLinks;
using Autodesk.ProcessPower.P3dConnectionManager;

using Autodesk.ProcessPower.PnPCommonDbx;
using Autodesk.ProcessPower.Styles;

namespace Autodesk.ProcessPower.P3dProjectParts
{
#pragma warning disable CA1416
	#region PipingProject
	/// <summary>
	/// Almost every member reads or writes through the inherited DataLinksManager and its
	/// PnPDatabase, so members other than the static helpers expect a loaded project with a data
	/// links manager attached.
	/// </summary>
	public class PipingProject : Project
	{
		#region Constructor
		public PipingProject ()
		{
			// Runs on every construction, including the throwaway instances that CreateInstance
			// returns. Each one registers a spec picklist provider bound to itself under the
			// single static key PicklistSpec.
			PicklistProvidersManager.Register(PipingProject.PicklistSpec, new SpecPicklistProvider(this));
		}
		#endregion
		#region Members
		/// <summary>
		/// Table and relationship names used to find the line groups related to a drawing and the
		/// parts related to a line group. The role constants that follow name the two ends of each
		/// relationship in FindRelatedRows and GetRelatedRowIds.
		/// </summary>
		public const string P3dLineGroup = "P3dLineGroup";
		public const string P3dDrawingLineGroupRelationship = "P3dDrawingLineGroupRelationship";
		public const string P3dLineGroupPartRelationship = "P3dLineGroupPartRelationship";
		public const string LineGroupRole = "LineGroup";
		public const string DrawingRole = "Drawing";
		public const string PartRole = "Part";
		/// <summary>
		/// Names of the layer-and-color metadata tables and their columns. The global settings
		/// table holds one row (current scheme, automation flag, NeedUpdateAll). The assignment
		/// table holds one row per scheme. The color settings table holds one row per scheme and
		/// property value.
		/// </summary>
		private const string TB_LAYERANDCOLOR_GLOBAL_SETTINGS = "LayerColorGlobalSettings";
		private const string CL_AUTOMATE_LAYERANDCOLOR = "AutomateLayerColor";
		private const string CL_CURRENT_SCHEME = "CurrentScheme";
		private const string TB_LAYERANDCOLOR_ASSIGNMENT = "LayerColorSchemeAssignment";
		public const string CL_SCHEMENAME = "SchemeName";
		public const string CL_COLORBY = "ColorBy";
		public const string CL_LAYERBY = "LayerBy";
		public const string CL_PSLAYER = "PipeSupportsLayerTemplate";
		public const string TB_COLOR_SETTINGS = "ColorSettings";
		private const string CL_PROPERTYVALUE = "PropVal";
		private const string CL_COLORVALUE = "AcCmColVal";
		/// <summary>
		/// Key of the named-object-dictionary entry that holds one Xrecord per spec, carrying a
		/// tick timestamp and, when written by UpdateDwgSpecSyncTimes, a skip flag.
		/// </summary>
		private const string SPEC_SINQ_DICT_NOD = "P3dSpecSynqDict";
		/// <summary>
		/// Multicast delegate behind LayerAndColorSettingsHandler. It stays null until someone
		/// subscribes, so every raise in this class first checks it for null.
		/// </summary>
		private LayerAndColorSettingsEvent m_event;
		private bool m_hasNewlyAddedProperty;
		public const string DrawingMode3d = "3d Drawing Node";
		public const string ProjectMode3d = "3d Project Node";
		public const string DICTIONARY_ANNOTATIONSTYLES = "PNP_3DANNOTATIONSTYLES";
		public const string sCompareConnectPipeToBendWithWeld = "ConnectPipeToBendWithWeld";
		/// <summary>
		/// Name of the scheme that CreateDefaultScheme creates and makes current when no scheme
		/// with this name exists yet.
		/// </summary>
		private readonly string DEFAULTSCHEMENAME = "Default";

		private static string PIPETABLENAME = "Pipe";
		public static string PicklistSpec = "P3dSpecPicklist";
		private static string CL_NEEDUPDATEALL = "NeedUpdateAll";
		/// <summary>
		/// Key of the named-object-dictionary entry that maps each line group row id, as a string,
		/// to an Xrecord holding the row timestamp that was last acquired into the drawing.
		/// </summary>
		private static string LINEGROUPACQUISITIONDICT = "P3dLineGroupAcquire";
		//just refer to it
		private static string TAGREGISTRYNAME = "PnPTagRegistry";
		/// <summary>
		/// Names used by TagRegistryEventHandler to recognise nozzle tag edits and to find the
		/// owning asset through the AssetOwnership relationship.
		/// </summary>
		private static string NOZZLESTABLE = "Nozzle";
		private static string NOZZLESTAGCOLUMN = "Tag";
		private static string ASSETOWNERSHIPRELNAME = "AssetOwnership";
		private static string ASSETOWNERSHIPOWNEDROLE = "Owned";
		private static string  ASSETOWNERSHIPOWNERROLE = "Owner";

		//project metadata
		internal static string[] s_PipingMetadata = {"ColorSettings", "LayerColorSchemeAssignment", "LayerColorGlobalSettings"};

		//project files
		internal static string[] s_SupportFiles = {"PIDTo3dClassMapping.xml", "ProjectSetupSpecUpdateSettings.xml"};

		#endregion

		#region Project overloaded functions

		public event LayerAndColorSettingsEvent LayerAndColorSettingsHandler
		{
			add { m_event += value; }
			remove { m_event -= value; }
		}

		public bool HasNewlyAddedProperty
		{
			get {return m_hasNewlyAddedProperty;}
			set {m_hasNewlyAddedProperty = value;}
		}
		/// <summary>
		/// Builds a new piping project on disk. It clears a stale data cache, copies the template's
		/// project XML, connectors config and pipe bend config into the project folder, and loads
		/// the copied XML. It then sets paths, creates the common project data, copies the
		/// template's color schemes and saves. It returns null if loading the XML fails or throws,
		/// or if Save returns false. Other exceptions propagate to the caller, and files already
		/// copied stay in place.
		/// </summary>
		public static PipingProject CreateProject(CreateProjectSettings settings)
		{
			string projectName = settings.Name;
			string projectDescription = settings.Description;
			string projectFolder = settings.ProjectFolder;
			string projectDwgFolder = settings.DrawingFolder;
			PnPDatabaseLink dbLink = settings.DatabaseLink;

			// The template must be a PipingProject; any other Project type fails this cast with an
			// InvalidCastException, which is rethrown.
			PipingProject prjTemplate = (PipingProject)settings.Template;
			string projectTemplatePath = prjTemplate.ProjectXmlFile;
			string projectCachePath =Path.Combine(projectFolder, "Piping.dcf");
			string projectSCPTemplateFile = prjTemplate.DefaultConnectorsConfigFile;
			string projectPipeBendTemplateFile = prjTemplate.PipeBendConfigFile;

			try
			{
				// An existing Piping.dcf is deleted only when no owner exists, or when the owner's
				// data links managers do not list that path. A cache still in use by the owner is
				// left untouched.
				if(File.Exists(projectCachePath)) 
				{
					if(settings.Owner == null)
						File.Delete(projectCachePath);
					else if(! settings.Owner.DataLinksManagers.Contains(projectCachePath))
						File.Delete(projectCachePath);
				}

				string strFile = Path.GetFileName (projectTemplatePath);
				string projectFileDest = Path.Combine(projectFolder, strFile);
				// Copies overwrite files of the same name. The local path variables are then
				// repointed at the copies, so the new project refers to its own files rather than
				// the template's.
				File.Copy(projectTemplatePath, projectFileDest, true);

				projectTemplatePath = projectFileDest;

				// The connectors config is always copied under this fixed name, whatever the
				// template calls it. MergeConnectionConfig later writes back to the same name in
				// ProjectDirectory.
				strFile = "DefaultConnectorsConfig.xml";
				projectFileDest = Path.Combine(projectFolder, strFile);
				File.Copy(projectSCPTemplateFile, projectFileDest, true);
				projectSCPTemplateFile = projectFileDest;

				strFile = Path.GetFileName (projectPipeBendTemplateFile);
				projectFileDest = Path.Combine(projectFolder, strFile);
				File.Copy(projectPipeBendTemplateFile, projectFileDest, true);
				projectPipeBendTemplateFile = projectFileDest;

				PipingProject project = new PipingProject ();
				project.OwnerPlantProject = settings.Owner;
				
				// Loading the copied project XML happens before any property is set, because the
				// property setters below write into that loaded XML document.
				try
				{
					if(! project.InitializeNewContent(projectTemplatePath))
					{
						return null;
					}
				}
				catch(Exception)
				{
					return null;
				}

			
				// Directories and file paths must be set before CreateCommonProject, which
				// receives this project and builds the shared data from it.
				project.ProjectDirectory = projectFolder;
				project.SymbolAndStyleCacheFile =Path.Combine(projectFolder, "projSymbolStyle.dwg");
				project.ProjectDwgDirectory = projectDwgFolder;
				project.ToolPaletteDirectory = prjTemplate.ToolPaletteDirectory;
				project.DataCacheFile = projectCachePath;
				project.DefaultConnectorsConfigFile = projectSCPTemplateFile;
				project.PipeBendConfigFile = projectPipeBendTemplateFile;

				Project.CreateCommonProject(projectFolder, project, dbLink, prjTemplate);

				project.ProjectName = projectName;
				project.ProjectDescription = projectDescription;

				// Copies the template database's global, assignment and color rows into the new
				// database. It does nothing when any of the three tables is missing on either
				// side.
				project.LoadDefaultColumnOrder();
				project.CopyLayerAndColorAutomationSchemes(prjTemplate);
				// The 3d data link manager and the connection manager start only after a
				// successful save. A false Save falls through to return null.
				if(project.Save())
				{
					project.Initialize3dDataLinkManager();
					project.InitializeConnectionManager();
					return project;
				}
			}
			catch(Exception)
			{
				// Rethrows with the original stack trace, so callers see the exception raised by
				// the copy, load or save step.
				throw;
			}
			return null;
		}

		/// <summary>
		/// create instance of project
		/// </summary>
		private PipingProject CreateInstance()
		{
			return new PipingProject();
		}
		/// <summary>
		/// Attaches an existing data links manager. The cached config paths are cleared so they are
		/// read again from the current XML, and the 3d manager is told the project units. The
		/// piping merge conflict resolver is installed and the drawing-event handler is subscribed.
		/// </summary>
		public override void InitializeWithDataLinksManager(DataLinksManager dlm)
		{
			base.InitializeWithDataLinksManager (dlm);

			// Drops the cached equipment snapshot directory and config file paths, so the lazy
			// getters below resolve them again.
			ClearProjectSupportFilesCache();

			Initialize3dDataLinkManager();
			DataLinksManager.ConflictResolver = new PipingDrawingMergeConflictResolver(this);
			DataLinksManager.DrawingEventOccurred += 
				new DrawingEventHandler(DataLinksManager_DrawingEventOccurred);
		}

		/// <summary>
		/// Loads project content through the base class. On a full load it also sets up the 3d data
		/// links, the connection manager, the conflict resolver and the drawing-event subscription,
		/// all inside a ProjectTimestampScope. A partial load only clears caches and runs the base
		/// load.
		/// </summary>
		protected override bool LoadContent(bool bFullload)
		{
			ClearProjectSupportFilesCache();

			if (base.LoadContent(bFullload)) 
			{
				using(new ProjectTimestampScope(this))
				{
					if(bFullload)
					{
						Initialize3dDataLinkManager();
						InitializeConnectionManager();
				
						DataLinksManager.ConflictResolver = new PipingDrawingMergeConflictResolver(this);
						DataLinksManager.DrawingEventOccurred += 
							new DrawingEventHandler(DataLinksManager_DrawingEventOccurred);
					}
				}
				return true;
			}
			return false;
		}

		public override void Close()
		{
			// Unsubscribing with a new delegate instance still removes the earlier subscription,
			// because delegates compare equal when target and method match.
			if (m_dataLinkManager != null)
			{
				DataLinksManager.DrawingEventOccurred -= 
					new DrawingEventHandler(DataLinksManager_DrawingEventOccurred);
			}

			base.Close ();
		}

		public override string GetFingerprintGuid(string sFile, string sTitle, ref bool bSameFileAlreadyExists, 
			ref PnPSyncConflicts conflicts)
		{
			// Passes the fixed part type "Piping" to the base fingerprint lookup; the out-style
			// parameters are filled by the base overload.
			return base.GetFingerprintGuid(sFile, sTitle, "Piping", ref bSameFileAlreadyExists, ref conflicts);
		}

		#region Project Audit and Acquisition
		/// <summary>
		/// Runs the base audit and, only if it succeeds, removes line groups that the 3d data links
		/// manager reports as unused. One audit Delete event is fired per removed line group id.
		/// Errors while removing are swallowed and the base result is returned.
		/// </summary>
		public override CompressAuditError Audit()
		{
			CompressAuditError err = base.Audit ();
			if(err != CompressAuditError.eAuditSuccessful)
				return err;

			DataLinksManager3d dlm3d = DataLinksManager3d;
			if (dlm3d != null) 
			{
				try 
				{
					StringCollection unusedLGs = dlm3d.RemoveUnusedLineGroups();
					int count = unusedLGs.Count;
					foreach (string lgId in unusedLGs) 
					{
						PnPProjectAuditionEventArgs auditioneventargs = new PnPProjectAuditionEventArgs ();
						auditioneventargs.ObjectType = PnPAuditObjectType.Table;
						auditioneventargs.Name = "P3dLineGroups";
						// Every event carries the same RowsCount, the total number of removed line
						// groups, rather than a running index.
						auditioneventargs.RowsCount = count;
						auditioneventargs.CustomObjectValue = lgId;
						auditioneventargs.State = PnPAuditState.Delete;
						FireAuditEvent (auditioneventargs);
					}
				} 
				catch(Exception) 
				{
				}
				finally 
				{
					// The 3d manager obtained from the property is disposed after each use, the
					// same pattern Initialize3dDataLinkManager follows.
					dlm3d.Dispose ();
				}
			}

			return err;
		}

		protected override CompressAuditError AuditAcquisition()
		{
			// Line groups join engineering items and connectors in the acquisition-mode column
			// audit, which runs only after the base acquisition audit succeeds.
			string[] types = {"EngineeringItems", "P3dConnector", P3dLineGroup} ;
			CompressAuditError err = base.AuditAcquisition();
			if(err != CompressAuditError.eAuditSuccessful)
				return err;

			return base.AuditAcquisitionModeColumn(types);
		}

		//Add 3d Part Acquisition Update
		public override bool UpdateExternalAcquisitionValues(Database dwg, System.Collections.Specialized.StringCollection tblNames)
		{
			// Updates acquisition values for the given tables, then for line groups whose project
			// timestamp is newer than the one recorded in the drawing. After a successful
			// line-group update it records their timestamps, so the next call skips them. A
			// drawing without a positive id returns false, and any exception also returns false.
			base.UpdateExternalAcquisitionValues (dwg, tblNames);

			bool res = true;
			try 
			{
				int dwgId = DataLinksManager.GetDrawingId (dwg);
				if (dwgId <= 0)
					return false;
				base.UpdateExternalAcquisitionValues(dwgId, tblNames);
				PnPRowIdArray rowids = SelectLineGroupToSyncAcquision(dwg);
				if (rowids != null && rowids.Count > 0) 
				{
					res = base.UpdateExternalAcquisitionValues (dwgId, P3dLineGroup, P3dLineGroupPartRelationship, rowids);
					// Writing the timestamps only after a successful update keeps failed line
					// groups selected for the next attempt.
					if (res)
						UpdateDwgLineGroupAcquisitionSyncInfo (dwg, rowids);
				}
			} 
			catch (System.Exception)
			{
				res = false;
			}

			return res;
		}

		/// <summary>
		/// Returns the line group row ids related to this drawing that need acquisition. A group is
		/// included when the drawing has no Xrecord for it, when the Xrecord is empty, or when the
		/// stored timestamp is older than the row's. The dictionary is created if missing. Errors
		/// are swallowed and the ids gathered so far are returned; a drawing without a positive id
		/// returns null.
		/// </summary>
		internal PnPRowIdArray SelectLineGroupToSyncAcquision(Database dwg)
		{	
			int dwgId = DataLinksManager.GetDrawingId (dwg);
			if (dwgId <= 0)
				return null;

			PnPDatabase database = DataLinksManager.GetPnPDatabase ();
			PnPRowIdArray rowids = new PnPRowIdArray ();
			try 
			{
				using (Transaction ta = dwg.TransactionManager.StartOpenCloseTransaction()) 
				{
					DBDictionary nod = (DBDictionary)ta.GetObject(dwg.NamedObjectsDictionaryId, OpenMode.ForRead);
					DBDictionary dict = null;
					if (nod.Contains(LINEGROUPACQUISITIONDICT) == false) 
					{
						// The named-object dictionary is opened for read and upgraded only when
						// the acquisition dictionary has to be created, so drawings that already
						// have it are not opened for write.
						nod.UpgradeOpen();
						dict = new DBDictionary();
						nod.SetAt(LINEGROUPACQUISITIONDICT, dict) ;
						ta.AddNewlyCreatedDBObject(dict, true);
					} 
					else 
					{
						dict = (DBDictionary)ta.GetObject (nod.GetAt(LINEGROUPACQUISITIONDICT), OpenMode.ForRead);
					}
					int[] ids = database.RelationshipTypes[P3dDrawingLineGroupRelationship].FindRelatedRows(
						new KeyValuePair<string, int>(DrawingRole, dwgId), LineGroupRole);
					if (ids != null && ids.Length > 0) 
					{
						PnPRowIdArray lgIds = new PnPRowIdArray ();
						foreach (int i in ids)
							lgIds.AddLast (i);
					
						// Loads the related rows in one select so that each row's RowId and
						// Timestamp can be compared against the drawing's records.
						PnPRow[] rows = database.Tables[PnPDatabase.PnPBase].Select(null, lgIds);

						if (rows != null) 
						{
							foreach (PnPRow row in rows) 
							{
								string key = row.RowId.ToString();
								bool bNeedUpdate = true;

								if (dict.Contains(key)) 
								{
									ObjectId pXrId = dict.GetAt(key);
									TypedValue[] pDataArray = ((Xrecord)ta.GetObject(pXrId, OpenMode.ForRead)).Data.AsArray ();
									if (pDataArray != null && pDataArray.Length > 0)
									{	
										// For example, a stored value of 100 and a row timestamp
										// of 120 selects the row; a stored 120 against 120 does
										// not.
										bNeedUpdate = (System.Convert.ToInt64 (pDataArray[0].Value) < row.Timestamp);
									}
								}
							
								if(bNeedUpdate)
									rowids.AddLast (row.RowId);
							}
						}
					}
				
					// The commit keeps a newly created acquisition dictionary even when no line
					// group is related to the drawing.
					ta.Commit();
				}
			} 
			catch(Exception) 
			{
			}

			return rowids;
		}	
		
		/// <summary>
		/// Records the current project timestamp of each given row in the drawing's acquisition
		/// dictionary, creating the dictionary and any missing Xrecord. Each Xrecord holds a single
		/// Int64 value. Drawings without a positive id are skipped, and errors are swallowed.
		/// </summary>
		internal	void UpdateDwgLineGroupAcquisitionSyncInfo(Database dwg, PnPRowIdArray rowids)
		{	
			if (DataLinksManager.GetDrawingId (dwg) <= 0)
				return;

			PnPDatabase database = DataLinksManager.GetPnPDatabase ();
			try 
			{
				using (Transaction ta = dwg.TransactionManager.StartOpenCloseTransaction()) 
				{
					DBDictionary nod = (DBDictionary)ta.GetObject(dwg.NamedObjectsDictionaryId, OpenMode.ForRead);
					DBDictionary dict = null;
					if (nod.Contains(LINEGROUPACQUISITIONDICT) == false) 
					{
						nod.UpgradeOpen();
						dict = new DBDictionary();
						nod.SetAt(LINEGROUPACQUISITIONDICT, dict) ;
						ta.AddNewlyCreatedDBObject(dict, true);
					} 
					else 
					{
						// An existing dictionary is opened for write here, unlike the selection
						// method, because new Xrecords are added to it.
						dict = (DBDictionary)ta.GetObject (nod.GetAt(LINEGROUPACQUISITIONDICT), OpenMode.ForWrite);
					}
				
					PnPRow[] rows = database.Tables[PnPDatabase.PnPBase].Select(null, rowids, false, false, false);
					if (rows != null) 
					{
						foreach (PnPRow row in rows) 
						{
							string key = row.RowId.ToString();
							long timestamp = row.Timestamp;

							Xrecord xRecord = null;
							if (!dict.Contains(key)) 
							{
								xRecord = new Xrecord();
								dict.SetAt(key, xRecord);
								ta.AddNewlyCreatedDBObject(xRecord, true);
							} 
							else 
							{
								ObjectId pXrId = dict.GetAt(key);
								xRecord = (Xrecord)ta.GetObject(pXrId, OpenMode.ForWrite);
							}

							// The DXF Int64 group code tags the stored value as a 64-bit integer,
							// matching the Convert.ToInt64 read in SelectLineGroupToSyncAcquision.
							int timestampCode = Convert.ToInt32 (DxfCode.Int64);
							xRecord.Data = new ResultBuffer(new TypedValue(timestampCode, timestamp));
						}
					}
					ta.Commit ();
				}
			} 
			catch(Exception) 
			{
			}
			return;
		}
		//This function is to check the line groups in the current drawing and to Update their time-stamps
		//in last accuired line group time-stamps- For the current drawing
		//This function will be called after we open the document and also whenever a project
		//save event happens
		internal void UpdateDwgLineGroupAcquisitionSyncInfo(int dwgid)
		{	
			try 
			{
				Database dwg = DataLinksManager.GetDrawing(dwgid);
				if (dwg == null)
					return;
				PnPDatabase database = DataLinksManager.GetPnPDatabase ();
				if (database.RelationshipTypes.Contains(P3dDrawingLineGroupRelationship) == false)
					return;
				int[] ids = database.RelationshipTypes[P3dDrawingLineGroupRelationship].FindRelatedRows(
					new KeyValuePair<string, int>(DrawingRole, dwgid), LineGroupRole);
				PnPRowIdArray lgIds = new PnPRowIdArray ();
				foreach (int i in ids)
					lgIds.AddLast (i);
				UpdateDwgLineGroupAcquisitionSyncInfo(dwg, lgIds);
			} 
			catch(Exception) 
			{
			}
			return;
		}

		#endregion

		//
		// for spec synchronization
		//
		internal void UpdateDwgSpecSyncTimes(int dwgid)
		{
			try 
			{
				Database dwg = DataLinksManager.GetDrawing(dwgid);
				if (dwg == null)
					return;

				AddDwgSpecSyncTimes (dwg);
			} 
			catch(Exception) 
			{

			}
		}

		/// <summary>
		/// Adds a timestamp record for each project spec that has no entry yet in the drawing's
		/// spec dictionary. The stored value is the spec file's last write time in ticks. Specs
		/// that already have an entry, or whose file cannot be resolved or does not exist, are
		/// skipped. Existing entries are never overwritten here; UpdateDwgSpecSyncTimes replaces
		/// them.
		/// </summary>
		public void AddDwgSpecSyncTimes(Database dwgDB)
		{
			try 
			{				
				List<PnPProjectItem> speclist = GetSpecs();
				using (Transaction ta = dwgDB.TransactionManager.StartOpenCloseTransaction()) 
				{
					DBDictionary nod = (DBDictionary)ta.GetObject (dwgDB.NamedObjectsDictionaryId, OpenMode.ForRead);
					DBDictionary dict = null;
					if (nod.Contains (SPEC_SINQ_DICT_NOD) == false) 
					{
						nod.UpgradeOpen ();
						dict = new DBDictionary ();
						nod.SetAt (SPEC_SINQ_DICT_NOD, dict);
						ta.AddNewlyCreatedDBObject (dict, true);
					} 
					else 
					{
						dict = (DBDictionary)ta.GetObject (nod.GetAt (SPEC_SINQ_DICT_NOD), OpenMode.ForWrite);
					}

					Xrecord xRecord = null;
					int timestampCode = Convert.ToInt32 (DxfCode.Int64);
					foreach (PnPProjectItem pItem in speclist)
					{
						PnPProjectSpecItem sItem = pItem as PnPProjectSpecItem;
						if (sItem == null)
							continue;
						// The lookup key comes from the item name and the stored key from the file
						// name, both passed through GetNODCompatibleKey so that neither carries an
						// extension or surrounding spaces.
						string key = GetNODCompatibleKey (sItem.Name);
						if (dict.Contains(key))	
							continue;
						string fname = GetLocalResolvedFilePath (sItem);
						if (string.IsNullOrEmpty (fname) == true)
							continue;
					
						FileInfo info;
						try 
						{
							info = new FileInfo (fname);
							if (info.Exists == false)
								continue;
						} 
						catch
						{
							continue;
						}
						DateTime writeTime = info.LastWriteTime;
						TypedValue[] data = new TypedValue[1] {new TypedValue(timestampCode, writeTime.Ticks)};
					
						xRecord = new Xrecord ();
						dict.SetAt(GetNODCompatibleKey (info.Name), xRecord);
						ta.AddNewlyCreatedDBObject (xRecord, true);
						xRecord.Data = new ResultBuffer (data);
					}
					ta.Commit ();
				}
			} 
			catch(Exception) 
			{

			}
		}

		/// <summary>
		/// Strips directory and extension, then trims, so for example " Specs\CS150.pspx" becomes
		/// "CS150".
		/// </summary>
		private static string GetNODCompatibleKey(string FileName)
		{
			return (Path.GetFileNameWithoutExtension (FileName)).Trim ();
		}

		/// <summary>
		/// Returns the distinct Spec values of PipeRunComponent rows. When a drawing is given, only
		/// the rows linked to that drawing are used; when dwgDB is null, a null id array selects
		/// all rows. Null or empty values and the four built-in custom and placeholder spec names,
		/// compared ignoring case, are left out. Any error returns whatever was collected.
		/// </summary>
		public StringCollection GetSpecFilesUsedInCurrentDb(Database dwgDB)
		{
			StringCollection specnames = new StringCollection ();
			PnPDatabase database = DataLinksManager.GetPnPDatabase ();
			if (database == null)
				return specnames;

			string tableName = "PipeRunComponent";
			if(database == null || database.Tables.Contains(tableName) == false)
				return specnames;

			try
			{
				PnPRowIdArray idArray = (dwgDB == null) ? null : DataLinksManager.SelectAcPpRowIds(dwgDB);
				StringCollection cs = new StringCollection();
				cs.Add("Spec");
				DataTable table = database.Tables[tableName].SelectDistinct(cs, null, idArray);
			
				foreach(DataRow dbRow in table.Rows)
				{
					if(!dbRow.IsNull("Spec"))
					{
						string str = System.Convert.ToString(dbRow["Spec"]);
						if(! string.IsNullOrEmpty (str))
						{
							if(string.Compare(str, "CustomParts Imperial", true) == 0 
							  ||  string.Compare(str, "CustomParts Metric", true) == 0 
							  || string.Compare(str, "Placeholder Imperial", true) == 0 
							  || string.Compare(str, "Placeholder Metric", true) == 0)
							    continue;

							// use spec name
							string spec = dbRow["Spec"].ToString();

							specnames.Add(spec);
						}
					}
				}
			}
			catch
			{
			}

			return specnames;
		}

		/// <summary>
		/// Maps spec names to a flag. False means the drawing's record is missing, empty or older
		/// than the spec file. False is also given to every spec when the project's update-setting
		/// time is newer than its skip time, or when the drawing has no spec dictionary. True means
		/// the file is not newer and the stored skip flag is nonzero. Specs whose file is missing,
		/// and current specs without the flag, are left out.
		/// </summary>
		public Dictionary<string, bool> GetSpecFilesNeedUpdate(Database dwgDB, StringCollection specsInCurrentDB)
		{
			Dictionary<string, bool> result = new Dictionary<string, bool> ();

			if (dwgDB == null)
				return result;

			try
			{
				string skipUpdate = string.Empty;
				// Both project variables hold DateTime tick counts as strings; the early return
				// applies only when both are present and non-empty.
				var skipUpdatekey = GetProjectVariable("PnP3dSpecCheckUpdateTimeStamp", ref skipUpdate);

				string tUpdateSettingTime = string.Empty;
				bool updateSettingfound = GetProjectVariable("PnP3dSpecUpdateSettingTimeStamp", ref tUpdateSettingTime);

				if (skipUpdatekey == true && string.IsNullOrEmpty (skipUpdate) == false)
				{
					if (updateSettingfound == true && string.IsNullOrEmpty (tUpdateSettingTime) == false) 
					{
						DateTime skipUpdatedTime = new DateTime (System.Convert.ToInt64 (skipUpdate));
						// For example, an update-setting time of 2000 ticks against a skip time of
						// 1500 marks every listed spec false without opening the drawing.
						if (DateTime.Compare (new DateTime(System.Convert.ToInt64 (tUpdateSettingTime)), skipUpdatedTime) > 0) {
							foreach (string specName in specsInCurrentDB) {
								result [specName] = false;
							}
							return result;
						}
					}
				}

				using (Transaction ta = dwgDB.TransactionManager.StartOpenCloseTransaction())
				{
					DBDictionary nod = (DBDictionary)ta.GetObject(dwgDB.NamedObjectsDictionaryId, OpenMode.ForRead);
					DBDictionary dict = null;
					if (nod.Contains(SPEC_SINQ_DICT_NOD) == false)
					{
						foreach (string ikey in specsInCurrentDB)
						{
							result[ikey] = false;
						}

						return result;
					} 
					else 
					{
						dict = (DBDictionary)ta.GetObject (nod.GetAt(SPEC_SINQ_DICT_NOD), OpenMode.ForRead);
					}

					foreach (string specName in specsInCurrentDB)
					{
						DateTime fileWriteTime = new DateTime ();

						// Resolves the spec name to its workspace file through FindSpec, so names
						// not registered in the project are skipped.
						string fname = GetSpecFileName(specName);

						if (string.IsNullOrEmpty (fname) == true)
							continue;

						FileInfo info = null;
						try 
						{
							info = new FileInfo (fname);
							if (info.Exists == false)
								continue;
						} 
						catch
						{
							continue;
						}
						fileWriteTime =  info.LastWriteTime;

						DateTime lastWriteTime = new DateTime ();

						if (dict.Contains(specName))	
						{
							TypedValue[] data = ((Xrecord)ta.GetObject(dict.GetAt(specName), OpenMode.ForRead)).Data.AsArray();
							bool skipUpdateOption = false;
							if(data != null && data.Length != 0)
							{
								// The first value is the stored tick count; a second value,
								// present only when written by UpdateDwgSpecSyncTimes, is the skip
								// flag.
								lastWriteTime = new DateTime (System.Convert.ToInt64(data[0].Value));
								if (data.Length > 1)
									skipUpdateOption = System.Convert.ToInt16 (data [1].Value) != 0;							
							}
							else
							{
								// With no data, lastWriteTime stays DateTime.MinValue, so the
								// comparison below also yields false for any real file time.
								result[specName] = false;
							}

							// For example, a stored 1000 ticks against a file written at 1100
							// gives false; a file at 900 with flag 1 gives true, and with flag 0
							// the spec is left out.
							int compare = DateTime.Compare (fileWriteTime, lastWriteTime);

							if (compare > 0)//AutoCAD data is older than actual spec file, that means spec file has updated
							{
								result[specName] = false;
							}
							else if (skipUpdateOption == true)
							{
								result[specName] = true;	//If data in drawing is the same and user set to not update out-dated material, then we skip it
							}
						}
						else
						{
							result[specName] = false;
						}						
					}
					ta.Commit ();
				}
			} 
			catch
			{

			}

			return result;
		}

		/// <summary>
		/// Writes, for each key, the current time in ticks and the dictionary value as a 1 or 0
		/// skip flag, replacing existing records. It uses a full transaction rather than an
		/// open-close one. It returns false for a null drawing or any exception. The drawing
		/// database passed in is disposed in every case, so callers must not use it afterwards.
		/// </summary>
		public bool UpdateDwgSpecSyncTimes(Dictionary<string, bool> scAllSpecsThatUpdated, Database dwgDB)
		{
			try
			{
				if (dwgDB == null)
					return false;

				using (Transaction ta = dwgDB.TransactionManager.StartTransaction())
				{
					DBDictionary nod = (DBDictionary)ta.GetObject(dwgDB.NamedObjectsDictionaryId, OpenMode.ForWrite);
					DBDictionary dict = null;
					if (nod.Contains(SPEC_SINQ_DICT_NOD) == false)
					{
						dict = new DBDictionary();
						nod.SetAt(SPEC_SINQ_DICT_NOD, dict);
						ta.AddNewlyCreatedDBObject(dict, true);
					} 
					else 
					{
						dict = (DBDictionary)ta.GetObject (nod.GetAt(SPEC_SINQ_DICT_NOD), OpenMode.ForWrite);
					}

					int timestampCode = Convert.ToInt32 (DxfCode.Int64);
					// One timestamp, taken once, is shared by all specs written in this call.
					DateTime now = DateTime.Now;
					TypedValue[] data = new TypedValue[2];
					data[0] = new TypedValue(timestampCode, now.Ticks);
					Xrecord xRecord = null;
					foreach (KeyValuePair<string, bool> pair in scAllSpecsThatUpdated)
					{
						string key = pair.Key;
						// The same array is reused, so only the flag slot changes between specs;
						// each ResultBuffer is built after the flag is set.
						data[1] = new TypedValue(Convert.ToInt32 (DxfCode.Int16), (true==pair.Value)?1:0);
						if (dict.Contains(key))	
						{
							xRecord = (Xrecord)ta.GetObject (dict.GetAt(key), OpenMode.ForWrite);
							if(xRecord != null)
							{
								// The old result buffer is disposed before the record receives a
								// new one.
								xRecord.Data.Dispose();
								xRecord.Data = new ResultBuffer (data);
							}
						} 
						else 
						{
							xRecord = new Xrecord();
							dict.SetAt(key, xRecord);
							ta.AddNewlyCreatedDBObject (xRecord, true);
							xRecord.Data = new ResultBuffer (data);
						}						
					}
					ta.Commit ();
				}
			} 
			catch
			{
				return false;
			}
			finally 
			{
				// Disposal happens even on success, so ownership of dwgDB passes to this method.
				if(dwgDB != null)
					(dwgDB).Dispose();
			}

			return true;
		}

		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public override bool WriteHintToDictionary(Transaction ta, Database db,  string dwgguid, string filename, string sProjectPartType)
		{
			bool bWrited = base.WriteHintToDictionary(ta, db, dwgguid, filename, sProjectPartType);
			if(!bWrited)
				return bWrited;

			try
			{
				string unitType = "eUnknown";
				if(Isloaded())
				{
					ProjectProperty prp = new ProjectProperty(Autodesk.ProcessPower.ProjectManager.Project.GENERALCATEGORY, 
																				Autodesk.ProcessPower.ProjectManager.Project.PROJECTSTANDARDCOLUMN);																			
					unitType = base.GetProjectPropertyValue(prp);
				}
				PnPDrawingHintInfo hintinfo = new PnPDrawingHintInfo(ta, db);
				hintinfo.UnitType = unitType;
			}
			catch(Autodesk.AutoCAD.Runtime.Exception e)
			{
				if(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count > 0)
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(e.ToString());
				bWrited = false;
			}
			return bWrited;
		}

		/// <summary>
		/// Collect the custom project table rowids
		/// use for merge project
		/// </summary>
		protected override void CollectCustomMetadataRowIds(PnPRowIdArray rowids)
		{
			// Collects the rows of the same three layer-and-color tables listed in
			// s_PipingMetadata, so that merge carries the scheme settings along with the base
			// metadata.
			base.CollectMetadataRowIds(TB_LAYERANDCOLOR_GLOBAL_SETTINGS, rowids);
			base.CollectMetadataRowIds(TB_LAYERANDCOLOR_ASSIGNMENT, rowids);		
			base.CollectMetadataRowIds(TB_COLOR_SETTINGS, rowids);
		}

		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public override AppStringTableReader.StringTableType GetStringTableType()
		{
			return AppStringTableReader.StringTableType.P3dStringTable;
		}
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public override AppStringTableReader.StringTableType GetStringTableTypeForPickListName()
		{
			return AppStringTableReader.StringTableType.P3dPickListNameStringTable;
		}
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public override AppStringTableReader.StringTableType GetStringTableTypeForPickLisValue()
		{
			return AppStringTableReader.StringTableType.P3dPickListValueStringTable;
		}
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public override AppStringTableReader.StringTableType GetStringTableTypeForPickListDescription()
		{
			return AppStringTableReader.StringTableType.P3dPickListDescriptionStringTable;
		}

		protected override void LoadDefaultColumnOrder()
		{
			// Reads the default column order from an embedded resource string. A parse error is
			// swallowed, leaving ProjectClassPropertyOrder as it was, and the reader is closed in
			// all cases.
			TextReader tr = new StringReader(LocalResources.PipingDefaultColumnOrder);

			try 
			{
				this.ProjectClassPropertyOrder = PnPDataGridColumnPersist.FromXmlTextReader (tr);
			} 
			catch(Exception) 
			{
			} 
			finally 
			{
				tr.Close();
			}
		}
		public override DataGridPersistNode GetDefaultPropertyOrder(string modeId, string node)
		{
			// Whatever mode the caller passes, the lookup always uses the 3d drawing mode.
			modeId = PipingProject.DrawingMode3d; //the default Property order only exists for drawing mode
			return base.GetDefaultPropertyOrder (modeId, node);
		}

		// add spec files at the end of project data file list -
		public override List<PnPProjectFile> ProjectFiles 
		{
			get 
			{
				// Spec items of type "SPEC" that are project files are appended after the base
				// list, so they come last.
				List<PnPProjectFile> files = base.ProjectFiles;
				List<PnPProjectItem> specs = base.GetProjectItemsByType("SPEC");
				foreach (PnPProjectItem item in specs)
				{
					PnPProjectFile file = item as PnPProjectFile;
					if(file != null)
						files.Add (file);
				}
				return files;
			}
		}

		#region weldgaps support
		public bool UseWeldGaps
		{
			get
			{
				bool retVal = false;
				string strVal = string.Empty;
				// Stored as "TRUE" or "FALSE"; the comparison ignores case and any other value
				// reads as false.
				if (GetProjectVariable("USEWELDGAPS", ref strVal))
				{
					retVal = (string.Compare(strVal,"TRUE",true) == 0);
				}
				return retVal;
			}
			set
			{
				string newVal = value?"TRUE":"FALSE";
				SetProjectVariable("USEWELDGAPS", newVal);
			}
		}
		public double WeldGapSize
		{
			get
			{
				// The defaults are 0.125 for imperial and 3.0 for every other unit type, including
				// mixed metric and an unloaded project. A stored value that does not parse makes
				// TryParse return 0 instead of the default. The same pattern holds for the length
				// properties below.
				double retVal = (ProjectUnitsType == ProjectUnitsType.eImperial)?0.125:3.0;
				string strValue = string.Empty;
				if (GetProjectVariable("WELDGAPSIZE", ref strValue))
				{
					double.TryParse(strValue, out retVal);
				}
				return retVal;
			}
			set
			{
				// Written with the current culture's ToString and read back with the current
				// culture's TryParse.
				string newVal = value.ToString();
				SetProjectVariable("WELDGAPSIZE", newVal);
			}
		}

		public double MinimumPipeLength
		{
			get
			{
				// Minimum pipe length defaults to 1.0 for imperial and 25.0 otherwise, unless the
				// project variable exists.
				double retVal = (ProjectUnitsType == ProjectUnitsType.eImperial)?1.0:25.0;
				string strValue = string.Empty;
				if (GetProjectVariable("MINPIPELENGTH", ref strValue))
				{
					double.TryParse(strValue, out retVal);
				}
				return retVal;
			}
			set
			{
				string newVal = value.ToString();
				SetProjectVariable("MINPIPELENGTH", newVal);
			}
		}
		public double WeldDiameter
		{
			get
			{
				// Weld diameter defaults to 0.25 for imperial and 6.0 otherwise; SaveVars copies
				// the resolved value into each drawing.
				double retVal = (ProjectUnitsType == ProjectUnitsType.eImperial)?0.25:6.0;
				string strValue = string.Empty;
				if (GetProjectVariable("WELDDIAMETER", ref strValue))
				{
					double.TryParse(strValue, out retVal);
				}
				return retVal;
			}
			set
			{
				string newVal = value.ToString();
				SetProjectVariable("WELDDIAMETER", newVal);
			}
		}
		public double WaferBoltRounding
		{
			get
			{
				// Wafer bolt rounding defaults to 0.5 for imperial and 12.0 otherwise.
				double retVal = (ProjectUnitsType == ProjectUnitsType.eImperial)?0.5:12.0;
				string strValue = string.Empty;
				if (GetProjectVariable("WAFERBOLTROUNDING", ref strValue))
				{
					double.TryParse(strValue, out retVal);
				}
				return retVal;
			}
			set
			{
				string newVal = value.ToString();
				SetProjectVariable("WAFERBOLTROUNDING", newVal);
			}
		}
		public double AutoWeldDistance
		{
			get
			{
				// Auto-weld distance defaults to 240.0 for imperial and 6096.0 otherwise.
				double retVal = (ProjectUnitsType == ProjectUnitsType.eImperial)?240.0:6096.0;
				string strValue = string.Empty;
				if (GetProjectVariable("AUTOWELDDISTANCE", ref strValue))
				{
					double.TryParse(strValue, out retVal);
				}
				return retVal;
			}
			set
			{
				string newVal = value.ToString();
				SetProjectVariable("AUTOWELDDISTANCE", newVal);
			}
		}
		public string WeldAddShopFieldType
		{
			get
			{
				string fieldType = string.Empty;
				// A missing or empty variable reads as "FIELD"; the return value of
				// GetProjectVariable is not needed because fieldType stays empty on failure.
				GetProjectVariable("WELDADDSHOPFIELDTYPE", ref fieldType);
				if(string.IsNullOrEmpty(fieldType))
					return "FIELD";
				return fieldType;
			}
			set
			{
				string newVal = value.ToString();
				SetProjectVariable("WELDADDSHOPFIELDTYPE", newVal);
			}
		}
		#endregion

		#region Reference Mode Support
		/// <summary>
		/// Reads the settings for one category from the project variable named after the category,
		/// in the form "centerline,enclosure,message". When the variable is missing, lacks three
		/// parts, or holds a defined-looking but undefined numeric enum value, built-in defaults
		/// for the category are used instead. Only an unknown category returns false.
		/// </summary>
		public bool GetRefDimSettings(RefCategory category, out RefDimSettings refdimSetting)
		{
			refdimSetting = new RefDimSettings();
			refdimSetting.m_category = category;
			string strValue = string.Empty;
			bool retVal = GetProjectVariable(category.ToString(), ref strValue);
			if (retVal == true)
			{
				//these three are separated by commas
				string[] settings = strValue.Split(new Char[] {','}, 3);
				if (settings.Length != 3)
					retVal = false;
				else
				{
					strValue = settings[0];
					// A name that fails TryParse leaves the enum at its default without causing
					// the fallback; a number such as "99" parses but fails IsDefined and triggers
					// it.
					if (Enum.TryParse(strValue, out refdimSetting.m_centerline))
					{
						bool isDefined = Enum.IsDefined (typeof(RefCenterline), refdimSetting.m_centerline);
						if(!isDefined)
							retVal = false;
					}
					strValue = settings[1];
					if (Enum.TryParse(strValue, out refdimSetting.m_enclosure))
					{
						bool isDefined = Enum.IsDefined (typeof(MessageEnclosure), refdimSetting.m_enclosure);
						if(!isDefined)
							retVal = false;
					}
					refdimSetting.m_message = settings[2];
				}
			}

			if(retVal == false)
			{
				// The fallback overwrites all three fields, including any that parsed correctly,
				// with the category's defaults.
				retVal = true;
				switch(category)
				{
				case RefCategory.Building:
					refdimSetting.m_centerline = RefCenterline.Phantom;
					refdimSetting.m_enclosure = MessageEnclosure.NoEnclosure;
					refdimSetting.m_message = LocalResources.IDS_REFDIM_MSG_BUILDING;
					break;
				case RefCategory.EquipmentItem:
					refdimSetting.m_centerline = RefCenterline.Phantom;
					refdimSetting.m_enclosure = MessageEnclosure.NoEnclosure;
					// Defaults for some categories append a property reference such as
					// "#(Equipment.Tag)" to the localized message text.
					refdimSetting.m_message = LocalResources.IDS_REFDIM_MSG_EQUIPMENT + "#(Equipment.Tag)";
					break;
				case RefCategory.FloorLevel:
					refdimSetting.m_centerline = RefCenterline.DashedExisting;
					refdimSetting.m_enclosure = MessageEnclosure.NoEnclosure;
					refdimSetting.m_message = LocalResources.IDS_REFDIM_MSG_FLOORLEVEL + "#(StructurePlate.TOS)";
					break;
				case RefCategory.GridLine:
					refdimSetting.m_centerline = RefCenterline.DashedExisting;
					refdimSetting.m_enclosure = MessageEnclosure.Circular;
					refdimSetting.m_message = LocalResources.IDS_REFDIM_MSG_GRIDLINE;
					break;
				case RefCategory.HorizontalSteel:
					refdimSetting.m_centerline = RefCenterline.Centerline;
					refdimSetting.m_enclosure = MessageEnclosure.Circular;
					refdimSetting.m_message = LocalResources.IDS_REFDIM_MSG_HORSTEEL + "#(StructureMember.ColumnID)";
					break;
				case RefCategory.VerticalSteel:
					refdimSetting.m_centerline = RefCenterline.Centerline;
					refdimSetting.m_enclosure = MessageEnclosure.Circular;
					refdimSetting.m_message = LocalResources.IDS_REFDIM_MSG_VERSTEEL + "#(StructureMember.ColumnID)";
					break;
				case RefCategory.Pipeline:
					refdimSetting.m_centerline = RefCenterline.Centerline;
					refdimSetting.m_enclosure = MessageEnclosure.RoundEndedBox;
					refdimSetting.m_message = LocalResources.IDS_REFDIM_MSG_PIPELINE + "#(PipeRunComponent.LineNumberTag)";
					break;
				case RefCategory.Wall:
					refdimSetting.m_centerline = RefCenterline.DashedExisting;
					refdimSetting.m_enclosure = MessageEnclosure.RectangularBox;
					refdimSetting.m_message = LocalResources.IDS_REFDIM_MSG_WALL;
					break;
				case RefCategory.Misc:
					refdimSetting.m_centerline = RefCenterline.Centerline;
					refdimSetting.m_enclosure = MessageEnclosure.RectangularBox;
					refdimSetting.m_message = LocalResources.IDS_REFDIM_MSG_MISC;
					break;
				default:
					retVal = false;
					break;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Stores the settings as "centerline,enclosure,message", using enum names, in the variable
		/// named after the category; GetRefDimSettings parses this same layout.
		/// </summary>
		public bool SetRefDimSettings(RefCategory category, RefDimSettings refdimSetting)
		{
			string strValue = string.Empty;
			//these are separated by commas
			strValue = string.Format("{0},{1},{2}", 
				refdimSetting.m_centerline, refdimSetting.m_enclosure, refdimSetting.m_message);
			bool retVal = SetProjectVariable(category.ToString(), strValue);
			return retVal;
		}
		#endregion 

		#endregion

		#region 3d overloaded functions
		/// <summary>
		/// When a drawing's version changes, refreshes its line-group acquisition stamps and spec
		/// timestamps and copies display system variables into it.
		/// </summary>
		private void DataLinksManager_DrawingEventOccurred(Object sender, DrawingEventArgs e)
		{
			if (e.Type == DrawingEventType.eVersionChanged) 
			{
				UpdateDwgLineGroupAcquisitionSyncInfo(e.DwgId);
				UpdateDwgSpecSyncTimes (e.DwgId);
				SaveVars (e.DwgId);
			}
		}

		/// <summary>
		/// Copies five display system variables from the current session into the drawing's PnP
		/// dictionary, skipping any that return null. It then stores the project's weld diameter
		/// under WELDDIAMETER. Any error, including a missing drawing, is swallowed.
		/// </summary>
		private void SaveVars(int dwgId)
		{
			try
			{
				Database dwg = DataLinksManager.GetDrawing(dwgId);
				if (dwg == null)	
					return;

				string varName = "PlantInsulationDisplay";
				object obj = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(varName);
				if (obj != null)
						PnPCommonUtilsDbxMgd.SetVarToPnPDictionary(dwg, varName, obj);

				varName = "PlantInsulationUsePartLayer";
				obj = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(varName);
				if (obj != null)
					PnPCommonUtilsDbxMgd.SetVarToPnPDictionary(dwg, varName, obj);

				varName = "PlantInsulationColor";
				obj = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(varName);
				if (obj != null)
					PnPCommonUtilsDbxMgd.SetVarToPnPDictionary(dwg, varName, obj);

				varName = "PlantInsulationTransparency";
				obj = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(varName);
				if (obj != null)
					PnPCommonUtilsDbxMgd.SetVarToPnPDictionary(dwg, varName, obj);

				varName = "PLANTWELDDISPLAY";
				obj = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(varName);
				if (obj != null)
						PnPCommonUtilsDbxMgd.SetVarToPnPDictionary(dwg, varName, obj);				

				PnPCommonUtilsDbxMgd.SetVarToPnPDictionary(dwg, "WELDDIAMETER", WeldDiameter);
			}
			catch
			{
			}
		}

		public override string GetTagRegistryName (string tabname, string colname)
		{
			// Every table and column shares the single tag registry named TAGREGISTRYNAME.
			return TAGREGISTRYNAME;
		}
		public override string TagColumnNameForTable (string tabname)
		{
			return string.Empty;
		}

		// instead of taking the handler in the base class, take a handler for only part-related tables
		protected override void TagRegistryEventHandler(Object sender, TagRegistryEventArgs e)
		{
			if (e.Action != TagRegistryAction.eGenerateTagSuggestion) 
				return;
			PnPDatabase database =  DataLinksManager.GetPnPDatabase();
			if(database == null || database.Tables.Contains(e.TableName) == false)	
				return;
			PnPTable table = database.Tables[e.TableName];

			if( string.Compare(e.TagRegistryName, TAGREGISTRYNAME, true) == 0
				&& table.IsKindOf(NOZZLESTABLE)
				&& string.Compare(e.ColumnName, NOZZLESTAGCOLUMN, true) == 0
				&& string.IsNullOrEmpty (e.TagValue) == false)
			{
				PnPRowIdArray rowids = m_dataLinkManager.GetRelatedRowIds(ASSETOWNERSHIPRELNAME, ASSETOWNERSHIPOWNEDROLE, 
					e.RowId, ASSETOWNERSHIPOWNERROLE);
				if(rowids.Count == 0)
					return;
				
				e.CandidateTagValue = PnPCommonMgdHelper.BuildNozzleTag(e.TagValue, rowids.First.Value);
			}
		}

		/// <summary>
		/// Besides the base caches, drops the three piping-specific cached paths so the next getter
		/// call reads them from the project XML again.
		/// </summary>
		public override void ClearProjectSupportFilesCache ()
		{
			base.ClearProjectSupportFilesCache ();
			m_sEquipmentSnapshotDirectory = null;
			m_sDefaultConnectorsConfigFile = null;
			m_sPipeBendConfigFile = null;
		}

		private string m_sEquipmentSnapshotDirectory = null;
		/// <summary>
		/// Resolved lazily from the project XML and cached; assertLatestXmlState runs first on
		/// every read. The setter writes the XML and clears the cache instead of storing the value,
		/// so the next read returns the path as the XML resolves it.
		/// </summary>
		public string EquipmentSnapshotDirectory 
		{ 
			get 
			{
				assertLatestXmlState();
				if (m_sEquipmentSnapshotDirectory == null)
				{
					m_sEquipmentSnapshotDirectory = getProjectDirectory("ProjectDirectories/EquipmentSnapshotDirectory");
				}
				return m_sEquipmentSnapshotDirectory;
			}
			set 
			{
				m_sEquipmentSnapshotDirectory = null;
				setProjectDirectory("EquipmentSnapshotDirectory", value);
			}
		}

		//added to support separate mode daextensions
		public string ProjectUnits
		{
			get 
			{
				// Reading this property can change the XML: a missing ProjectUnits node is created
				// from the current ProjectUnitsType and appended.
				XmlNode node = DocumentElement.SelectSingleNode ("ProjectUnits");
				if(node == null)
				{
					node = CreateElement ("ProjectUnits");
					node.InnerText = GetUnitsTypeStringFromEnum(ProjectUnitsType);
					DocumentElement.AppendChild(node);
				}
				return node.InnerText;
			}
			private set 
			{
				XmlNode node = DocumentElement.SelectSingleNode ("ProjectUnits");
				if(node == null)
				{
					node = CreateElement ("ProjectUnits");
					DocumentElement.AppendChild(node);
				}
				node.InnerText = value;
			}
		}
		private string m_sDefaultConnectorsConfigFile = null;
		/// <summary>
		/// Cached like EquipmentSnapshotDirectory; CreateProject sets it to the copied
		/// DefaultConnectorsConfig.xml path.
		/// </summary>
		public string DefaultConnectorsConfigFile 
		{ 
			get 
			{
				assertLatestXmlState();
				if (m_sDefaultConnectorsConfigFile == null)
				{
					m_sDefaultConnectorsConfigFile = getProjectFile("ProjectFiles/ConnectorsConfigFile");
				}
				return m_sDefaultConnectorsConfigFile;
			}
			set 
			{
				m_sDefaultConnectorsConfigFile = null;
				setProjectFile("ConnectorsConfigFile", value);
			}
		}

		private string m_sPipeBendConfigFile = null;
		/// <summary>
		/// Cached the same way; CompareSupportFiles and MergeSupportFiles use its file name to pair
		/// the pipe bend files of two projects.
		/// </summary>
		public string PipeBendConfigFile 
		{ 
			get 
			{
				assertLatestXmlState();
				if (m_sPipeBendConfigFile == null)
				{
					m_sPipeBendConfigFile = getProjectFile("ProjectFiles/PipeBendConfigFile");
				}
				return m_sPipeBendConfigFile;
			}
			set 
			{
				m_sPipeBendConfigFile = null;
				setProjectFile("PipeBendConfigFile", value);
			}
		}

		#endregion

		#region LayerandColor setting support 
		/// <summary>
		/// The scheme argument is not consulted: the result is true whenever either the assignment
		/// table or the color settings table has any rows, and false when the tables are missing or
		/// empty.
		/// </summary>
		public bool CheckSchemeModified(string scheme)
		{
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();

			if(database.Tables.Contains(TB_LAYERANDCOLOR_ASSIGNMENT) == false)
				return false;
			if(database.Tables[TB_LAYERANDCOLOR_ASSIGNMENT].Rows.Count > 0)
				return true;

			if(database.Tables.Contains(TB_COLOR_SETTINGS) == false)
				return false;
			if(database.Tables[TB_COLOR_SETTINGS].Rows.Count > 0)
				return true;

			return false;
		}

		/// <summary>
		/// Sets the automation flag on every existing global row, or inserts a single row with only
		/// that column set when the table is empty. The event is raised and true returned only when
		/// a value changed or a row was inserted. Setting the value already stored returns false.
		/// </summary>
		public bool SetAutomateLayerAndColor(bool auto)
		{
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(TB_LAYERANDCOLOR_GLOBAL_SETTINGS) == false)
				return false;

			PnPTable table = database.Tables[TB_LAYERANDCOLOR_GLOBAL_SETTINGS];
			PnPColumn col1 = table.Columns[CL_AUTOMATE_LAYERANDCOLOR];
			bool res = false;
			if(table.Select().Length != 0)
			{	
				if(SetValues(table, null, null, col1, auto) != 0)
				{
					// notify 
					if(m_event != null)
						m_event.Invoke(null, LayerandColorSettingsEventOption.eGlobalSettingsChanged);
					res = true;
				}
			}
			else
			{
				PnPRow row = table.NewRow ();
				row[col1] = auto;
				table.Rows.Add(row);
								
				// notify 
				if(m_event != null)
					m_event.Invoke(null, LayerandColorSettingsEventOption.eGlobalSettingsChanged);
				res = true;
			}
			return res;
		}

		/// <summary>
		/// Writes the flag into every global row without raising the event; it returns false when
		/// the table is missing or has no row.
		/// </summary>
		public bool SetLayerColorNeedUpdateAll(bool bNeedUpdateAll)
		{
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(TB_LAYERANDCOLOR_GLOBAL_SETTINGS) == false)
				return false;

			PnPRow[] rows = database.Tables[TB_LAYERANDCOLOR_GLOBAL_SETTINGS].Select();

			if(rows.Length < 1)
				return false;

			foreach(PnPRow row in rows)
				row[CL_NEEDUPDATEALL] = bNeedUpdateAll;

			return true;
		}

		/// <summary>
		/// Reads the flag from the first global row only; it returns false when the table is
		/// missing or empty.
		/// </summary>
		public bool GetLayerColorNeedUpdateAll(ref bool bNeedUpateAll)
		{
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(TB_LAYERANDCOLOR_GLOBAL_SETTINGS) == false)
				return false;

			PnPRow[] rows = database.Tables[TB_LAYERANDCOLOR_GLOBAL_SETTINGS].Select();

			if(rows.Length < 1)
				return false;
			PnPRow row = rows[0];
			bNeedUpateAll =(bool)row[CL_NEEDUPDATEALL];
			return true;
		}

		/// <summary>
		/// The result comes from the first global row; a value that cannot be converted to bool
		/// reads as false, while the return value still reports that a row was found.
		/// </summary>
		public bool GetAutomateLayerAndColor(ref bool auto)
		{
			object val = null;
			bool res = GetSingleValue(TB_LAYERANDCOLOR_GLOBAL_SETTINGS, null, null, CL_AUTOMATE_LAYERANDCOLOR, ref val);
			try
			{
				auto = Convert.ToBoolean(val);
			}
			catch
			{
				auto = false;
			}
			return res;
		}

		/// <summary>
		/// Updates the current scheme in every existing global row, or inserts the first row with
		/// automation and NeedUpdateAll both turned on. The event is raised only when a value
		/// changed or a row was added; setting the same scheme again returns false.
		/// </summary>
		public bool SetCurrentAutomationScheme(string scheme)
		{
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(TB_LAYERANDCOLOR_GLOBAL_SETTINGS) == false)
				return false;

			PnPTable table = database.Tables[TB_LAYERANDCOLOR_GLOBAL_SETTINGS];
			PnPColumn col1 = table.Columns[CL_CURRENT_SCHEME];
			PnPColumn col2 = table.Columns[CL_AUTOMATE_LAYERANDCOLOR];
			bool res = false;
			if(table.Select().Length != 0)
			{	
				if(SetValues(table, null, null, col1, scheme) > 0)
				{
					// notify 
					if(m_event != null)
						m_event.Invoke(null, LayerandColorSettingsEventOption.eGlobalSettingsChanged);
					res = true;
				}
			}
			else
			{
				PnPRow row = table.NewRow ();
				row[col1] = scheme;
				row[col2] = true;
				row [CL_NEEDUPDATEALL] = true;
				table.Rows.Add(row);
								
				// notify 
				if(m_event != null)
					m_event.Invoke(null, LayerandColorSettingsEventOption.eGlobalSettingsChanged);
				res = true;
			}
			return res;
		}

		/// <summary>
		/// A stored value that is not a string reads as null, and a missing table or row reads as
		/// the empty string with false returned.
		/// </summary>
		public bool GetCurrentAutomationScheme(ref string scheme)
		{
			object val = null;
			bool res = GetSingleValue(TB_LAYERANDCOLOR_GLOBAL_SETTINGS, null, null, CL_CURRENT_SCHEME, ref val);
			scheme = (res)?val as string: string.Empty;
			return res;
		}

		/// <summary>
		/// Distinct scheme names in first-seen order; StringCollection.Contains compares
		/// case-sensitively, so names differing only by case both appear.
		/// </summary>
		public StringCollection GetAllSchemes()
		{
			StringCollection sc = new StringCollection ();

			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(TB_LAYERANDCOLOR_ASSIGNMENT) == false)
				return sc;

			PnPTable table = database.Tables[TB_LAYERANDCOLOR_ASSIGNMENT];
			PnPRow[] rows = table.Select();
			PnPColumn col = table.Columns[CL_SCHEMENAME];
			foreach(PnPRow row in rows)
			{
				if(sc.Contains(row[col].ToString()) == false)
					sc.Add(row[col].ToString());
			}
			return sc;
		}

		/// <summary>
		/// Unlike most scheme lookups here, this match ignores case, so "default" is found when
		/// "Default" exists.
		/// </summary>
		public bool CheckSchemeExists(string scheme)
		{	
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(TB_LAYERANDCOLOR_ASSIGNMENT) == false)
				return false;

			PnPTable table = database.Tables[TB_LAYERANDCOLOR_ASSIGNMENT];
			PnPRow[] rows = table.Select();
			PnPColumn col = table.Columns[CL_SCHEMENAME];
			foreach(PnPRow row in rows)
			{
				if(string.Equals(row[col] as string, scheme, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Renames the scheme in the assignment and color tables, and in the global settings when
		/// it is the current scheme. It fails only when one of those tables is missing; renaming a
		/// name that matches no rows still returns true. The scheme event is raised with the new
		/// name, and the global event is raised when the current scheme was updated.
		/// </summary>
		public bool UpdateSchemeName(string sourceSchemeName, string targetSchemeName)
		{
			if (string.Equals(sourceSchemeName, targetSchemeName))
				return true;

			if(SetValues(TB_LAYERANDCOLOR_ASSIGNMENT, CL_SCHEMENAME, sourceSchemeName, CL_SCHEMENAME, targetSchemeName) == -1)
				return false;
			if(SetValues(TB_COLOR_SETTINGS, CL_SCHEMENAME, sourceSchemeName, CL_SCHEMENAME, targetSchemeName) == -1)
				return false;

			if(m_event != null)
				m_event.Invoke(targetSchemeName, LayerandColorSettingsEventOption.eSchemeSettingsChanged);


			string currentScheme = string.Empty;
			GetCurrentAutomationScheme(ref currentScheme);
			if(string.Equals(sourceSchemeName, currentScheme))
			{
				if(SetValues(TB_LAYERANDCOLOR_GLOBAL_SETTINGS, null, null, CL_CURRENT_SCHEME, targetSchemeName) > 0)
					if(m_event != null)
						m_event.Invoke(null, LayerandColorSettingsEventOption.eGlobalSettingsChanged);
			}
				
			return true;
		}

		public bool GetColorByProp(string scheme, ref string colorBy)
		{
			object val = null;
			bool res = GetSingleValue(TB_LAYERANDCOLOR_ASSIGNMENT, CL_SCHEMENAME, scheme, 
				CL_COLORBY, ref val);
			colorBy = (res)?val as string: string.Empty;
			return res;
		}

		/// <summary>
		/// Changing the color-by property first deletes all of the scheme's detailed colors,
		/// because they are keyed by values of the old property. Setting the same property returns
		/// true without clearing anything. The method returns false when no assignment row changed.
		/// </summary>
		public bool UpdateColorByProp(string scheme, string colorBy)
		{
			string oldcolor = string.Empty;
			GetColorByProp(scheme, ref oldcolor);
			if(string.Equals(colorBy, oldcolor))
				return true;
			if(ClearColorSettings(scheme) == false)
				return false;
			if(SetValues(TB_LAYERANDCOLOR_ASSIGNMENT, CL_SCHEMENAME, scheme, CL_COLORBY, 
				colorBy) > 0)
			{
				if(m_event != null)
					m_event.Invoke(scheme, LayerandColorSettingsEventOption.eSchemeSettingsChanged);
				return true;
			}
			return false;
		}

		
		public bool GetLayerByProp(string scheme, ref string layerBy)
		{
			object val = null;
			bool res = GetSingleValue(TB_LAYERANDCOLOR_ASSIGNMENT, CL_SCHEMENAME, scheme, 
				CL_LAYERBY, ref val);
			layerBy = (res)?val as string: string.Empty;
			return res;
		}

		/// <summary>
		/// Returns true even when no row matched; only a missing assignment table gives false. The
		/// event is raised only when a row changed.
		/// </summary>
		public bool UpdateLayerByProp(string scheme, string layerBy)
		{
			int num = SetValues(TB_LAYERANDCOLOR_ASSIGNMENT, CL_SCHEMENAME, scheme, CL_LAYERBY, 
				layerBy);
			if(num > 0 && m_event != null)
				m_event.Invoke(scheme, LayerandColorSettingsEventOption.eSchemeSettingsChanged);
			if(num == -1)
				return false;
			return true;
		}


		public bool GetPipeSupportsLayerTemplateProp(string scheme, ref string layerBy)
		{
			object val = null;
			bool res = GetSingleValue(TB_LAYERANDCOLOR_ASSIGNMENT, CL_SCHEMENAME, scheme, 
				CL_PSLAYER, ref val);
			layerBy = (res)?val as string: string.Empty;
			return res;
		}

		/// <summary>
		/// Same contract as UpdateLayerByProp, applied to the pipe supports layer template column.
		/// </summary>
		public bool UpdatePipeSupportsLayerTemplateProp(string scheme, string layerBy)
		{
			int num = SetValues(TB_LAYERANDCOLOR_ASSIGNMENT, CL_SCHEMENAME, scheme, CL_PSLAYER, 
				layerBy);
			if(num > 0 && m_event != null)
				m_event.Invoke(scheme, LayerandColorSettingsEventOption.eSchemeSettingsChanged);
			if(num == -1)
				return false;
			return true;
		}

		/// <summary>
		/// Replaces the stored color of every row matching both the scheme and the property value,
		/// using ordinal comparison. The color is serialized, copied into a byte buffer and stored
		/// as Base64. It returns true and raises the event only if a row's stored text changed.
		/// </summary>
		public bool UpdateColorSetting(string scheme, string propVal, Color color)
		{
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(TB_COLOR_SETTINGS) == false)
				return false;

			PnPTable table = database.Tables[TB_COLOR_SETTINGS];
			PnPRow[] rows = table.Select();

			PnPColumn col1 = table.Columns[CL_SCHEMENAME];
			PnPColumn col2 = table.Columns[CL_PROPERTYVALUE];
			PnPColumn col3 = table.Columns[CL_COLORVALUE];
			ArrayList lst = new ArrayList();
			mgColorUtils.serializeOutColor(color, lst);//serialize to an arraylist
			// The serialized color is copied into this fixed 1024-byte buffer, so it must not be
			// longer than that; only the first lst.Count bytes are encoded.
			byte[] binaryData = new byte [1024];//some big enough buffer
			for(int i = 0; i < lst.Count; i++)
			{
				binaryData[i] = (byte)lst[i];
			}
			string str = System.Convert.ToBase64String(binaryData,0,lst.Count);//convert to string for the table
			bool changed = false;
			foreach(PnPRow row in rows)
			{
				if(string.Equals(scheme, row[col1] as string)
					&& string.Equals(propVal, row[col2] as string))
				{
					if(CheckRowValueEqual(row, col3, str) == true)	//same value, do nothing
						continue;

					row[col3] = str;
					changed = true;
				}
			}
			if(changed && m_event != null)
				m_event.Invoke(scheme, LayerandColorSettingsEventOption.eSchemeSettingsChanged);
			return changed;
		}

		/// <summary>
		/// Adds to the caller's table, without clearing it, one decoded Color per row of the
		/// scheme, keyed by property value; a later row with the same value overwrites an earlier
		/// one. Returns true whenever the table exists, even if nothing matched.
		/// </summary>
		public bool GetColorSettings(string schene, ref Hashtable settings)
		{
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(TB_COLOR_SETTINGS) == false)
				return false;

			PnPTable table = database.Tables[TB_COLOR_SETTINGS];
			PnPRow[] rows = table.Select();

			PnPColumn col1 = table.Columns[CL_SCHEMENAME];
			PnPColumn col2 = table.Columns[CL_PROPERTYVALUE];
			PnPColumn col3 = table.Columns[CL_COLORVALUE];
			foreach(PnPRow row in rows)
			{
				if(string.Equals(schene, row[col1] as string))
				{
					Color hashcolor = new Color();
					byte[] ar = System.Convert.FromBase64String(row[col3].ToString());
					ArrayList lst = new ArrayList ();
					lst.AddRange(ar);
					mgColorUtils.serializeInColor(hashcolor, lst);
					settings[row[col2]] = hashcolor;
				}
			}

			return true;
		}

		/// <summary>
		/// Inserts one Base64-encoded color row for the property value. It refuses, returning
		/// false, when the scheme already has a color for that value or the table is missing.
		/// </summary>
		public bool AddColorSetting(string scheme, string propVal, Color color)
		{
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(TB_COLOR_SETTINGS) == false)
				return false;

			PnPTable table = database.Tables[TB_COLOR_SETTINGS];
			PnPRow[] rows = table.Select();

			PnPColumn col1 = table.Columns[CL_SCHEMENAME];
			PnPColumn col2 = table.Columns[CL_PROPERTYVALUE];
			PnPColumn col3 = table.Columns[CL_COLORVALUE];
			Hashtable hash = new Hashtable ();
			GetColorSettings(scheme, ref hash);
			if(hash.ContainsKey(propVal))
				return false;
			PnPRow row = table.NewRow ();
			row[col1] = scheme;
			row[col2] = propVal;
			ArrayList lst = new ArrayList ();
			mgColorUtils.serializeOutColor(color, lst);
			byte[] binaryData = new byte [1024];//some big enough buffer
			for(int i = 0; i < lst.Count; i++)
			{
				binaryData[i] = (byte)lst[i];
			}
			string str = System.Convert.ToBase64String(binaryData,0,lst.Count);
			row[col3] = str;
			table.Rows.Add(row);
			if(m_event != null)
				m_event.Invoke(scheme, LayerandColorSettingsEventOption.eSchemeSettingsChanged);
			return true;
		}

		/// <summary>
		/// Deletes every row whose scheme and property value match ordinally and raises the event
		/// only if something was removed.
		/// </summary>
		public bool RemoveColorSetting(string scheme, string propVal)
		{
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(TB_COLOR_SETTINGS) == false)
				return false;

			PnPRow[] rows = database.Tables[TB_COLOR_SETTINGS].Select();
			bool res = false;
			foreach(PnPRow row in rows)
			{
				if(string.Compare(row[CL_SCHEMENAME] as string, scheme) == 0 
					&& string.Compare (row[CL_PROPERTYVALUE] as string, propVal) == 0)
				{
					row.Delete ();
					res = true;
				}
			}
			if(res && m_event != null)
				m_event.Invoke(scheme, LayerandColorSettingsEventOption.eSchemeSettingsChanged);
			return res;
		}

		/// <summary>
		/// Matching rows are gathered first and deleted afterwards. The event is raised and true
		/// returned even when the scheme had no colors; only a missing table returns false.
		/// </summary>
		public bool ClearColorSettings(string scheme)
		{
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(TB_COLOR_SETTINGS) == false)
				return false;

			PnPTable table = database.Tables[TB_COLOR_SETTINGS];
			PnPRow[] rows = table.Select();
			PnPColumn col = table.Columns[CL_SCHEMENAME];
			List<PnPRow> rowlist = new List<PnPRow>();
			foreach(PnPRow row in rows)
			{
				if(string.Equals(scheme, row[col] as string))
					rowlist.Add (row);
			}

			foreach(PnPRow row in rowlist)
			{
				row.Delete ();
			}
			if(m_event != null)
				m_event.Invoke(scheme, LayerandColorSettingsEventOption.eSchemeSettingsChanged);
			return true;
		}

		/// <summary>
		/// Deletes the scheme's assignment rows and all of its colors. If it was the current
		/// scheme, the first other name returned by GetAllSchemes becomes current. When no other
		/// scheme remains, the current scheme name is left unchanged. Returns false if the scheme
		/// does not exist, ignoring case, or a table is missing.
		/// </summary>
		public bool RemoveScheme(string scheme)
		{
			if(CheckSchemeExists(scheme) == false)
				return false;
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(TB_LAYERANDCOLOR_ASSIGNMENT) == false)
				return false;

			PnPTable table = database.Tables[TB_LAYERANDCOLOR_ASSIGNMENT];
			PnPRow[] rows = table.Select();
			PnPColumn col = table.Columns[CL_SCHEMENAME];

			foreach(PnPRow row in rows)
			{
				if(string.Equals(scheme, row[col] as string))
				{
					row.Delete();
				}
			}

			if(ClearColorSettings(scheme) == false)
				return false;

			string currenttscheme = string.Empty;
			GetCurrentAutomationScheme(ref currenttscheme);
			if(string.Equals(currenttscheme, scheme))
			{
				StringCollection sc = GetAllSchemes();
				foreach(string sch in sc)
				{
					if(string.Equals(sch, scheme) == false)
					{
						SetCurrentAutomationScheme(sch);
						if(m_event != null)
							m_event.Invoke(null, LayerandColorSettingsEventOption.eGlobalSettingsChanged);
						break;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// When a current scheme is set and any scheme data exists, marks every global row as
		/// modified so the next save treats it as changed. It then raises a "saved" event with the
		/// current scheme name, which is empty when none is set. Returns false only when the global
		/// table is missing.
		/// </summary>
		public bool FireCurrentSchemeChangeNotification()
		{
			PnPDatabase database = DataLinksManager.GetPnPDatabase();
			if (!database.Tables.Contains(TB_LAYERANDCOLOR_GLOBAL_SETTINGS))
				return false;

			string currentscheme = string.Empty;
			if( GetCurrentAutomationScheme(ref currentscheme))
			{
				if (CheckSchemeModified(currentscheme) && database.Tables.Contains(TB_LAYERANDCOLOR_GLOBAL_SETTINGS))
				{
					// Mark the records as modifed to force a refresh
					foreach (PnPRow row in database.Tables[TB_LAYERANDCOLOR_GLOBAL_SETTINGS].Select())
					{
						row.SetModified();
					}
				}
			}
            if (m_event != null)
                m_event.Invoke(currentscheme, LayerandColorSettingsEventOption.eSchemeSettingsSaved);
			return true;
		}

		/// <summary>
		/// Copies scheme data from another project's database into this one. It copies the first
		/// global row, one assignment row per scheme name, and one color row per scheme and
		/// property value, for copied schemes only. A missing table on either side ends the copy
		/// early but still returns true.
		/// </summary>
		bool CopyLayerAndColorAutomationSchemes(
			PipingProject sourcePrj
			)
		{
			if (sourcePrj == null)
				return false;

			PnPDatabase sourceDataBase = sourcePrj.DataLinksManager.GetPnPDatabase ();
			PnPDatabase targetDataBase = DataLinksManager.GetPnPDatabase ();

			if(sourceDataBase.Tables.Contains(TB_LAYERANDCOLOR_GLOBAL_SETTINGS) == false)
				return true;
			if(sourceDataBase.Tables.Contains(TB_LAYERANDCOLOR_ASSIGNMENT) == false)
				return true;
			if(sourceDataBase.Tables.Contains(TB_COLOR_SETTINGS) == false)
				return true;

			if(targetDataBase.Tables.Contains(TB_LAYERANDCOLOR_GLOBAL_SETTINGS) == false)
				return true;
			if(targetDataBase.Tables.Contains(TB_LAYERANDCOLOR_ASSIGNMENT) == false)
				return true;
			if(targetDataBase.Tables.Contains(TB_COLOR_SETTINGS) == false)
				return true;

			PnPTable sourceTable1 = sourceDataBase.Tables[TB_LAYERANDCOLOR_GLOBAL_SETTINGS];
			PnPTable targetTable1 = targetDataBase.Tables[TB_LAYERANDCOLOR_GLOBAL_SETTINGS];
			PnPRow[] rows = sourceTable1.Select();
			if(rows.Length != 0)
			{
				PnPRow row = rows[0];
				PnPRow copyRow = targetTable1.NewRow();
				copyRow[CL_CURRENT_SCHEME] = row[CL_CURRENT_SCHEME];
				copyRow[CL_AUTOMATE_LAYERANDCOLOR] = row[CL_AUTOMATE_LAYERANDCOLOR];
				// NeedUpdateAll is copied only when both databases have the column, so a template
				// whose table lacks that column can still be copied.
				if (sourceTable1.Columns.Contains(CL_NEEDUPDATEALL) && targetTable1.Columns.Contains(CL_NEEDUPDATEALL))
					copyRow[CL_NEEDUPDATEALL] = row[CL_NEEDUPDATEALL];
				targetTable1.Rows.Add(copyRow);
			}

			PnPTable sourceTable2 = sourceDataBase.Tables[TB_LAYERANDCOLOR_ASSIGNMENT];
			PnPTable targetTable2 = targetDataBase.Tables[TB_LAYERANDCOLOR_ASSIGNMENT];
			rows = sourceTable2.Select();
			Dictionary<string, Hashtable> scCache = new Dictionary<string, Hashtable>();
			foreach(PnPRow row in rows)
			{
				string scheme = row[CL_SCHEMENAME].ToString();
				if(scCache.ContainsKey(scheme) == false)
				{
					// avoid addint duplicated scheme
					PnPRow copyRow = targetTable2.NewRow();
					copyRow[CL_SCHEMENAME] = scheme;
					copyRow[CL_LAYERBY] = row[CL_LAYERBY];
					copyRow[CL_COLORBY] = row[CL_COLORBY];
					copyRow[CL_PSLAYER] = row[CL_PSLAYER];
					targetTable2.Rows.Add(copyRow);
					scCache[scheme] = new Hashtable();
				}
			}

			PnPTable sourceTable3 = sourceDataBase.Tables[TB_COLOR_SETTINGS];
			PnPTable targetTable3 = targetDataBase.Tables[TB_COLOR_SETTINGS];
			rows = sourceTable3.Select();
			foreach(PnPRow row in rows)
			{
				string scheme = row[CL_SCHEMENAME].ToString();
				if(scCache.ContainsKey(scheme))
				{
					Hashtable hash = scCache[scheme];
					object val = row[CL_PROPERTYVALUE];

					if(hash.ContainsKey(val) == false)
					{
						PnPRow copyRow = targetTable3.NewRow();
						copyRow[CL_SCHEMENAME] = scheme;
						copyRow[CL_PROPERTYVALUE] = val;
						copyRow[CL_COLORVALUE] = row[CL_COLORVALUE];
						targetTable3.Rows.Add(copyRow);
						hash[val] = true;
					}
				}
			}

			return true;
		}
		
		/// <summary>
		/// Clones a scheme under a new name: the first matching assignment row, then each distinct
		/// property color. The source must exist and the target must not, both checked ignoring
		/// case. If the color table is missing, false is returned after the assignment row was
		/// already added.
		/// </summary>
		public bool CreateLayerAndColorSchemeCopy(string sourceScheme, string targetScheme)
		{
			if(CheckSchemeExists(sourceScheme) == false)
				return false;
			if(CheckSchemeExists(targetScheme))
				return false;
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(TB_LAYERANDCOLOR_ASSIGNMENT) == false)
				return false;

			PnPTable table = database.Tables[TB_LAYERANDCOLOR_ASSIGNMENT];
			PnPColumn col1 = table.Columns[CL_SCHEMENAME];
			PnPColumn col2 = table.Columns[CL_COLORBY];
			PnPColumn col3 = table.Columns[CL_LAYERBY];
			PnPColumn col4 = table.Columns[CL_PSLAYER];
			List<PnPRow> rowlist = new List<PnPRow>();
			PnPRow[] rows = table.Select();
			foreach(PnPRow row in rows)
			{
				if(string.Equals(sourceScheme, row[col1] as string))
				{
					PnPRow cprow = table.NewRow();
					cprow[col1] = targetScheme;
					cprow[col2] = row[col2];
					cprow[col3] = row[col3];
					cprow[col4] = row[col4];
					rowlist.Add (cprow);
					break;
				}
			}

			foreach(PnPRow row in rowlist)
			{
				table.Rows.Add (row);
			}
			
			if(database.Tables.Contains(TB_COLOR_SETTINGS) == false)
				return false;

			table = database.Tables[TB_COLOR_SETTINGS];
			rows = table.Select();

			col1 = table.Columns[CL_SCHEMENAME];
			col2 = table.Columns[CL_PROPERTYVALUE];
			PnPColumn col = table.Columns[CL_COLORVALUE];

			rowlist.Clear();
			Hashtable hash = new Hashtable ();
			foreach(PnPRow row in rows)
			{
				if(string.Equals(sourceScheme, row[col1] as string))
				{
					object val = row[col2];
					//skip duplicates
					if(hash.ContainsKey(val))
						continue;
					PnPRow cprow = table.NewRow();
					cprow[col1] = targetScheme;
					cprow[col2] = val;
					cprow[col] = row[col];
					rowlist.Add (cprow);
					hash[val] = true;
					
				}
			}

			foreach(PnPRow row in rowlist)
			{
				table.Rows.Add (row);
			}
			
			if(m_event != null)
				m_event.Invoke(targetScheme, LayerandColorSettingsEventOption.eSchemeSettingsChanged);
			return true;
		}

		/// <summary>
		/// Returns the value of the first row whose search column text equals searchKey.ToString(),
		/// case-sensitively. Without a search column or key, it returns the first row's value. It
		/// returns false when no row qualifies, leaving value untouched.
		/// </summary>
		private bool GetSingleValue(PnPTable table, PnPColumn searchColumn, object searchKey, PnPColumn valColumn, ref object value)
		{
			PnPRow[] rows = table.Select();
			foreach(PnPRow row in rows)
			{
				if(searchColumn != null  && (searchKey != null))
				{
					if(string.Equals(searchKey.ToString(), row[searchColumn] as string))
					{
						value	= row[valColumn];
						return true;
					}
				}
				else
				{
					value = row[valColumn];
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Resolves table and column names, then defers to the overload above; an empty column name
		/// becomes a null column, which for the search column means "take the first row".
		/// </summary>
		private bool GetSingleValue(string tableName, string searchColumn, object searchKey, string valColumn, ref object value)
		{
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(tableName) == false)
				return false;

			PnPTable table = database.Tables[tableName];
			PnPColumn col1 = null;
			if(string.IsNullOrEmpty(searchColumn) == false)
				col1 = table.Columns[searchColumn];
			PnPColumn col2 = null;
			if(string.IsNullOrEmpty(valColumn) == false)
				col2 = table.Columns[valColumn];

			return GetSingleValue(table, col1, searchKey, col2, ref value);
		}
		/// <summary>
		/// Writes value into the value column of every matching row, or of every row when no search
		/// is given, skipping rows that already hold an equal value. Returns how many rows changed,
		/// so 0 means nothing changed.
		/// </summary>
		private int SetValues(PnPTable table, PnPColumn searchColumn, object searchKey, PnPColumn valColumn, object value)
		{
			PnPRow[] rows = table.Select();
			int number = 0;
			foreach(PnPRow row in rows)
			{
				if(searchColumn != null && searchKey != null)
				{
					if(string.Equals(searchKey.ToString(), row[searchColumn] as string))
					{	
						if(CheckRowValueEqual(row, valColumn, value))	//if equal, do nothing
							continue;
						row[valColumn] = value;
						number++;
					}
				}
				else if(CheckRowValueEqual(row, valColumn, value) == false)
				{
					row[valColumn] = value;
					number++;
				}
			}

			return number;
		}

		/// <summary>
		/// Returns -1 when the table is missing, which callers such as UpdateSchemeName and
		/// UpdateLayerByProp treat as failure, distinct from 0 changed rows.
		/// </summary>
		private int SetValues(string tableName, string searchColumn, object searchKey, string valColumn, object value)
		{
			PnPDatabase database = this.DataLinksManager.GetPnPDatabase ();
			if(database.Tables.Contains(tableName) == false)
				return -1;

			PnPTable table = database.Tables[tableName];
			PnPColumn col1 = null;
			if(string.IsNullOrEmpty(searchColumn) == false)
				col1 = table.Columns[searchColumn];
			PnPColumn col2 = null;
			if(string.IsNullOrEmpty(valColumn) == false)
				col2 = table.Columns[valColumn];
			return SetValues(table, col1, searchKey, col2, value);
		}

		/// <summary>
		/// Compares with the stored object's own Equals, so types must match as well: a stored bool
		/// true equals true, but the integer 1 does not.
		/// </summary>
		private bool CheckRowValueEqual(PnPRow row, PnPColumn column, object newValue)
		{
			object value = row[column];
			
			if (value == null || newValue == null)
				return object.Equals(value, newValue);
			
			return value.Equals(newValue);
		}

		/// <summary>
		/// Creates the "Default" scheme with the standard properties, raises the scheme event,
		/// makes it current and adds default colors. An existing Default scheme returns true
		/// untouched.
		/// </summary>
		public bool CreateDefaultScheme()
		{
			if (CheckSchemeExists(DEFAULTSCHEMENAME))
				return true;

			if (!CreateColorLayerScheme(DEFAULTSCHEMENAME))
				return false;

            if (m_event != null)
                m_event.Invoke(DEFAULTSCHEMENAME, LayerandColorSettingsEventOption.eSchemeSettingsChanged);

            SetCurrentAutomationScheme(DEFAULTSCHEMENAME);
			return AddDefaultDetailedColors(DEFAULTSCHEMENAME);
		}
		/// <summary>
		/// Adds one assignment row with color by NominalDiameter, layer by LineNumberTag and the
		/// support layer template "*_Supports". An existing name, matched ignoring case, returns
		/// true without adding a row.
		/// </summary>
		public bool CreateColorLayerScheme(string scheme)
		{
			if(CheckSchemeExists(scheme))
				return true;
			if(DataLinksManager.GetPnPDatabase().Tables.Contains(TB_LAYERANDCOLOR_ASSIGNMENT) == false)
				return false;

			PnPTable table = DataLinksManager.GetPnPDatabase().Tables[TB_LAYERANDCOLOR_ASSIGNMENT];
			PnPColumn col1 = table.Columns[CL_SCHEMENAME];
			PnPColumn col2 = table.Columns[CL_COLORBY];
			PnPColumn col3 = table.Columns[CL_LAYERBY];
			PnPColumn col4 = table.Columns[CL_PSLAYER];
			PnPRow row = table.NewRow();
			row[col1] = scheme;
			row[col2] = "NominalDiameter";
			row[col3] = "LineNumberTag";
			row[col4] = "*_Supports";
			table.Rows.Add(row);
			return true;
		}

		/// <summary>
		/// Gives each value of the color-by property's picklist an ACI color cycling through
		/// indexes 1 to 8. For example, entries 0, 7 and 8 get colors 1, 8 and 1. Values that
		/// already have a color are left as they are.
		/// </summary>
		private bool AddDefaultDetailedColors(string scheme)
		{
			if(CheckSchemeExists(scheme) == false)
				return false;
			string colorby = string.Empty;
			GetColorByProp(scheme, ref colorby);

			PnPPicklist picklist = GetPickListValue(colorby);

			if(picklist == null)
				return false;
			for(int i = 0; i < picklist.Count; i++)
			{
				//default layer commition use the first 8 colors: 1~8
				Color color = Color.FromColorIndex(ColorMethod.ByAci, (short)(i%8+1));
				string strVal = picklist[i].Value;
				AddColorSetting(scheme, strVal, color);
			}
			return true;
		}
		/// <summary>
		/// Returns the picklist bound to the named column of the Pipe table, or null when the
		/// column is not a picklist column, the table is missing, or the picklist lookup throws.
		/// </summary>
		private PnPPicklist GetPickListValue(String propertyName)
		{
			PnPDatabase database = DataLinksManager.GetPnPDatabase();
			if(database==null)
				return null;

			// Get PnPTable object from PnPDatabase
			PnPTable table=database.Tables[PIPETABLENAME];
			if(table==null)
				return null;

			string strType= table.GetColumnAttribute(propertyName,"Type");
			if(string.IsNullOrEmpty(strType) || string.Compare (strType, "PnPPickListType", true) != 0)
			{
				return null;
			}

			// Get column picklist name attribute
			string strPicklistName=table.GetColumnAttribute(propertyName,"pickListName");
			PnPPicklist picklist = null;
			try
			{
				picklist = Picklists[strPicklistName];
			}
			catch
			{
				picklist = null;
			}
			return picklist;
		}
		#endregion

		#region Spec Sheet Installation Support

		public System.Collections.Specialized.StringCollection SpecSheetNames {get{return GetSpecNames();}}

		/// <summary>
		/// Uses the registered spec names when there are any, resolving each to its workspace file.
		/// Only when none are registered does it scan the spec sheet directory for .pspx files.
		/// </summary>
		public StringCollection SpecFileNames
		{
			get 
			{
				StringCollection specs = new StringCollection ();
				StringCollection names = SpecSheetNames;
				if(names.Count > 0)
				{
					foreach(string str in names)
					{
						string fname = GetSpecFileName(str);
						if(string.IsNullOrEmpty (fname) == false)
							specs.Add (fname);
					}

				} 
				else 
				{
					try 
					{
						foreach (FileInfo info in SpecFileInfo) 
						{
							string strFile = info.FullName;
							specs.Add (strFile);
						}
					} 
					catch
					{
					}
				}
				return specs;
			}
		}

		/// <summary>
		/// Lists *.pspx files in SpecSheetsDirectory; any error, such as a missing directory, gives
		/// an empty array instead of an exception.
		/// </summary>
		private FileInfo[] SpecFileInfo
		{
			get
			{
				try
				{
					// create DirectoryInfo on target directory
					DirectoryInfo dirInfo = new DirectoryInfo (SpecSheetsDirectory); // in this project context, cache spec sheet directory is the same with the installed sheet directory
					return dirInfo.GetFiles("*.pspx");
				}
				catch
				{
				}
				return new FileInfo[0];
			}
		}

		/// <summary>
		/// Lists *.peqs files in the equipment snapshot directory, without subfolders; errors give
		/// an empty array, which the equipment template compare relies on.
		/// </summary>
		private FileInfo[] EquipmentTemplateFileInfo
		{
			get
			{
				try
				{
					// create DirectoryInfo on target directory
					DirectoryInfo dirInfo = new DirectoryInfo (EquipmentSnapshotDirectory); 
					return dirInfo.GetFiles("*.peqs");
				}
				catch
				{
				}
				return new FileInfo[0];
			}
		}

		#endregion

		#region ProjectUnits support
		/// <summary>
		/// Reads the unit standard from the general project property and returns eNone while the
		/// project is not loaded. The setter ignores unloaded projects and eNone. Otherwise it
		/// updates the project property, the 3d manager's nominal diameter units and the
		/// ProjectUnits node of the project XML, in that order.
		/// </summary>
		public override ProjectUnitsType ProjectUnitsType
		{
			get 
			{
				if(!this.Isloaded())
					return (ProjectUnitsType.eNone);
				ProjectProperty prp = new ProjectProperty(Project.GENERALCATEGORY, 
					Project.PROJECTSTANDARDCOLUMN);																			
				return GetUnitsTypeEnumFromString(GetProjectPropertyValue(prp));
			}
			set 
			{
				if (this.Isloaded())
				{
					if(ValidateUnitsType(value))
					{
						string strValue = GetUnitsTypeStringFromEnum(value);
						ProjectProperty prp = new ProjectProperty(Project.GENERALCATEGORY, 
							                                    Project.PROJECTSTANDARDCOLUMN);																			
						SetProjectPropertyValue(prp, strValue);
						//also update some 3d stuff (NDUnits)
						SetProjectUnitsTypeIn3dDLM(value);

						//for separate metadata per mode support
						//update the projet.xml file
						ProjectUnits = GetUnitsTypeStringFromEnum(value);
					}
				}
			}
		}

		// keep ndunit in the dlm3d synchornized with project units
		public void SetProjectUnitsTypeIn3dDLM(ProjectUnitsType units)
		{
			DataLinksManager3d dlm = this.DataLinksManager3d;
			SetProjectUnitsTypeIn3dDLM(dlm, units);
		}
		/// <summary>
		/// Only eMetric maps to DN; imperial and mixed metric both map to inches. A null manager is
		/// ignored.
		/// </summary>
		public void SetProjectUnitsTypeIn3dDLM(DataLinksManager3d dlm3d, ProjectUnitsType units)
		{
			if ( dlm3d != null )
			{
				if ( units == ProjectUnitsType.eMetric )
				{
					dlm3d.NDUnits = PartsRepository.Units.DN;
				}
				else
				{
					dlm3d.NDUnits = PartsRepository.Units.Inch;
				}
			}
		}
		/// <summary>
		/// Matches the three names ignoring case; null, empty or unknown text gives eNone.
		/// </summary>
		public static ProjectUnitsType GetUnitsTypeEnumFromString(string sType)
		{
			ProjectUnitsType eType = ProjectUnitsType.eNone;

			if(string.IsNullOrEmpty (sType))
				return eType;
            if (string.Compare (sType, "eImperial", true) == 0)
			{
				eType = ProjectUnitsType.eImperial;
			}
            else if (string.Compare(sType, "eMetric", true) == 0)
			{
				eType = ProjectUnitsType.eMetric;
			}
			else if(string.Compare(sType, "eMixedMetric", true) == 0)
			{
				eType = ProjectUnitsType.eMixedMetric;
			}

			return eType;
		}

		/// <summary>
		/// Inverse of GetUnitsTypeEnumFromString; eNone and any other value give the empty string.
		/// </summary>
		private static String GetUnitsTypeStringFromEnum(ProjectUnitsType type)
		{
			if (type == ProjectUnitsType.eImperial)
				return "eImperial";
			if (type == ProjectUnitsType.eMetric)
				return "eMetric";
			if (type == ProjectUnitsType.eMixedMetric)
				return "eMixedMetric";
			return string.Empty;
		}

		public static bool ValidateUnitsType(ProjectUnitsType type)
		{
			if (type == ProjectUnitsType.eImperial)
				return true;
			if (type == ProjectUnitsType.eMetric)
				return true;
			if (type == ProjectUnitsType.eMixedMetric)
				return true;
			return false;
		}
		#endregion

		#region 3d support functions
		/// <summary>
		/// Returns the line groups related to the drawing that have at least one part linked to an
		/// object in that same drawing. A relationship alone is not enough. A missing relationship
		/// type or a drawing without a positive id gives an empty array, and other exceptions are
		/// rethrown.
		/// </summary>
		internal PnPRowIdArray Get3dLineGroupIdsInDwg(Database db)
		{
			DataLinksManager dlm = DataLinksManager;
			PnPRowIdArray rowids = new PnPRowIdArray ();
			try
			{
				PnPDatabase database = dlm.GetPnPDatabase ();
				if(! database.RelationshipTypes.Contains(P3dDrawingLineGroupRelationship))
					return rowids;
				PnPRelationshipType relType = database.RelationshipTypes[P3dDrawingLineGroupRelationship];
				int dwgid = dlm.GetDrawingId (db);
				if(dwgid > 0)
				{
					int []ids = relType.FindRelatedRows(new KeyValuePair<string,int>(DrawingRole, dwgid), LineGroupRole);
					foreach(int id in ids)
					{
						bool bIsInDwg = false;
						// The inner loops stop at the first part with an object in this drawing,
						// so each line group is tested only until one match is found.
						PnPRowIdArray partIds = dlm.GetRelatedRowIds(P3dLineGroupPartRelationship,
							LineGroupRole, id, PartRole);
						foreach(int pid in partIds)
						{
							if(dlm.HasLinks(pid, false))
							{
								foreach(PpObjectId objId in dlm.FindAcPpObjectIds(pid, false))
								{
									if(objId.DwgId == dwgid)
									{
										bIsInDwg = true;
										break;
									}
								}
							}
							if(bIsInDwg)
								break;
						}
						if(bIsInDwg)
							rowids.AddLast (id);
					}
				}
			}
			catch(Exception)
			{
				throw;
            }

			return rowids;
		}

		/// <summary>
		/// With a drawing, returns its line groups as Get3dLineGroupIdsInDwg decides, and bHasItems
		/// is not consulted. Without one, returns every line group row. When bHasItems is set, line
		/// groups with no related parts are dropped.
		/// </summary>
		override public PnPRowIdArray GetGroupIds(Database dwg, bool bHasItems)
		{
			DataLinksManager dlm = DataLinksManager;
			PnPDatabase database = dlm.GetPnPDatabase ();

			PnPRowIdArray rowids = new PnPRowIdArray ();
			PnPRowIdArray itemRowIds = null;

			if (dwg != null)
			{	// Get existing linegroup ids
				itemRowIds = Get3dLineGroupIdsInDwg(dwg);
				if (itemRowIds != null)
					foreach (int rowid in itemRowIds)
						rowids.AddLast (rowid);
			}
			else
			{	// Get all linegroup ids
				itemRowIds = database.Tables[P3dLineGroup].SelectIds(null, null);
				if (itemRowIds != null)
				{
					foreach (int rowid in itemRowIds)
					{
						bool bIsValid = true;
						if (bHasItems) // Exclude linegroups with no items
						{
							PnPRowIdArray ids = dlm.GetRelatedRowIds(P3dLineGroupPartRelationship, LineGroupRole, rowid, PartRole);
							if (ids == null || ids.Count == 0)
								bIsValid = false;
						}

						if (bIsValid)
							rowids.AddLast (rowid);
					}
				}
			}

			return rowids;
		}

		/// <summary>
		/// Pushes the project's units into a 3d manager instance and disposes that instance; a null
		/// manager is skipped.
		/// </summary>
		private void Initialize3dDataLinkManager()
		{
			DataLinksManager3d dlm3d = DataLinksManager3d;
			if (dlm3d != null) {
				SetProjectUnitsTypeIn3dDLM (dlm3d, ProjectUnitsType);
				dlm3d.Dispose();
			}
		}

		public DataLinksManager3d DataLinksManager3d
		{
			get { return DataLinksManager3d.Get3dManager (DataLinksManager); }
		}
		#endregion

		#region ConnectionManager
		/// <summary>
		/// Replaces any previous connection manager with one built from ProjectDirectory; metric
		/// projects use metric nominal diameters and all other unit types use imperial. Compare and
		/// merge call this on both projects to reload the connectors configuration from disk.
		/// </summary>
		public void InitializeConnectionManager()
		{
			if(m_connman != null)
				m_connman.Dispose();
			string nominalDiameter = ProjectUnitsType==ProjectUnitsType.eMetric ? NominalDiameter.Metric : NominalDiameter.Imperial;

			m_connman = Autodesk.ProcessPower.P3dConnectionManager.ConnectionManager.Create(ProjectDirectory, nominalDiameter);
		}
		#endregion

		private ConnectionManager m_connman;
		/// <summary>
		/// Exposed as object, so callers cast it back to ConnectionManager; it is null until
		/// InitializeConnectionManager has run.
		/// </summary>
		public override object ConnectionManager
		{
			get { return m_connman; }
		}

		#region PnP specs

		/// <summary>
		/// Registers the file as a committed spec item and notifies the document service; returns
		/// the new item's drawing guid, or the empty string on failure.
		/// </summary>
		public string AddPnPSpecFile(string sFile, string parentGuid, string sTitle, ref bool FileAlreadyExists)
		{
			Tuple<string, int> ret = AddPnPSpecFileHelper(sFile, parentGuid, sTitle, true, true);
			return ret.Item1;
		}

		/// <summary>
		/// Creates a SPEC item for the file and fills in its relative, UNC and absolute paths,
		/// title and parent. It commits the row when bCommit is set and tells the document service
		/// when bNotify is set. It returns the item's guid and row id, or an empty guid and -1 when
		/// any step fails.
		/// </summary>
		Tuple<string, int> AddPnPSpecFileHelper(string sFile,
			string parentGuid,
			string sTitle,
			bool bCommit,
			bool bNotify
			)
		{
			int rowId = DataLinksManager.CreateItem("SPEC", System.IO.Path.GetFileName(sFile));

			if( rowId <  0 )
			{
				return new Tuple<string, int> (string.Empty, -1);
			}

			PnPProjectSpecItem item = GetSpecItem (rowId);
			if( item == null )
			{
				return new Tuple<string, int> (string.Empty, -1);
			}

			PnPDatabase database = DataLinksManager.GetPnPDatabase ();
			PnPRow row = database.GetRow( rowId );
			if( row == null ) 
			{
				return new Tuple<string, int> (string.Empty, -1);
			}

			string guid = System.Convert.ToString(row["PnPDrawingGuid"]);
			PnPRowIdArray syncRowIds = new PnPRowIdArray();
			syncRowIds.AddLast (rowId); 
			try
			{
				string projectdir = Path.GetDirectoryName(ProjectXmlFile);

				item.RelativeFileName = FileHelper.RelativePathTo(projectdir, sFile);

				// The spec sheet directory node may carry a relativeDirectoryName attribute that
				// takes priority when it points above the project folder.
				XmlAttribute attr = (XmlAttribute)DocumentElement.SelectSingleNode ("ProjectDirectories/SpecSheetsDirectory").Attributes.GetNamedItem("relativeDirectoryName");
				string relativeSpecDir = string.Empty;
				if (attr != null)
				{	// node contains attribute
					relativeSpecDir = attr.Value.Trim();
				}
				if (!string.IsNullOrEmpty (relativeSpecDir) && relativeSpecDir.StartsWith(@".."))
				{
					// For example, "..\Specs" and "C:\Work\Specs\CS150.pspx" give the relative
					// name "..\Specs\CS150.pspx".
					item.RelativeFileName = Path.Combine(relativeSpecDir, Path.GetFileName(sFile)); //cause directory info is the same, just put relative file name in it
				}
				item.UniversalFileName = Autodesk.ProcessPower.Common.ShareCollection.PathToUnc (sFile);
				item.AbsoluteFileName = sFile;
				item.Title = sTitle;

				item.UpdateRow (row);

				SetItemParent(rowId, parentGuid, true);

				if (bCommit)
				{
					database.AcceptChanges(syncRowIds);
				}

				if (bNotify)
				{
					if (OwnerPlantProject != null && OwnerPlantProject.DocumentService != null)
					{
						PnPProjectFile item1 = GetProjectItem(guid) as PnPProjectFile;
						if (item1 != null)
						{
							OwnerPlantProject.DocumentService.ProjectFileAdded (item1);
						}
					}
				}
				return new Tuple<string, int> (guid, rowId);
			}
			catch
			{
				// Changes are rolled back only when this call would have committed them; in batch
				// use the caller accepts or rejects the rows itself.
				if (bCommit)
				{
					database.RejectChanges(syncRowIds);
				}
			}
			return new Tuple<string, int> (string.Empty, -1);
		}

		/// <summary>
		/// Removes the spec item's row through the data links manager. A failure is reported
		/// through FireErrorOccurred and returns false; the spec files themselves are not deleted
		/// here.
		/// </summary>
		public virtual bool RemoveSpecFile(int rid)
		{
			PnPProjectSpecItem item = GetSpecItem (rid);
			if (item == null)		return false;
			if(m_dataLinkManager == null)		return false;

			try
			{
				m_dataLinkManager.RemoveItem (rid);
			}
			catch( Exception ae )
			{
				ProjectErrorOccurredEventArgs prjerrargs = new ProjectErrorOccurredEventArgs(this, ae.Message, ae);
				FireErrorOccurred(prjerrargs);

				return false;
			}

			return true;
		}

		/// <summary>
		/// rename installed spec sheet
		/// </summary>
		public virtual bool RenameSpecFile(int rid, string newSpecName)
		{
			PnPProjectSpecItem item = GetSpecItem (rid);
			if (item == null)
				return false;
			string oldSpecName = item.ResolvedFilePath;
			string olddata = Path.ChangeExtension(oldSpecName, PipePartSpecification.DataFileExtension);
			string newspec = newSpecName;
			string newdata = Path.ChangeExtension(newspec, PipePartSpecification.DataFileExtension);
			FileInfo item1Info = new FileInfo(oldSpecName);

			try
			{
				using (item1Info.Open(FileMode.Open, FileAccess.Write))
				{
				}
			}
			catch
			{
				return false;
			}

			FileInfo item2Info = new FileInfo (olddata);
			try
			{
				using (item2Info.Open(FileMode.Open, FileAccess.Write))
				{
				}
			}
			catch
			{
				return false;
			}

			// Both the spec and its data file keep the same base name, so the data file's new path
			// comes from ChangeExtension on the new spec path.
			if (string.Compare(newdata, olddata, true) == 0 && string.Compare (newspec, oldSpecName, true) == 0)
				return false;
			if (!File.Exists(olddata) || !File.Exists(oldSpecName))
				return false;
			if (File.Exists(newdata) || File.Exists(newspec))
				return false;
			
			if (item2Info.Exists && !item2Info.IsReadOnly && item1Info.Exists && !item1Info.IsReadOnly)
			{
				try
				{
					// The data file moves first; if the second move fails, the data file has
					// already been renamed.
					File.Move(olddata, newdata);
					File.Move(oldSpecName, newspec);
				}
				catch
				{
					return false;
				}
				PipePartSpecification spec = PipePartSpecification.OpenSpecification (newspec);
				spec.Name = Path.GetFileNameWithoutExtension (newspec);
				spec.AcceptChanges();
				spec.Close();
			}
			else
			{
				return false;
			}

			string projectDir = Path.GetDirectoryName(this.ProjectXmlFile);

			item.Name = Path.GetFileName (newspec);
			item.AbsoluteFileName = newspec;
			item.RelativeFileName = FileHelper.RelativePathTo(projectDir, newspec);
			item.UniversalFileName = Autodesk.ProcessPower.Common.ShareCollection.PathToUnc (newspec);

			if (m_dataLinkManager == null)		return false;
			try
			{
				if(item.Id <= 0)
					return false;
				PnPDatabase database = m_dataLinkManager.GetPnPDatabase();
				PnPRow row = database.GetRow(item.Id);
				if(row == null)
					return false;

				PnPRowIdArray syncRowIds = new PnPRowIdArray();
				
				syncRowIds.AddLast (item.Id); 
				item.UpdateRow (row);
				database.AcceptChanges(syncRowIds);
			}
			catch( Exception ae )
			{
				ProjectErrorOccurredEventArgs prjerrargs = new ProjectErrorOccurredEventArgs(this, ae.Message, ae);
				FireErrorOccurred(prjerrargs);
				return false;
			}

			return true;
		}

		/// <summary>
		/// rename spec sheet that is not installed in this project
		/// </summary>
		public virtual bool RenameSpecFile(string olsSpecName, string newSpecName)
		{
			string oldSpecName = olsSpecName;
			string olddata = Path.ChangeExtension(oldSpecName, PipePartSpecification.DataFileExtension);
			string newspec = newSpecName;
			string newdata = Path.ChangeExtension(newspec, PipePartSpecification.DataFileExtension);

			FileInfo specInfo = new FileInfo (oldSpecName);
			try
			{
				using (specInfo.Open(FileMode.Open, FileAccess.Write))
				{
				}
			}
			catch
			{
				return false;
			}

			FileInfo dataInfo = new FileInfo (olddata);
			try
			{
				using (dataInfo.Open(FileMode.Open, FileAccess.Write))
				{
				}
			}
			catch
			{
				return false;
			}

			if (string.Compare(newdata, olddata, true) == 0 && string.Compare (newspec, oldSpecName, true) == 0)		
				return false;
			if (!File.Exists(olddata) || !File.Exists(oldSpecName))		
				return false;
			if (File.Exists(newdata) || File.Exists(newspec))		
				return false;
			
			if (specInfo.Exists && !specInfo.IsReadOnly && dataInfo.Exists && !dataInfo.IsReadOnly)
			{
				try
				{
					File.Move(olddata, newdata);
					File.Move(oldSpecName, newspec);
				}
				catch
				{
					return false;
				}
				PipePartSpecification spec = PipePartSpecification.OpenSpecification (newspec);
				spec.Name = Path.GetFileNameWithoutExtension (newspec);
				spec.AcceptChanges();
				spec.Close();
			}
			else
			{
				return false;
			}
			return true;
		}

		public PnPProjectSpecItem GetSpecItem(string itemguid)
		{
			return FindProjectItem(itemguid) as PnPProjectSpecItem;
		}

		public PnPProjectSpecItem GetSpecItem(int itemid)
		{
			return FindProjectItem(itemid) as PnPProjectSpecItem;
		}

		/// <summary>
		/// Searches folders recursively and returns the first spec item whose absolute, UNC or
		/// relative path matches str, ignoring case; null when nothing matches.
		/// </summary>
		public virtual PnPProjectSpecItem FindSpecFile(List<PnPProjectItem> items, string str)
		{
			//search all items in the given list
			PnPProjectSpecItem found = null;
			if(items == null)	return null;
			foreach(PnPProjectItem pi in items)
			{
				if(pi.ItemType == PnPProjectItemType.ePnPFolder)
				{
					PnPProjectFolder folder = pi as PnPProjectFolder;
					found = FindSpecFile(folder.Children, str);
					if (found == null)
						continue;
					break;//found in a folder, break out of the loop
				}
				if(pi.ItemType == PnPProjectItemType.ePnPSpecFile)
				{
					PnPProjectSpecItem item = pi as PnPProjectSpecItem;
					if(string.Compare (item.AbsoluteFileName, str, true) == 0 
					  || string.Compare (item.UniversalFileName, str, true) == 0
					  || string.Compare (item.RelativeFileName, str, true) == 0)
					{
						found = item;
						break;
					}
				}
			}
			return found;
		}

		public List<PnPProjectItem> GetSpecs()
		{
			return GetProjectItemsByType ("SPEC");			
		}

		public override System.Collections.Specialized.StringCollection GetSpecNames()
		{
			StringCollection sc = new StringCollection ();
			List< PnPProjectItem > specs = GetSpecs ();
			if(specs != null)
			{
				foreach(PnPProjectItem item in specs)
				{
					PnPProjectSpecItem specItem = item as PnPProjectSpecItem;
					if(specItem != null)
						sc.Add (specItem.SpecName);
				}
			} 
			return sc;
		}

		/// <summary>
		/// Matches SpecName ignoring case and returns the first such item; GetSpecFileName,
		/// CompareSpecs and MergeSpecs all resolve specs through it.
		/// </summary>
		public PnPProjectSpecItem FindSpec(string name)
		{
			List<PnPProjectItem> specs = GetSpecs ();
			if (specs != null)
			{
				foreach (PnPProjectItem item in specs)
				{
					PnPProjectSpecItem specItem = item as PnPProjectSpecItem;
					if(specItem != null && string.Compare (name, specItem.SpecName, true) == 0)
						return specItem;
				}
			}
			return null;
		}


		public override string GetSpecFileName(string name)
		{
			PnPProjectSpecItem item = FindSpec (name);
			if (item == null)
				return string.Empty;
			return GetResolvedWorkspaceFilePath(item, true, false);
		}

		public bool SpecExists(string name)
		{
			string file = GetSpecFileName (name);
			if (string.IsNullOrEmpty (file))
				return false;
			return FileExistsChecker.FileExists(file, 3000);
		}
		
		/// <summary>
		/// Registers every .pspx file in the spec sheet directory, with its base name as title, and
		/// accepts all new rows in one batch. A failed registration still adds -1 to the batch
		/// list.
		/// </summary>
		public void CreateSpecItemsFromSpecFolder()
		{
			string []names = System.IO.Directory.GetFiles (SpecSheetsDirectory, "*.pspx");
			PnPRowIdArray rowids = new PnPRowIdArray ();
			foreach(string fn in names)
			{
				Tuple<string, int> ret = AddPnPSpecFileHelper(fn, null, Path.GetFileNameWithoutExtension (fn), false, false);
				rowids.AddLast (ret.Item2);
			}
			DataLinksManager.GetPnPDatabase().AcceptChanges (rowids);
		}

		/// <summary>
		/// specName is used as the file name inside the spec sheet directory, so it must include
		/// the extension, and it also becomes the item title.
		/// </summary>
		public void CreateSpecItem(string specName)
		{
			string speFile = Path.Combine(SpecSheetsDirectory, specName);
			if (!File.Exists(speFile))
				return;

			PnPRowIdArray rowids = new PnPRowIdArray ();
			Tuple<string, int> ret = AddPnPSpecFileHelper(speFile, null, specName, false, false);
			rowids.AddLast (ret.Item2);
			DataLinksManager.GetPnPDatabase().AcceptChanges (rowids);
		}
		#endregion

		#region doc mgmt
		/// <summary>
		/// After the base upload, places the piping config files, mapping and setting XML files and
		/// all equipment snapshot files under document management. The same set is downloaded,
		/// listed and change-tracked by the methods below.
		/// </summary>
		public override void EnableDocumentManagement (DocumentServer srv, DocFolder prjfolder)
		{
			base.EnableDocumentManagement (srv, prjfolder);
			//connectors config file
			UploadProjectFile(srv, prjfolder, "ProjectFiles/ConnectorsConfigFile");
			//piebend config file
			UploadProjectFile(srv, prjfolder, "ProjectFiles/PipeBendConfigFile");
			//P&ID to 3d class mapping xml file
			UploadProjectFileByRelativeName(srv, prjfolder, "PIDTo3dClassMapping.xml");
			//P&ID to spec class mapping xml file
			UploadProjectFileByRelativeName(srv, prjfolder, "PIDToSpecClassMapping.xml");
			//spec update setting xml file
			UploadProjectFileByRelativeName(srv, prjfolder, "ProjectSetupSpecUpdateSettings.xml");
			//equipment snapshot files
			UploadProjectDirectory(srv, prjfolder, "ProjectDirectories/EquipmentSnapshotDirectory", 
				"*.*");
			
		}

		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public override void DownloadAssociatedFilesFromDocumentServer(DocumentServer srv)
		{
			string sProjFolder = this.OwnerPlantProject.ProjectFolderPath;
			//connectors config file
			DownloadProjectFile(srv, "ProjectFiles/ConnectorsConfigFile");
			//pipeBend config file
			DownloadProjectFile(srv, "ProjectFiles/PipeBendConfigFile");
			//P&ID to 3d class mapping xml file
			DownloadProjectFileByRelativeName(srv, "PIDTo3dClassMapping.xml");
			//P&ID to spec class mapping xml file
			DownloadProjectFileByRelativeName(srv, "PIDToSpecClassMapping.xml");
			//spec update setting xml file
			DownloadProjectFileByRelativeName(srv, "ProjectSetupSpecUpdateSettings.xml");
			//equipment snapshot files
			DownloadProjectDirectory(srv, "ProjectDirectories/EquipmentSnapshotDirectory");
		}

		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public override void DownloadFromDocumentServer(DocumentServer srv, bool bDownloadProjectItems)
		{
			// Base project content is downloaded before the piping support files, which are
			// fetched by DownloadAssociatedFilesFromDocumentServer.
			base.DownloadFromDocumentServer(srv, bDownloadProjectItems);
			DownloadAssociatedFilesFromDocumentServer(srv);
		}		

		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public void UploadEquipmentSnapShotFile(string eqTemplateFile)
		{
			PlantProject ownerProj = this.OwnerPlantProject;
			if (ownerProj == null)
				return;
			if (ownerProj.DocumentService == null || string.Compare(ownerProj.DocumentService.Name, "Default", StringComparison.OrdinalIgnoreCase) == 0)
				return;
			DocumentServer svr = ownerProj.DocumentService;
			if (svr != null && svr.SignedIn == true) 
			{
				string dir = getProjectDirectoryRelative("ProjectDirectories/EquipmentSnapshotDirectory");
				DocFolder folder = svr.GetDocFolder(dir);
				if (folder != null)  
				{
					string fileName = Path.GetFileName(eqTemplateFile);
					try
					{
						svr.AddFile(folder, fileName, eqTemplateFile, string.Empty);
					}
					catch
					{
					}
				}				
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public void GetLatestEquipmentSnapShotFilesFromDocumentServer(DocumentServer srv)
		{
			string sProjFolder = this.OwnerPlantProject.ProjectFolderPath;
			string dir = getProjectDirectoryRelative("ProjectDirectories/EquipmentSnapshotDirectory");
			DocFolder folder = srv.GetDocFolder(dir);
			if (folder != null)  
			{
				foreach(DocItem item in srv.GetDocItems(folder))
				{
					string localFile = Path.Combine(sProjFolder, dir, item.Name);
					if(item is DocFile)
					{
						DocFile file = item as DocFile;
						if(!File.Exists(localFile) || !srv.IsLocalFileTheSame(file, localFile))
						{
							DocVersion ver = srv.GetLatestDocumentVersion(file);
							srv.DownloadDocVersion(file, ver, localFile);
						}
					}
				}
			}	
		}

		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public override List<string> CollectProjectFilesForDocUpload()
		{
			// Lists the same piping support files and equipment snapshot files that
			// EnableDocumentManagement uploads.
			List<string> fileList = base.CollectProjectFilesForDocUpload();
			fileList.Add(CollectProjectFileName("ProjectFiles/ConnectorsConfigFile"));
			fileList.Add(CollectProjectFileName("ProjectFiles/PipeBendConfigFile"));
			fileList.Add(CollectProjectFileByRelativeName("PIDTo3dClassMapping.xml"));
			fileList.Add(CollectProjectFileByRelativeName("PIDToSpecClassMapping.xml"));
			fileList.Add(CollectProjectFileByRelativeName("ProjectSetupSpecUpdateSettings.xml"));
			fileList.AddRange (CollectProjectDirectoryFileNames("ProjectDirectories/EquipmentSnapshotDirectory", 
				"*.*"));

			return fileList;
		}
		#endregion

		#region ichange
		protected override bool ContainsReferenceTo(string section)
		{
			// The drawing template section always counts as referenced for a piping project,
			// whatever the base class decides.
			if (string.Compare(section, "ProjectFiles/ProjectDwtTemplateFile", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return true;
			}
			return base.ContainsReferenceTo(section);
		}

		/// <summary>
		/// Adds the piping config and mapping files to the base change list; equipment templates
		/// are compared only when the caller asks for support files.
		/// </summary>
		public override void CollectChangedSettingFiles(ChangedFiles changes, CollectChangedSettingFilesSetting setting)
		{
			base.CollectChangedSettingFiles(changes, setting);
			
			//connectors config file
			CollectProjectFile("ProjectFiles/ConnectorsConfigFile", changes);
			//pipeBend config file
			CollectProjectFile("ProjectFiles/PipeBendConfigFile", changes);
			//P&ID to 3d class mapping xml file
			CollectProjectFileByRelativeName("PIDTo3dClassMapping.xml", changes);
			//P&ID to spec class mapping xml file
			CollectProjectFileByRelativeName("PIDToSpecClassMapping.xml", changes);
			//spec update setting xml file
			CollectProjectFileByRelativeName("ProjectSetupSpecUpdateSettings.xml", changes);
			//equipment template files
			if ((setting & CollectChangedSettingFilesSetting.SupportFile) > 0)
			{
				CollectEquipmentTemplateFiles(changes);
			}
		}

		/// <summary>
		/// Compares the top-level server files of the equipment snapshot folder with the local
		/// .peqs file names and lets the owner project record the differences. An empty relative
		/// directory returns early; a missing server folder is still passed on as null.
		/// </summary>
		public void CollectEquipmentTemplateFiles(ChangedFiles changes)
		{
			DocumentServer svr = OwnerPlantProject.DocumentService;
			
			string dir = getProjectDirectoryRelative("ProjectDirectories/EquipmentSnapshotDirectory");
			if (string.IsNullOrEmpty(dir))
				return;
			List<DocFile> docFiles = new List<DocFile>();
			DocFolder serverFolder = svr.GetDocFolder(dir);
			if (serverFolder != null)
			{
				foreach (DocItem item in svr.GetDocItems(serverFolder))
				{
					if(item is DocFile)
					{
						DocFile iteDocFile = item as DocFile;
						docFiles.Add(iteDocFile);
					}//do not collect equipment templates from sub-folder
				}
			}

			StringCollection localFiles = new StringCollection();

			foreach (FileInfo info in EquipmentTemplateFileInfo)
			{
				localFiles.Add(info.Name);
			}

			OwnerPlantProject.CollectChangedFiles(serverFolder, docFiles.ToArray(), dir, localFiles, changes);
		}
		#endregion

		#region appcfg-odb migration
		#region Custom app metadata migration
		/// <summary>
		/// Base tables come first, followed by the three piping layer-and-color tables.
		/// </summary>
		public override string[] MetadataTables
		{
			get
			{
				string[] tables = base.MetadataTables;
				string[] ret = new string[tables.Length + s_PipingMetadata.Length];
				tables.CopyTo(ret, 0);
				s_PipingMetadata.CopyTo(ret, tables.Length);
				return ret;
			}
		}
		#endregion

		#region Local Workspace Specific Setting Sync (DB-to-DB)
		public override PnPSyncDirectFilteredConflictResolver LocalWorkspaceConflictResolver
		{
			// A new resolver is created on every read, working database to database with no action
			// taken by default.
			get	{ return new PipingLocalWorkspaceConflictResolver(DataLinksManager.GetPnPDatabase(), PnPSyncDirection.DbToDb, PnPSyncConflictResolution.DoNothing);}
		}
		#endregion

		#region ProjectImportExport
		public override bool ContainsImportExportSection() { return true; }
		#endregion
		#endregion

		#region Diff&merge support
		/// <summary>
		/// After the base compare, adds piping differences when the other project is also a piping
		/// project. Annotation styles are compared and propagated to classes first. When a parent
		/// diff holds a "PnId" part, its block conflicts are propagated into the style conflicts.
		/// Then table parents are checked, followed by connectors, color schemes, equipment
		/// templates, support files, specs and data views.
		/// </summary>
		public override void Compare(Project tempPrj, ProjectDiffs diffs)
		{
			base.Compare (tempPrj, diffs);

			PipingProject pipingPrj = tempPrj as PipingProject;
			if(pipingPrj == null)
				return;

			CompareAnnoStyles(pipingPrj, diffs);
			PropagateAnnoStylesInClasses(tempPrj, diffs);

			if (diffs.Parent != null)
			{
				const string pnid = "PnId";
				if (diffs.Parent.Diffs.ContainsKey (pnid)) 
				{
					PropagateBlocksInStyles (tempPrj, diffs.AnnoStyleConflicts.Values, diffs.Parent.Diffs [pnid].BlockConflicts);
				}
			}

			VerifyTablesParents(pipingPrj, diffs);

			CompareConnectionConfig(pipingPrj, diffs);
			CompareColorSettings(pipingPrj, diffs);
			CompareEquipmentTemplates(pipingPrj, diffs);
			CompareSupportFiles (pipingPrj, diffs);
			CompareSpecs(pipingPrj, diffs);
			CompareDataViews(pipingPrj, diffs);
		}
	
		public override void Merge(Project tempPrj, ProjectDiffs diffs, bool bCommit)
		{
			// The base merge runs without committing, so base and piping changes are committed
			// together once at the end when bCommit is set.
			base.Merge (tempPrj, diffs, false);

			PipingProject pipingPrj = tempPrj as PipingProject;
			if(pipingPrj != null)
			{
				MergeAnnoStyles(pipingPrj, diffs);
				MergeConnectionConfig(pipingPrj, diffs);
				MergeColorSettings(pipingPrj, diffs);
				MergeEquipmentTemplates(pipingPrj, diffs);
				MergeSupportFiles (pipingPrj, diffs);
				MergeSpecs (pipingPrj, diffs);
				MergeDataViews(pipingPrj, diffs);
			}
	
			
			if(bCommit)
				CommitMerge(diffs);
		}

		#region anno styles
		/// <summary>
		/// Records conflicts keyed by style name. A style only in the other project is added.
		/// Styles in both with the same class, ignoring case, are changed unless the detailed
		/// overload returns true. When a style cannot be read or the classes differ, an error
		/// conflict is recorded instead. Styles only in this project are deleted unless diffs
		/// ignore deletions.
		/// </summary>
		public virtual void CompareAnnoStyles(PipingProject tempPrj, ProjectDiffs diffs)
		{
			Dictionary<string, ObjectId> tmpAnnoStyles = tempPrj.GetAllStyles(DICTIONARY_ANNOTATIONSTYLES);
			Dictionary<string, ObjectId> annoStyles = GetAllStyles(DICTIONARY_ANNOTATIONSTYLES);

			foreach(KeyValuePair<string, ObjectId > kvp in tmpAnnoStyles)
			{
				string name = kvp.Key;
				ObjectId from = kvp.Value;
				ObjectId to;

				//added anno style
				if(annoStyles.TryGetValue(name, out to) == false)
				{
					diffs.AnnoStyleConflicts.Add(name, new ObjectConflict()
					{
						Name = name,
						Type = ConflictType.eAdded,
						Category = ConflictCategory.AnnotationStyle,
						SourceObject = from
					});
					continue;
				}
			
				//changed anno style
				bool bIgnore = true;
				bool bPartial = false;
				string fromClassName = null;
				string toClassName = null;

				try
				{
					using(Transaction taFrom = from.Database.TransactionManager.StartOpenCloseTransaction())
					{
						AnnotationStyle sourceAnnoStyle = taFrom.GetObject(from, OpenMode.ForRead) as AnnotationStyle;
						fromClassName = sourceAnnoStyle.ClassName;

						if(sourceAnnoStyle != null)
						{
							using(Transaction taTo = to.Database.TransactionManager.StartOpenCloseTransaction())
							{
								AnnotationStyle targetAnnoStyle = taTo.GetObject(to, OpenMode.ForRead) as AnnotationStyle;
								toClassName = targetAnnoStyle.ClassName;

								if(targetAnnoStyle != null && string.Compare (fromClassName, toClassName, true) == 0)
								{
									bIgnore = false;
									bPartial = CompareAnnoStyles(taFrom, sourceAnnoStyle, taTo, targetAnnoStyle);
								}
								taTo.Commit();
							}
						}
						taFrom.Commit();
					}
				}
				catch
				{
				}
				
				if(bIgnore)
				{
					ObjectConflict conflict = new ObjectConflict()
					{
						Name = name,
						Type = ConflictType.eError,
						Category = ConflictCategory.AnnotationStyle,
						SourceObject = from,
						TargetObject = to,
					};
					// The error carries table names only when both class names were read;
					// otherwise the conflict has no FatalError attached.
					if(fromClassName != null && toClassName != null)
					{
						string fromTableName = LocalTableName(diffs.PartName, tempPrj.OwnerPlantProject, fromClassName);
						string toTableName = LocalTableName(diffs.PartName, OwnerPlantProject, toClassName);
						conflict.Error = new FatalError()
						{
							Type = FatalError.ErrorType.StyleError,
							Message = string.Format(LocalResources.IDS_PROJECT_MERGE_STYLE_ERROR, name, fromTableName, toTableName),
							TableName = name,
							SourceProjectName = tempPrj.OwnerPlantProject.Name,
							TargetProjectName = OwnerPlantProject.Name,
							SourceTableName = fromClassName,
							TargetTableName = toClassName
						};
					}
					diffs.AnnoStyleConflicts.Add(name, conflict);
				}
				else if(!bPartial)
				{
					diffs.AnnoStyleConflicts.Add(name, new ObjectConflict()
					{
						Name = name,
						Type = ConflictType.eChanged,
						Category = ConflictCategory.AnnotationStyle,
						SourceObject = from,
						TargetObject = to,
					});
				}
			}

			if(!diffs.IgnoreDeleted)
			{
				foreach(KeyValuePair<string, ObjectId > kvp in annoStyles)
				{
					string name = kvp.Key;
					ObjectId to = kvp.Value;
					ObjectId from;

					if(tmpAnnoStyles.TryGetValue(name, out from) == false)
					{
						diffs.AnnoStyleConflicts.Add(name, new ObjectConflict()
						{
							Name = name,
							Type = ConflictType.eDeleted,
							Category = ConflictCategory.AnnotationStyle,
							TargetObject = to
						});
					}
				}
			}
		}

		/// <summary>
		/// Applies selected annotation style conflicts to this project's symbol and style drawing.
		/// Added and changed styles are cloned from the other project's drawing into the PnP
		/// annotation style dictionary. For a changed style, the old entry is removed and the clone
		/// is renamed to the conflict name. Deleted styles are removed, and any change sets
		/// PSSChanged.
		/// </summary>
		public virtual void MergeAnnoStyles(PipingProject tempPrj, ProjectDiffs diffs)
		{
			if(!SomethingSelected (diffs.AnnoStyleConflicts.Values))
				return;
			diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_ANNOTATIONSTYLES, 2);

			Database tmpDb = tempPrj.SymbolAndStyleDwg;
			Database annoDb = this.SymbolAndStyleDwg;
			if(tmpDb == null || annoDb == null)
				return;

			foreach(Conflict conflict in diffs.AnnoStyleConflicts.Values)
			{
				if(conflict.Fixed || conflict.Selected == false)
					continue;
				using (diffs.NewLogger(conflict, 3))
				{
					try
					{
						ObjectId fromId = GetStyle(tmpDb, conflict.Name, DICTIONARY_ANNOTATIONSTYLES);

						switch (conflict.Type)
						{
						case ConflictType.eAdded:
						case ConflictType.eChanged:
							if(fromId.IsNull)
								break;
							ObjectId annoDictId = ObjectId.Null;
							using(Transaction ta = annoDb.TransactionManager.StartOpenCloseTransaction())
							{
								DBDictionary nod = (ta.GetObject(annoDb.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary);
								DBDictionary dict = (ta.GetObject(nod.GetAt("Autodesk_PNP"), OpenMode.ForRead) as DBDictionary);
								annoDictId = dict.GetAt(DICTIONARY_ANNOTATIONSTYLES);
								ta.Commit();
							}

							IdMapping map = new IdMapping();
							ObjectIdCollection lstAnno = new ObjectIdCollection();
							lstAnno.Add (fromId);
							// DuplicateRecordCloning.Ignore keeps an existing entry of the same
							// name, which is why a changed style is removed and its clone renamed
							// afterwards.
							annoDb.WblockCloneObjects(lstAnno, annoDictId, map, DuplicateRecordCloning.Ignore, false);
							IdPair idTargetAnnoPair = map.Lookup(fromId);

							if(!idTargetAnnoPair.IsCloned)
								break;//use break, not continue, as that will break the using{...}
							try
							{
								if(conflict.Type == ConflictType.eChanged)
								{
									using(Transaction ta = annoDb.TransactionManager.StartOpenCloseTransaction())
									{
										(ta.GetObject(annoDictId, OpenMode.ForWrite) as DBDictionary).Remove(conflict.Name);
										ta.Commit();
									}
								}

								using(Transaction ta = annoDb.TransactionManager.StartOpenCloseTransaction())
								{
									(ta.GetObject(idTargetAnnoPair.Value, OpenMode.ForWrite) as AnnotationStyle).Name = conflict.Name;
									ta.Commit();
								}

								conflict.Fixed = true;
								diffs.PSSChanged = true;
								// Added block conflicts under the style are marked fixed together
								// with the style.
								if(conflict.ChildConflicts != null)
								{
                                    foreach (Conflict childConflict in conflict.ChildConflicts.Values.ToArray())
                                    {
										if(childConflict.Fixed)
											continue;
										if(childConflict.Type != ConflictType.eAdded)
											continue;
										if(childConflict.Category != ConflictCategory.Block)
											continue;
										childConflict.Fixed = true;
									}
								}
							}
							catch
							{
							}
							break;
						case ConflictType.eDeleted: 
							if(DeleteStyle(annoDb, conflict.Name, DICTIONARY_ANNOTATIONSTYLES))
							{
								conflict.Fixed = true;
								diffs.PSSChanged = true;
							}
							break;
						}

					}					
					catch
					{
					}
				}
			}
		}

		#endregion

		#region SCP config

		/// <summary>
		/// Reloads both projects' connectors configuration from disk, then compares the
		/// pipe-to-bend weld flag and each joint by name. A joint present in both with any of
		/// twelve differing properties gets one changed conflict listing those properties as
		/// children. Joints only in this project are deleted unless diffs ignore deletions.
		/// </summary>
		public virtual void CompareConnectionConfig(PipingProject tempPrj, ProjectDiffs diffs)
		{
			tempPrj.InitializeConnectionManager();
			P3dConnectorsConfiguration fromConfig = (tempPrj.ConnectionManager as ConnectionManager).Config;

			InitializeConnectionManager();
			P3dConnectorsConfiguration toConfig = (ConnectionManager as ConnectionManager).Config;

			if(fromConfig == null || toConfig == null)
				return;

			// The weld flag is stored as a conflict keyed by sCompareConnectPipeToBendWithWeld
			// with string values; MergeConnectionConfig recognises it by that name.
			if (fromConfig.JointsConfiguration.ConnectPipeToBendWithWeld != toConfig.JointsConfiguration.ConnectPipeToBendWithWeld)
			{
				string key = sCompareConnectPipeToBendWithWeld;
				diffs.ConnectorConflicts.Add(key, new ObjectConflict()
				{
					Name = key,
					Type = ConflictType.eChanged,
					SourceObject = fromConfig.JointsConfiguration.ConnectPipeToBendWithWeld.ToString(),
					TargetObject = toConfig.JointsConfiguration.ConnectPipeToBendWithWeld.ToString()
				});
			}

			foreach(P3dJoint fromJoint in fromConfig.Joints)
			{
				string jointName = fromJoint.Name;
				if(toConfig.Joints.Contains(jointName) == false)
				{
					diffs.ConnectorConflicts.Add(jointName, new ObjectConflict()
					{
						Name = jointName,
						Type = ConflictType.eAdded,
						Category = ConflictCategory.Joint,
						SourceObject = fromJoint
					});
					continue;
				}
				P3dJoint toJoint = toConfig.Joints[jointName];
				Dictionary<string, Conflict> childConflicts = new Dictionary<string, Conflict>();
				if(fromJoint.Description != toJoint.Description)
					childConflicts.Add("Description", new Conflict() {Name = "Description", Type = ConflictType.eChanged});
				if(fromJoint.IsImperialMetric != toJoint.IsImperialMetric)
					childConflicts.Add("IsImperialMetric", new Conflict() {Name = "IsImperialMetric", Type = ConflictType.eChanged});
				if(fromJoint.MatchCondition != toJoint.MatchCondition)
					childConflicts.Add("MatchCondition", new Conflict() {Name = "MatchCondition", Type = ConflictType.eChanged});
				if(fromJoint.OptionalMatchCondition != toJoint.OptionalMatchCondition)
					childConflicts.Add("OptionalMatchCondition", new Conflict() {Name = "OptionalMatchCondition", Type = ConflictType.eChanged});
				if(fromJoint.OffsetTolerance != toJoint.OffsetTolerance)
					childConflicts.Add("OffsetTolerance", new Conflict() {Name = "OffsetTolerance", Type = ConflictType.eChanged});
				if(fromJoint.SlopeTolerance != toJoint.SlopeTolerance)
					childConflicts.Add("SlopeTolerance", new Conflict() {Name = "SlopeTolerance", Type = ConflictType.eChanged});
				if(!P3dJoint.CompareLists(fromJoint.EndConditions1, toJoint.EndConditions1))
					childConflicts.Add("EndConditions1", new Conflict() {Name = "EndConditions1", Type = ConflictType.eChanged});
				if(!P3dJoint.CompareLists(fromJoint.EndConditions2, toJoint.EndConditions2))
					childConflicts.Add("EndConditions2", new Conflict() {Name = "EndConditions2", Type = ConflictType.eChanged});
				if(!P3dJoint.CompareLists(fromJoint.PartTypes1, toJoint.PartTypes1))
					childConflicts.Add("PartTypes1", new Conflict() {Name = "PartTypes1", Type = ConflictType.eChanged});
				if(!P3dJoint.CompareLists(fromJoint.PartTypes2, toJoint.PartTypes2))
					childConflicts.Add("PartTypes2", new Conflict() {Name = "PartTypes2", Type = ConflictType.eChanged});
				if(!P3dJoint.CompareLists(fromJoint.JointElements, toJoint.JointElements))
					childConflicts.Add("JointElements", new Conflict() {Name = "JointElements", Type = ConflictType.eChanged});
				if(!P3dJoint.CompareLists(fromJoint.FittingElements, toJoint.FittingElements))
					childConflicts.Add("FittingElements", new Conflict() {Name = "FittingElements", Type = ConflictType.eChanged});

				if(childConflicts.Count > 0)
				{
					diffs.ConnectorConflicts.Add(jointName, new ObjectConflict()
					{
						Name = jointName,
						Type = ConflictType.eChanged,
						Category = ConflictCategory.Joint,
						SourceObject = fromJoint,
						TargetObject = toJoint,
						ChildConflicts = childConflicts
					});
				}
			}
			if(!diffs.IgnoreDeleted)
			{
				foreach(P3dJoint toJoint in toConfig.Joints)
				{
					string jointName = toJoint.Name;
					if(fromConfig.Joints.Contains(jointName) == false)
					{
						diffs.ConnectorConflicts.Add(jointName, new ObjectConflict()
						{
							Name = jointName,
							Type = ConflictType.eDeleted,
							Category = ConflictCategory.Joint,
							TargetObject = toJoint
						});
					}
				}
			}
		}

		/// <summary>
		/// Applies selected connector conflicts to a freshly reloaded configuration and saves it to
		/// DefaultConnectorsConfig.xml in ProjectDirectory, but only when something was applied. A
		/// changed joint is marked fixed only when every child was either already fixed or applied
		/// in this pass.
		/// </summary>
		public virtual void MergeConnectionConfig(PipingProject tempPrj, ProjectDiffs diffs)
		{
			if(!SomethingSelected (diffs.ConnectorConflicts.Values))
				return;
			diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_JOINTS, 2);

			tempPrj.InitializeConnectionManager();
			P3dConnectorsConfiguration fromConfig = (tempPrj.ConnectionManager as ConnectionManager).Config;

			InitializeConnectionManager();
			P3dConnectorsConfiguration toConfig = (ConnectionManager as ConnectionManager).Config;

			if(fromConfig == null || toConfig == null)
				return;

			bool bApply = false;
			foreach(Conflict conflict in diffs.ConnectorConflicts.Values)
			{
				if(conflict.Fixed || conflict.Selected == false)
					continue;

				if (conflict.Name == sCompareConnectPipeToBendWithWeld)
				{
					using (diffs.NewLogger(conflict, 3))
					{
						toConfig.JointsConfiguration.ConnectPipeToBendWithWeld = fromConfig.JointsConfiguration.ConnectPipeToBendWithWeld;
						conflict.Fixed = true;
						bApply = true;
					}
					continue;
				}

				using (diffs.NewLogger(conflict, 3))
				{
					P3dJoint fromJoint = null;
					// indexJoint ends as the joint's position in the source list, or the source
					// count when it is not found.
					int indexJoint = 0;
					foreach(P3dJoint item in fromConfig.Joints)
					{
						if(item.Name == conflict.Name)
						{
							fromJoint = item;
							break;
						}
						++indexJoint;
					}

					switch(conflict.Type)
					{
					case ConflictType.eAdded:
						if(fromJoint == null)	continue;
						P3dJoint joint = new P3dJoint();
						joint.CopyFrom(fromJoint);
						// The copy is inserted at the source position, clamped to the target's
						// length: a joint at index 5 in the source goes to index 3 when the target
						// has only 3 joints.
						toConfig.Joints.Insert(indexJoint>toConfig.Joints.Count?toConfig.Joints.Count:indexJoint, joint);
						conflict.Fixed = true;
						bApply = true;
						break;
					case ConflictType.eChanged:
						if(fromJoint == null)	continue;
						if(toConfig.Joints.Contains(conflict.Name))
						{
							P3dJoint toJoint = toConfig.Joints[conflict.Name];

							bool bAllFixed = true;
							foreach(KeyValuePair<string, Conflict> kvp in conflict.ChildConflicts)
							{
								string name = kvp.Key;
								Conflict childConflict = kvp.Value;

								if(childConflict.Fixed)
									continue;
								if(!childConflict.Selected)
								{
									bAllFixed = false;
									continue;
								}

								bApply = true;
								childConflict.Fixed = true;
								if(name == "Description")
									toJoint.Description = fromJoint.Description;
								else if(name == "IsImperialMetric")
									toJoint.IsImperialMetric = fromJoint.IsImperialMetric;
								else if(name == "MatchCondition")
									toJoint.MatchCondition = fromJoint.MatchCondition;
								else if(name == "OptionalMatchCondition")
									toJoint.OptionalMatchCondition = fromJoint.OptionalMatchCondition;
								else if(name == "OffsetTolerance")
									toJoint.OffsetTolerance = fromJoint.OffsetTolerance;
								else if(name == "SlopeTolerance")
									toJoint.SlopeTolerance = fromJoint.SlopeTolerance;
								else if(name == "EndConditions1")
									toJoint.EndConditions1 = fromJoint.EndConditions1;
								else if(name == "EndConditions2")
									toJoint.EndConditions2 = fromJoint.EndConditions2;
								else if(name == "PartTypes1")
									toJoint.PartTypes1 = fromJoint.PartTypes1;
								else if(name == "PartTypes2")
									toJoint.PartTypes2 = fromJoint.PartTypes2;
								else if(name == "JointElements")
									toJoint.JointElements = fromJoint.JointElements;
								else if(name == "FittingElements")
									toJoint.FittingElements = fromJoint.FittingElements;
								else
								{
									// A child name not in the known list is left unfixed, which
									// also keeps the parent joint unfixed.
									childConflict.Fixed = false;
									bAllFixed = false;
								}
							}
							if(bAllFixed)
							{
								conflict.Fixed = true;
								continue;
							}
						}
						break;
					case ConflictType.eDeleted:
						if(toConfig.Joints.Contains(conflict.Name) && toConfig.Joints.Remove(conflict.Name))
						{
							conflict.Fixed = true;
							bApply = true;
						}
						break;
					}
				}
			}
			if(bApply)
			{
				string filename = Path.Combine(ProjectDirectory, "DefaultConnectorsConfig.xml");
				toConfig.ToXmlFile(filename);
			}
		}

		#endregion

		#region Coloring scheme

		/// <summary>
		/// Compares schemes by name. A scheme only in the other project is added with all settings
		/// as children. One in both gets a changed conflict when ColorBy, LayerBy, the supports
		/// layer template or any detailed color differs. Schemes missing in this project's
		/// comparison source are deleted unless deletions are ignored. A scheme whose four settings
		/// cannot all be read in the other project is skipped.
		/// </summary>
		public virtual void CompareColorSettings(PipingProject tempPrj, ProjectDiffs diffs)
		{
			StringCollection tmpSchemes = tempPrj.GetAllSchemes();
			StringCollection schemes = GetAllSchemes();

			foreach(string scheme in tmpSchemes)
			{
				string tempColorby = null;
				string tempLayerby = null;
				string tempPsLayerby = null;
				Hashtable tempColorSettings = new Hashtable();
				if(	tempPrj.GetColorByProp(scheme, ref tempColorby) && tempPrj.GetLayerByProp(scheme, ref tempLayerby)
					&& tempPrj.GetPipeSupportsLayerTemplateProp(scheme, ref tempPsLayerby)
					&& tempPrj.GetColorSettings(scheme, ref tempColorSettings))
				{
					PnPPicklist fromPickList = null;
					try
					{
						fromPickList = tempPrj.GetPickListValue(tempColorby);
					}
					catch
					{
						fromPickList = null;
					}

					// Each scheme conflict always carries these four children, starting as eNone;
					// only the ones found to differ are changed to added or changed below.
					ObjectConflict colorByConflict = new ObjectConflict()
					{
						Name = PipingProject.CL_COLORBY, 
						Type = ConflictType.eNone,
						Category = ConflictCategory.AutomationSchemeProperty,
						SourceObject = tempColorby,
					};
					ObjectConflict layerByConflict = new ObjectConflict()
					{
						Name = PipingProject.CL_LAYERBY, 
						Type = ConflictType.eNone,
						Category = ConflictCategory.AutomationSchemeProperty,
						SourceObject = tempLayerby,
					};
					ObjectConflict psLayerByConflict = new ObjectConflict()
					{
						Name = PipingProject.CL_PSLAYER, 
						Type = ConflictType.eNone,
						Category = ConflictCategory.AutomationSchemeProperty,
						SourceObject = tempPsLayerby,
					};
					ObjectConflict colorSettingConflicts = new ObjectConflict()
					{
						Name = PipingProject.TB_COLOR_SETTINGS, 
						Type = ConflictType.eNone,
						Category = ConflictCategory.ColorSettings,
						SourceObject = tempColorSettings
					};
					Dictionary<string, Conflict> childConflicts = new Dictionary<string, Conflict>();
					childConflicts.Add (PipingProject.CL_COLORBY, colorByConflict);
					childConflicts.Add (PipingProject.CL_LAYERBY, layerByConflict);
					childConflicts.Add (PipingProject.CL_PSLAYER, psLayerByConflict);
					childConflicts.Add (PipingProject.TB_COLOR_SETTINGS, colorSettingConflicts);
					// The color-by property's picklist is attached as a child so that
					// SelectDependenciesToMerge can select the matching picklist conflict.
					if (fromPickList != null)
						childConflicts.Add ("PnPPickListType", 
						                    new ObjectConflict()	{
							Name = "PnPPickListType", 
							Type = ConflictType.eNone,
							Category = ConflictCategory.PickList1020,
							SourceObject = fromPickList
						});

					//added layer color scheme
					if(!schemes.Contains(scheme))
					{
						colorByConflict.Type = ConflictType.eAdded;
						layerByConflict.Type = ConflictType.eAdded;
						psLayerByConflict.Type = ConflictType.eAdded;
						colorSettingConflicts.Type = ConflictType.eAdded;
						diffs.ColorSettingConflicts.Add(new Conflict() 
						                                { 
							Name = scheme, Type = ConflictType.eAdded, Category = ConflictCategory.ColorScheme,
							ChildConflicts = childConflicts
						});
						continue;
					}
					//changed color scheme
					{
						bool bIgnore = true;
						string currentColorby = null;
						string currentLayerby = null;
						string currentPsLayerby = null;					
						GetColorByProp(scheme, ref currentColorby);
						GetLayerByProp(scheme, ref currentLayerby);
						GetPipeSupportsLayerTemplateProp(scheme, ref currentPsLayerby);
						
						if(tempColorby != currentColorby)
						{
							bIgnore = false;
							colorByConflict.Type = ConflictType.eChanged;
							colorByConflict.TargetObject = currentColorby;
						}
						if(tempLayerby != currentLayerby)
						{
							bIgnore = false;
							layerByConflict.Type = ConflictType.eChanged;
							layerByConflict.TargetObject = currentLayerby;
						}
						if(tempPsLayerby != currentPsLayerby)
						{
							bIgnore = false;
							psLayerByConflict.Type = ConflictType.eChanged;
							psLayerByConflict.TargetObject = currentPsLayerby;
						}

						Hashtable currentColorSettings = new Hashtable();
						GetColorSettings(scheme, ref currentColorSettings);
						// When ColorBy differs, the detailed colors are keyed by different
						// property values, so the whole color set is marked added and will replace
						// this project's colors.
						if(tempColorby != currentColorby)
						{
							colorSettingConflicts.Type = ConflictType.eAdded;
							colorSettingConflicts.TargetObject = currentColorSettings;
							
						}
						else
						{
							Dictionary<string, Conflict> colorSettingChildConflicts = new Dictionary<string, Conflict>();
							foreach(DictionaryEntry entry in tempColorSettings)
							{
								string name = entry.Key.ToString();
								if(!currentColorSettings.ContainsKey(entry.Key))
								{
									colorSettingChildConflicts[name] = new ObjectConflict()
									{
										Name = name,
										Type = ConflictType.eAdded,
										Category = ConflictCategory.ColorSetting,
										SourceObject = entry.Value
									};
								}
								else if(entry.Value as Color != currentColorSettings[entry.Key] as Color)
								{
									colorSettingChildConflicts[name] = new ObjectConflict()
									{
										Name = name,
										Type = ConflictType.eChanged,
										Category = ConflictCategory.ColorSetting,
										SourceObject = entry.Value,
										TargetObject = currentColorSettings[entry.Key]
									};
								}
							}
							if(colorSettingChildConflicts.Count > 0)
							{
								bIgnore = false;
								colorSettingConflicts.Type = ConflictType.eChanged;
								colorSettingConflicts.ChildConflicts = colorSettingChildConflicts;
								colorSettingConflicts.TargetObject = currentColorSettings;
							}
						}

						if(!bIgnore)
						{
							diffs.ColorSettingConflicts.Add(new Conflict() 
							                                { 
								Name = scheme , Type = ConflictType.eChanged, Category = ConflictCategory.ColorScheme,
								ChildConflicts = childConflicts
							});
						}
					}
				}
			}
			if(!diffs.IgnoreDeleted)
			{
				foreach(string scheme in schemes)
				{
					if(!tmpSchemes.Contains(scheme))
					{
						diffs.ColorSettingConflicts.Add(new Conflict() 
						                                { 
							Name = scheme , Type = ConflictType.eDeleted, Category = ConflictCategory.ColorScheme
						});
					}
				}
			}
		}

		/// <summary>
		/// Applies selected color conflicts. Top-level object conflicts named after the global
		/// columns copy the current scheme, the automation flag or NeedUpdateAll from the other
		/// project. Scheme conflicts create the scheme when it was added, then apply each selected
		/// child. A scheme is marked fixed only when all selected children are fixed. Deleted
		/// schemes are removed with RemoveScheme.
		/// </summary>
		public virtual void MergeColorSettings(PipingProject tempPrj, ProjectDiffs diffs)
		{
			if(!SomethingSelected (diffs.ColorSettingConflicts))
				return;
			diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_COLORSETTINGS, 2);

			foreach(Conflict conflict in diffs.ColorSettingConflicts)
			{
				if(conflict.Fixed || conflict.Selected == false)
					continue;

				if(conflict is ObjectConflict)
				{
					using (diffs.NewLogger(conflict, 3))
					{
						if(conflict.Name == CL_CURRENT_SCHEME)
						{
							String strVal = null;
							if(tempPrj.GetCurrentAutomationScheme(ref strVal)						
								&& SetCurrentAutomationScheme(strVal))
							{
								conflict.Fixed = true;
							}
						}
						else if(conflict.Name == CL_AUTOMATE_LAYERANDCOLOR)
						{
							bool val = false;
							if(tempPrj.GetAutomateLayerAndColor(ref val)
								&& SetAutomateLayerAndColor(val))
							{
								conflict.Fixed = true;
							}
						}
						else if(conflict.Name == CL_NEEDUPDATEALL)
						{
							bool val = false;
							if(tempPrj.GetLayerColorNeedUpdateAll(ref val)
								&& SetLayerColorNeedUpdateAll(val))
							{
								conflict.Fixed = true;
							}
						}
					}
					continue;
				}

				switch(conflict.Type)
				{
				case ConflictType.eAdded:
				case ConflictType.eChanged:	
					diffs.WriteToLog(conflict, 3); // hack: conflicts logged before fix
					if(conflict.Type == ConflictType.eAdded)//added scheme for layerandcolor
					{
						// An added scheme is created with default assignments first, so the child
						// updates below have a row to change.
						if(!CreateColorLayerScheme(conflict.Name))
							continue;
					}

					bool bChildFixed = true;
					if(conflict.ChildConflicts != null)
					{
						foreach(Conflict subconflict in conflict.ChildConflicts.Values)
						{
							if(subconflict.Fixed || subconflict.Type == ConflictType.eNone) 
								continue;
							if(!subconflict.Selected)
							{
								bChildFixed = false;
								continue;
							}

							if(subconflict.Category == ConflictCategory.ColorSettings)
							{
								ObjectConflict objConflict = subconflict as ObjectConflict;
								if (objConflict != null)
								{
									bool bFixed = true;
									if(objConflict.Type == ConflictType.eAdded)	//added detailed color
									{
										using (diffs.NewLogger(subconflict, 4)) // hack: conflicts logged before fix
										{
											// An added color set replaces the scheme's colors: all
											// are cleared, then every source color is added back.
											if(ClearColorSettings(conflict.Name) == false)	//but we can clear scheme, and add the previous correct color later
												bFixed = false;
											else
											{
												foreach(DictionaryEntry entry in (objConflict.SourceObject as Hashtable))
												{
													if(AddColorSetting(conflict.Name, entry.Key as string, entry.Value as Color) == false)
														bFixed = false;
												}
											}
											if(bFixed)
											{
												subconflict.Fixed = true;
											}
											else
												bChildFixed = false; 
										}
									}
									else if(objConflict.ChildConflicts != null)
									{
										foreach(Conflict detailedconflict in objConflict.ChildConflicts.Values)
										{
											if(detailedconflict.Fixed)
												continue;
											if(!detailedconflict.Selected)
											{
												bFixed = false;
												continue;
											}
											using (diffs.NewLogger(detailedconflict, 4)) // hack: conflicts logged before fix
											{
												ObjectConflict subsubconflict = detailedconflict as ObjectConflict;
												if (subsubconflict != null)
												{
													if(subsubconflict.Type == ConflictType.eAdded)//added detailed color
													{
														if(AddColorSetting(conflict.Name, subsubconflict.Name, 
														                   subsubconflict.SourceObject as Color) == false)
															bFixed = false;
														else
														{
															detailedconflict.Fixed = true;
														}														
													}
													else if(subsubconflict.Type == ConflictType.eChanged)//changed detailed color
													{
														if(UpdateColorSetting(conflict.Name, subsubconflict.Name, 
														                      subsubconflict.SourceObject as Color) == false)
															bFixed = false;
														else
														{
															detailedconflict.Fixed = true;
														}
													}
												}
												else
													bChildFixed = false; 
											}
										}
									}
									if(bFixed)
									{
										subconflict.Fixed = true;
									}
									else
										bChildFixed = false; 
								}
								else
									bChildFixed = false;
							}
							else
							{
								using (diffs.NewLogger(subconflict, 4)) // hack: conflicts logged before fix
								{
									ObjectConflict objConflict = subconflict as ObjectConflict;
									if (objConflict != null)
									{
										if(objConflict.Name == CL_COLORBY)
										{
											// UpdateColorByProp clears the scheme's detailed
											// colors when the property changes, so the
											// color-settings child must be applied after this one
											// for its colors to remain.
											if(UpdateColorByProp(conflict.Name, objConflict.SourceObject as string) == false)
												bChildFixed = false;
											else
												subconflict.Fixed = true;
										}
										else if(objConflict.Name == CL_LAYERBY)
										{
											if(UpdateLayerByProp(conflict.Name, objConflict.SourceObject as string) == false)
												bChildFixed = false;
											else
												subconflict.Fixed = true;
										}
										else if(objConflict.Name == CL_PSLAYER)
										{
											if(UpdatePipeSupportsLayerTemplateProp(conflict.Name, objConflict.SourceObject as string) == false)
												bChildFixed = false;
											else
												subconflict.Fixed = true;
										}
									}
									else
										bChildFixed = false;
								}
							}
						}
					}
					// A scheme with any unselected or failed child stays unfixed so it can be
					// merged again.
					if(!bChildFixed)
						continue;
					conflict.Fixed = true;
					break;

				case ConflictType.eDeleted:
					using (diffs.NewLogger(conflict, 3))
					{
						if(RemoveScheme(conflict.Name))
						{
							conflict.Fixed = true;
						}
					}
					break;
				}
			}
		}

		#endregion

		#region equipment template

		/// <summary>
		/// Pairs .peqs files by exact file name and compares their contents; files only in the
		/// other project are added, differing ones changed, and files only here deleted unless
		/// diffs ignore deletions.
		/// </summary>
		public virtual void CompareEquipmentTemplates(PipingProject tempPrj, ProjectDiffs diffs)
		{
			FileInfo[] fromTemplateInfos = tempPrj.EquipmentTemplateFileInfo;
			FileInfo[] toTemplateInfos = this.EquipmentTemplateFileInfo;

			foreach(FileInfo fromInfo in fromTemplateInfos)
			{
				//added equipment template
				string name = fromInfo.Name;
				string fromFilePath = fromInfo.FullName;
				FileInfo toInfo = toTemplateInfos.FirstOrDefault(x => x.Name == name);
				if (toInfo == null)
				{
					diffs.EquipmentTemplateConflicts.Add (name, new FileConflict()
					                                      {
						Name = name , Type = ConflictType.eAdded, Category = ConflictCategory.EquipmentTemplate,
						SourceName = fromFilePath
					});
				}
				else
				{
					string toFilePath = toInfo.FullName;
					if (Project.CompareFiles(fromFilePath, toFilePath) == false)
					{
						diffs.EquipmentTemplateConflicts.Add (name, new FileConflict()
						                                      {
							Name = name , Type = ConflictType.eChanged, Category = ConflictCategory.EquipmentTemplate,
							SourceName = fromFilePath, TargetName = toFilePath
						});
					}
				}
			}
			if(!diffs.IgnoreDeleted)
			{
				foreach(FileInfo toInfo in toTemplateInfos)
				{
					string name = toInfo.Name;
					if(fromTemplateInfos.FirstOrDefault(x => x.Name == name) == null)
					{
						diffs.EquipmentTemplateConflicts.Add (name, new FileConflict()
						                                      {
							Name = name , Type = ConflictType.eDeleted, Category = ConflictCategory.EquipmentTemplate,
							TargetName = toInfo.FullName
						});
					}
				}
			}
		}

		/// <summary>
		/// Copies added or changed templates from the other project's snapshot directory into this
		/// one and deletes removed ones; a conflict is fixed only when its file operation succeeds.
		/// </summary>
		public virtual void MergeEquipmentTemplates(PipingProject tempPrj, ProjectDiffs diffs)
		{
			if(!SomethingSelected (diffs.EquipmentTemplateConflicts.Values))
				return;
			diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_EQUIPMENTTEMPLATES, 2);

			string fromDir = tempPrj.EquipmentSnapshotDirectory;
			string toDir = EquipmentSnapshotDirectory;

			foreach(Conflict conflict in diffs.EquipmentTemplateConflicts.Values)
			{
				if(conflict.Fixed || conflict.Selected == false)
					continue;
				using (diffs.NewLogger(conflict, 3))
				{
					string fromFile = Path.Combine(fromDir, conflict.Name);
					string toFile = Path.Combine(toDir, conflict.Name);
					switch(conflict.Type)
					{
					case ConflictType.eAdded:
					case ConflictType.eChanged:
						if(File.Exists(fromFile) == false)
							continue;
						if(Project.CopyFile(fromFile, toFile) == false)
							continue;
						conflict.Fixed = true;
						break;
					case ConflictType.eDeleted:
						if(Project.DeleteFile(toFile))
						{
							conflict.Fixed = true;
						}
						break;
					}
				}
			}
		}
		#endregion

		#region compare support files
		
		/// <summary>
		/// Compares the drawing template, the files in s_SupportFiles inside each project
		/// directory, and the pipe bend config. Pipe bend files are compared only when both
		/// projects use the same file name. A file absent in the other project is a deletion unless
		/// deletions are ignored, one absent here is an addition, and differing contents are a
		/// change.
		/// </summary>
		public virtual void CompareSupportFiles(PipingProject tempPrj, ProjectDiffs diffs)
		{
			Conflict drwDwt = CompareDwt(tempPrj);
			if(drwDwt != null)
			{
				diffs.SupportFileConflicts.Add(drwDwt.Name, drwDwt);
			}

			string tmpDir = tempPrj.ProjectDirectory;
			string annoDir = ProjectDirectory;
			{
				foreach(string file in s_SupportFiles)
				{
					string tmpInfo = Path.Combine(tmpDir, file);
					string annoInfo = Path.Combine(annoDir, file);

					if(!File.Exists(tmpInfo))
					{
						if(!diffs.IgnoreDeleted && File.Exists(annoInfo))
						{
							diffs.SupportFileConflicts.Add (file, new FileConflict()
							                                {	Name = file, 
								Type = ConflictType.eDeleted, 
								TargetName = annoInfo,
								Category = ConflictCategory.SupportFile
							});
						}
						continue;
					}
					else if(!File.Exists(annoInfo))
					{
						diffs.SupportFileConflicts.Add (file, new FileConflict()
						                                {	Name = file, 
							Type = ConflictType.eAdded, 
							SourceName = tmpInfo,
							Category = ConflictCategory.SupportFile
						});
						continue;
					}
					else if(!Project.CompareFiles(tmpInfo, annoInfo))
					{
						diffs.SupportFileConflicts.Add (file, new FileConflict()
						                                {
							Name = file, 
							Type = ConflictType.eChanged, 
							SourceName = tmpInfo,
							TargetName = annoInfo,
							Category = ConflictCategory.SupportFile
						});
						continue;
					}
				}
			}
			{
				string tmpInfo = tempPrj.PipeBendConfigFile;
				string fileName = Path.GetFileName(tmpInfo);
				string annoInfo = PipeBendConfigFile;
				if(File.Exists(tmpInfo))
				{
					if(fileName == Path.GetFileName(annoInfo))
					{
						if(!File.Exists(annoInfo))
						{
							diffs.SupportFileConflicts.Add (fileName, new FileConflict()
							                                {	Name = fileName, 
								Type = ConflictType.eAdded, 
								SourceName = tmpInfo,
							});
						}
						else if(!Project.CompareFiles(tmpInfo, annoInfo))
						{
							diffs.SupportFileConflicts.Add (fileName, new FileConflict()
							                                {
								Name = fileName, 
								Type = ConflictType.eChanged, 
								SourceName = tmpInfo,
								TargetName = annoInfo,
								Category = ConflictCategory.SupportFile
							});
						}
					}
				}
				else if(!diffs.IgnoreDeleted && File.Exists(annoInfo))
				{
					diffs.SupportFileConflicts.Add(fileName, new FileConflict()
					                               {	Name = fileName, 
						Type = ConflictType.eDeleted, 
						TargetName = annoInfo,
						Category = ConflictCategory.SupportFile
					});
				}
			}
		}

		/// <summary>
		/// merge support file conflicts
		/// </summary>
		public virtual void MergeSupportFiles(PipingProject tempPrj, ProjectDiffs diffs)
		{
			// Merges the drawing template first, then copies or deletes the other support files.
			if(!SomethingSelected (diffs.SupportFileConflicts.Values))
				return;
			diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_SUPPORTFILES, 2);

			MergeDwt(tempPrj, diffs, diffs.SupportFileConflicts.Values);

			string tmpDir = tempPrj.ProjectDirectory;
			string annoDir = ProjectDirectory;
			string tmpPipeBendFile = tempPrj.PipeBendConfigFile;

			foreach(Conflict conflict in diffs.SupportFileConflicts.Values)
			{
				if(conflict.Fixed || conflict.Selected == false)
					continue;
				using (diffs.NewLogger(conflict, 3))
				{
					// A conflict named like the other project's pipe bend file is resolved through
					// each project's PipeBendConfigFile path instead of the project directory.
					bool bPipeBendFile = (conflict.Name == Path.GetFileName(tmpPipeBendFile));
					string fromFile = bPipeBendFile ? tmpPipeBendFile : Path.Combine(tmpDir, conflict.Name);
					string toFile = bPipeBendFile ? PipeBendConfigFile : Path.Combine(annoDir, conflict.Name);

					switch(conflict.Type)
					{
					case ConflictType.eAdded:
					case ConflictType.eChanged:
						if(File.Exists(fromFile) == false)
							continue;
						if(Project.CopyFile(fromFile, toFile) == false)
							continue;
						conflict.Fixed = true;
						break;
					case ConflictType.eDeleted:
						if(Project.DeleteFile(toFile))
						{
							conflict.Fixed = true;
						}
						break;
					}
				}
			}
		}

		#endregion

		#region compare specs
		/// <summary>
		/// Pairs specs by SpecName, ignoring case. Specs only in the other project are added. Specs
		/// in both are changed when either the spec file or its data file differs. Specs only here
		/// are deleted unless deletions are ignored. Specs whose workspace path cannot be resolved
		/// on either side are skipped.
		/// </summary>
		public virtual void CompareSpecs(PipingProject tempPrj, ProjectDiffs diffs)
		{
			List<PnPProjectItem> fromSpecs = tempPrj.GetSpecs ();
			List<PnPProjectItem> toSpecs = this.GetSpecs ();
			foreach(PnPProjectItem fromItem in fromSpecs)
			{
				string name = (fromItem as PnPProjectSpecItem).SpecName;

				PnPProjectItem toItem = toSpecs.FirstOrDefault(x => (string.Compare((x as PnPProjectSpecItem).SpecName, 
					name, true) == 0));
				//added spec
				if(toItem == null)
				{
					diffs.SpecConflicts.Add(name, new FileConflict()
					                        {
						Name = name, 
						Type = ConflictType.eAdded,
						Category = ConflictCategory.SpecFile,
						SourceName = fromItem.Name
					});
					continue;
				}


				string fromSpec = tempPrj.GetResolvedWorkspaceFilePath((fromItem as PnPProjectSpecItem), true, false);
				if(string.IsNullOrEmpty (fromSpec))	
					continue;
				string fromData = Path.ChangeExtension(fromSpec, PipePartSpecification.DataFileExtension);

				string toSpec = GetResolvedWorkspaceFilePath((toItem as PnPProjectSpecItem), true, false);
				if(string.IsNullOrEmpty (toSpec))	
					continue;
				string toData = Path.ChangeExtension(toSpec, PipePartSpecification.DataFileExtension);
						
				//changed spec
				if(Project.CompareFiles(fromSpec, toSpec) == false
				   || Project.CompareFiles(fromData, toData) == false)
				{
					diffs.SpecConflicts.Add(name, new FileConflict()
					                        {
						Name = name, 
						Type = ConflictType.eChanged,
						Category = ConflictCategory.SpecFile,
						SourceName = fromSpec,
						TargetName = toSpec
					});
					continue;
				}
			}
			if(!diffs.IgnoreDeleted)
			{
				foreach(PnPProjectItem toItem in toSpecs)
				{
					string name = (toItem as PnPProjectSpecItem).SpecName;

					PnPProjectItem fromItem = fromSpecs.FirstOrDefault(x => (string.Compare((x as PnPProjectSpecItem).SpecName, 
						name, true) == 0));

					if(fromItem == null)
					{
						diffs.SpecConflicts.Add(name, new FileConflict()
						                        {
							Name = name, 
							Type = ConflictType.eDeleted,
							Category = ConflictCategory.SpecFile,
							TargetName = toItem.Name
						});
					}
				}
			}
		}

		/// <summary>
		/// Applies selected spec conflicts. An added spec has both files copied into
		/// SpecSheetsDirectory, is registered, and is checked in when a non-Default document server
		/// is in use. A changed spec is checked out when needed, its files are overwritten and it
		/// is checked in again. A deleted spec is removed from the server when not checked out,
		/// then removed from the project. Any failed step leaves the conflict unfixed.
		/// </summary>
		public virtual void MergeSpecs(PipingProject tempPrj, ProjectDiffs diffs)
		{
			if(!SomethingSelected (diffs.SpecConflicts.Values))
				return;
			diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_SPECS, 2);

			string toDir = SpecSheetsDirectory;
			
			PnPSyncConflicts conflicts = null;
			PnPSyncConflicts conflicts1 = null;
			PnPSyncConflicts conflicts2 = null;

			SpecManager specManager = SpecManager.GetSpecManager();

			foreach(Conflict conflict in diffs.SpecConflicts.Values)
			{
				if(conflict.Fixed || conflict.Selected == false)
					continue;
				using (diffs.NewLogger(conflict, 3))
				{
					switch(conflict.Type)
					{
					case ConflictType.eAdded:
					case ConflictType.eChanged:
						PnPProjectSpecItem fromItem = tempPrj.FindSpec (conflict.Name);
						if(fromItem == null)
							continue;
						string fromFile = tempPrj.GetResolvedWorkspaceFilePath (fromItem, true, false);
						if(string.IsNullOrEmpty (fromFile))
							continue;
						string fromData = Path.ChangeExtension(fromFile, 
							PipePartSpecification.DataFileExtension);

						if(conflict.Type == ConflictType.eAdded)
						{
							string toFile = Path.Combine(toDir, Path.GetFileName(fromFile));
							string toData  = Path.Combine(toDir, Path.GetFileName(fromData));
							if(Project.CopyFile(fromFile, toFile) == false)
								continue;
							if(Project.CopyFile(fromData, toData) == false)
								continue;

							Tuple<string, int> ret = AddPnPSpecFileHelper(toFile, null, conflict.Name, true, true);

							if (ret.Item2 > 0)
							{
								DocumentServer srv = OwnerPlantProject.DocumentService;
								if (srv != null && 
								    string.CompareOrdinal(srv.Name, "Default") != 0)
								{
									PnPProjectSpecItem added = GetSpecItem(ret.Item2);
									try
									{
										srv.CheckIn(added, string.Empty, false, null, null, ref conflicts);
									}
									catch
									{
										continue;
									}
								}
								conflict.Fixed = true;
							}			
							// Added specs stop here, fixed only when registration returned a
							// positive row id and any check-in succeeded.
							continue;
						}

						PnPProjectSpecItem toItem = FindSpec (conflict.Name);
						if(toItem == null)	
							continue;

						bool bCheckedOut = false;
						DocumentServer srv1 = OwnerPlantProject.DocumentService;
						if(srv1 != null && string.CompareOrdinal(srv1.Name, "Default") != 0 && srv1.IsUnderDocumentControl(toItem))
						{
							try
							{
								if(srv1.GetDocFile(toItem).CheckedOut == false)
								{
									srv1.CheckOut(toItem, string.Empty, false, null, ref conflicts1);
									bCheckedOut = true;
								}
								else if(!srv1.CheckedOutByMe(toItem))	//checked out by others
								{
									// A spec checked out by someone else is skipped, leaving its
									// conflict unfixed.
									continue;
								}
							}
							catch
							{
								continue;
							}
						}
						
						string toPath = GetResolvedWorkspaceFilePath (toItem, true, false);
						if(string.IsNullOrEmpty (toPath))	
							continue;
						string toDataPath = Path.ChangeExtension(toPath, PipePartSpecification.DataFileExtension);

						// The named spec is released from the spec manager before its files are
						// overwritten.
						if(specManager != null)
							specManager.ReleaseSpec(conflict.Name);

						if(Project.CopyFile(fromFile, toPath) == false)
							continue;
						if(Project.CopyFile(fromData, toDataPath) == false)
							continue;
						if(bCheckedOut)
						{
							try
							{
								srv1.CheckIn(toItem, string.Empty, false, null, null, ref conflicts2);
							}
							catch
							{
								continue;
							}
						}
						
						conflict.Fixed = true;
						continue;
					case ConflictType.eDeleted:
						PnPProjectSpecItem specItem = FindSpec (conflict.Name);
						if (specItem == null)
							continue;

						DocumentServer svr = OwnerPlantProject.DocumentService;
						if(svr != null && 
						   string.CompareOrdinal(svr.Name, "Default") != 0 &&
						   svr.IsUnderDocumentControl(specItem))
						{
							try
							{
								// A spec checked out by the current user is not removed from the
								// server but is still removed from the project below.
								if(svr.GetDocFile(specItem).CheckedOut)
								{
									if(!svr.CheckedOutByMe(specItem))
										continue;
								}
								else
									svr.RemoveProjectItem (specItem);
							}
							catch
							{
								continue;
							}
						}
						if(RemoveSpecFile (specItem.Id))
						{
							conflict.Fixed = true;
						}
						continue;
					}
				}
			}
		}

		#endregion

		#region Dependencies
		/// <summary>
		/// Selecting a scheme whose ColorBy change is itself selected also selects the other
		/// project's picklist conflict, with all its children, for the property that drives the
		/// colors. This way the picklist values the new colors refer to are merged along with them.
		/// </summary>
		public override void SelectDependenciesToMerge(ProjectDiffs diffs)
		{
			base.SelectDependenciesToMerge (diffs);

			//pipetype picklist
			foreach(Conflict cs in diffs.ColorSettingConflicts)
			{
				if (cs.Fixed || cs.Selected == false)
					continue;
				if(cs.ChildConflicts == null || cs.ChildConflicts.ContainsKey(PipingProject.CL_COLORBY) == false)
					continue;
				Conflict cbp = cs.ChildConflicts[PipingProject.CL_COLORBY];
				if(cbp.Fixed || cbp.Selected == false)
					continue ;
				if(cs.ChildConflicts.ContainsKey("PnPPickListType") == false)
					continue;
				ObjectConflict objConflict = cs.ChildConflicts["PnPPickListType"] as ObjectConflict;
				if (objConflict != null)
				{
					PnPPicklist picklist = objConflict.SourceObject as PnPPicklist;
					if(picklist != null && diffs.PiklistConflicts.ContainsKey(picklist.Name))
					{
						Conflict c = diffs.PiklistConflicts[picklist.Name];
						c.Selected = true;
						if(c.ChildConflicts != null)
						{
							foreach(Conflict cc in c.ChildConflicts.Values)
							{
								cc.Selected = true;
							}
						}
					}
				}
			}
		}
		#endregion
		#endregion
	}
	#endregion
}
#pragma warning restore CA1416
