// Stand-in for the plant-design CAD host's API: the base class of a project part (ProjectManager.Project).
// A project is its project XML file (this XmlDocument) and its database (the data cache file). Files and
// folders are kept in the XML under ProjectFiles/<name>/@relativeFileName and
// ProjectDirectories/<name>/@relativeDirectoryName, relative to the folder of the project XML file; project
// variables and properties under ProjectVariables and ProjectProperties.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.PnPCommonDbx;
using Autodesk.ProcessPower.ProjectManager.SchemaData;
using Autodesk.ProcessPower.SyncExtension;

namespace Autodesk.ProcessPower.ProjectManager
{
    public partial class Project : XmlDocument
    {
        public const string GENERALCATEGORY = "General";
        public const string PROJECTSTANDARDCOLUMN = "ProjectStandard";

        public enum CompressAuditError { eAuditSuccessful = 0, None = 0, eTableMissing = 1 }

        protected DataLinksManager m_dataLinkManager;
        private string m_xmlFile;
        private byte[] m_xmlContent;
        private bool m_loaded;
        private readonly List<Tuple<int, string, PnPRowIdArray>> m_acquisitions = new List<Tuple<int, string, PnPRowIdArray>>();

        public event EventHandler<PnPProjectAuditionEventArgs> AuditEventOccurred;
        public event EventHandler<ProjectErrorOccurredEventArgs> ErrorOccurred;

        public DataLinksManager DataLinksManager { get { return m_dataLinkManager; } }
        public PlantProject OwnerPlantProject { get; set; }
        public string ProjectXmlFile { get { return m_xmlFile; } }
        public DataGridPersistNode ProjectClassPropertyOrder { get; protected set; }
        public PnPPicklistCollection Picklists { get { return new PnPPicklistCollection(this); } }

        /// <summary>The external acquisition updates asked of the host: drawing id, table and rows (null: all).</summary>
        public IList<Tuple<int, string, PnPRowIdArray>> ExternalAcquisitions { get { return m_acquisitions; } }

        #region project XML

        private string XmlDirectory { get { return Path.GetDirectoryName(m_xmlFile); } }

        private XmlElement Child(XmlElement parent, string name, bool create)
        {
            XmlElement element = parent[name];
            if (element == null && create)
                element = (XmlElement)parent.AppendChild(CreateElement(name));
            return element;
        }

        private string ResolvePath(string xpath, string attribute)
        {
            XmlElement element = DocumentElement.SelectSingleNode(xpath) as XmlElement;
            string relative = element == null ? null : element.GetAttribute(attribute);
            return string.IsNullOrEmpty(relative) ? null : Path.GetFullPath(Path.Combine(XmlDirectory, relative));
        }

        private void StorePath(string section, string name, string attribute, string value)
        {
            XmlElement element = Child(Child(DocumentElement, section, true), name, true);
            if (string.IsNullOrEmpty(value))
                element.ParentNode.RemoveChild(element);
            else
                element.SetAttribute(attribute, Path.IsPathRooted(value) ? FileHelper.RelativePathTo(XmlDirectory, value) : value);
        }

        private string Text(string name)
        {
            XmlElement element = DocumentElement[name];
            return element == null ? null : element.InnerText;
        }

        private void SetText(string name, string value)
        {
            Child(DocumentElement, name, true).InnerText = value ?? string.Empty;
        }

        private XmlElement Keyed(string section, string element, string name, string category, bool create)
        {
            XmlElement parent = Child(DocumentElement, section, create);
            if (parent == null)
                return null;
            foreach (XmlElement e in parent.GetElementsByTagName(element))
            {
                if (e.GetAttribute("Name") == name && (category == null || e.GetAttribute("Category") == category))
                    return e;
            }
            if (!create)
                return null;
            XmlElement added = (XmlElement)parent.AppendChild(CreateElement(element));
            added.SetAttribute("Name", name);
            if (category != null)
                added.SetAttribute("Category", category);
            return added;
        }

        protected string getProjectFile(string xpath) { return ResolvePath(xpath, "relativeFileName"); }
        protected void setProjectFile(string name, string value) { StorePath("ProjectFiles", name, "relativeFileName", value); }
        protected string getProjectDirectory(string xpath) { return ResolvePath(xpath, "relativeDirectoryName"); }
        protected void setProjectDirectory(string name, string value) { StorePath("ProjectDirectories", name, "relativeDirectoryName", value); }

        protected string getProjectDirectoryRelative(string xpath)
        {
            XmlElement element = DocumentElement.SelectSingleNode(xpath) as XmlElement;
            return element == null ? null : element.GetAttribute("relativeDirectoryName");
        }

        /// <summary>Reloads the project XML when its file differs from what this project read or wrote.</summary>
        protected void assertLatestXmlState()
        {
            if (m_xmlFile == null || !File.Exists(m_xmlFile) || File.ReadAllBytes(m_xmlFile).SequenceEqual(m_xmlContent))
                return;
            LoadXmlFile(m_xmlFile);
            ClearProjectSupportFilesCache();
        }

        private void LoadXmlFile(string file)
        {
            Load(file);
            m_xmlFile = Path.GetFullPath(file);
            m_xmlContent = File.ReadAllBytes(m_xmlFile);
        }

        public string ProjectName { get { return Text("ProjectName"); } set { SetText("ProjectName", value); } }
        public string ProjectDescription { get { return Text("ProjectDescription"); } set { SetText("ProjectDescription", value); } }

        public string ProjectDirectory
        {
            get { return getProjectDirectory("ProjectDirectories/ProjectDirectory") ?? XmlDirectory; }
            set { setProjectDirectory("ProjectDirectory", value); }
        }

        public string ProjectDwgDirectory
        {
            get { return getProjectDirectory("ProjectDirectories/ProjectDwgDirectory"); }
            set { setProjectDirectory("ProjectDwgDirectory", value); }
        }

        public string ToolPaletteDirectory
        {
            get { return getProjectDirectory("ProjectDirectories/ToolPaletteDirectory"); }
            set { setProjectDirectory("ToolPaletteDirectory", value); }
        }

        public string SpecSheetsDirectory { get { return getProjectDirectory("ProjectDirectories/SpecSheetsDirectory"); } }

        public string DataCacheFile
        {
            get { return getProjectFile("ProjectFiles/DataCacheFile"); }
            set { setProjectFile("DataCacheFile", value); }
        }

        public virtual string SymbolAndStyleCacheFile
        {
            get { return getProjectFile("ProjectFiles/SymbolAndStyleCacheFile"); }
            set { setProjectFile("SymbolAndStyleCacheFile", value); }
        }

        public bool GetProjectVariable(string name, ref string value)
        {
            XmlElement e = Keyed("ProjectVariables", "Variable", name, null, false);
            if (e == null)
                return false;
            value = e.InnerText;
            return true;
        }

        public bool SetProjectVariable(string name, string value)
        {
            Keyed("ProjectVariables", "Variable", name, null, true).InnerText = value ?? string.Empty;
            return true;
        }

        public string GetProjectPropertyValue(ProjectProperty prp)
        {
            XmlElement e = Keyed("ProjectProperties", "Property", prp.Name, prp.Category, false);
            return e == null ? string.Empty : e.InnerText;
        }

        public bool SetProjectPropertyValue(ProjectProperty prp, string value)
        {
            Keyed("ProjectProperties", "Property", prp.Name, prp.Category, true).InnerText = value ?? string.Empty;
            return true;
        }

        public virtual ProjectUnitsType ProjectUnitsType
        {
            get
            {
                ProjectUnitsType units;
                return Enum.TryParse(GetProjectPropertyValue(new ProjectProperty(GENERALCATEGORY, PROJECTSTANDARDCOLUMN)), out units) ? units : ProjectUnitsType.eNone;
            }
            set { SetProjectPropertyValue(new ProjectProperty(GENERALCATEGORY, PROJECTSTANDARDCOLUMN), value.ToString()); }
        }

        #endregion

        #region create, open, save, close

        public bool InitializeNewContent(string projectXmlFile)
        {
            LoadXmlFile(projectXmlFile);
            m_loaded = true;
            return true;
        }

        /// <summary>Host side: opens a saved project from its project XML file.</summary>
        public bool Open(string projectXmlFile)
        {
            LoadXmlFile(projectXmlFile);
            return LoadContent(true);
        }

        protected virtual bool LoadContent(bool bFullload)
        {
            string cache = DataCacheFile;
            if (cache == null || !File.Exists(cache))
                return false;
            AttachDataLinksManager(new DataLinksManager(PnPDatabase.Load(cache)));
            m_loaded = true;
            return true;
        }

        private void AttachDataLinksManager(DataLinksManager dlm)
        {
            m_dataLinkManager = dlm;
            dlm.TagRegistryEventOccurred += TagRegistryEventHandler;
            if (OwnerPlantProject != null && DataCacheFile != null && !OwnerPlantProject.DataLinksManagers.Contains(DataCacheFile))
                OwnerPlantProject.DataLinksManagers.Add(DataCacheFile);
        }

        public virtual void InitializeWithDataLinksManager(DataLinksManager dlm)
        {
            AttachDataLinksManager(dlm);
        }

        public bool Isloaded() { return m_loaded; }

        /// <summary>Gives a new project a database copied from its template's (the part's own metadata tables
        /// without rows: the part copies those itself), the template's symbol and style drawing and the folders
        /// that its project XML names.</summary>
        protected static void CreateCommonProject(string projectFolder, Project newPrj, PnPDatabaseLink dbLink, Project templatePrj)
        {
            PnPDatabase db = PnPDatabase.CopyOf(templatePrj.DataLinksManager.GetPnPDatabase(), newPrj.MetadataTables);
            string pss = templatePrj.SymbolAndStyleCacheFile;
            string newPss = newPrj.SymbolAndStyleCacheFile;
            if (pss != null && newPss != null && File.Exists(pss) && Path.GetFullPath(pss) != Path.GetFullPath(newPss))
                File.Copy(pss, newPss, true);
            foreach (XmlElement dir in newPrj.DocumentElement.SelectNodes("ProjectDirectories/*[@relativeDirectoryName != '']"))
                Directory.CreateDirectory(newPrj.getProjectDirectory("ProjectDirectories/" + dir.Name));
            newPrj.InitializeWithDataLinksManager(new DataLinksManager(db));
        }

        public bool Save()
        {
            Save(m_xmlFile);
            m_xmlContent = File.ReadAllBytes(m_xmlFile);
            if (m_dataLinkManager != null && DataCacheFile != null)
                m_dataLinkManager.GetPnPDatabase().Save(DataCacheFile);
            return true;
        }

        public virtual void Close()
        {
            if (m_dataLinkManager != null)
            {
                m_dataLinkManager.TagRegistryEventOccurred -= TagRegistryEventHandler;
                if (OwnerPlantProject != null)
                    OwnerPlantProject.DataLinksManagers.Remove(DataCacheFile);
            }
            m_dataLinkManager = null;
            m_loaded = false;
        }

        public virtual void ClearProjectSupportFilesCache()
        {
        }

        protected virtual void LoadDefaultColumnOrder()
        {
        }

        /// <summary>The entry for a class in the default column order, as asked for the given mode.</summary>
        public virtual DataGridPersistNode GetDefaultPropertyOrder(string modeId, string node)
        {
            DataGridPersistNode found = ProjectClassPropertyOrder == null ? null : ProjectClassPropertyOrder.Children.FirstOrDefault(c => c.Name == node);
            return found == null ? null : new DataGridPersistNode { Name = found.Name, Mode = modeId };
        }

        #endregion

        #region project items

        private PnPTable ItemsTable
        {
            get { return m_dataLinkManager.GetPnPDatabase().Tables[DataLinksManager.ProjectItemsTable]; }
        }

        private PnPProjectItem MakeItem(PnPRow row)
        {
            switch (row["Type"] as string)
            {
                case "FOLDER": return new PnPProjectFolder(this, row);
                case "SPEC": return new PnPProjectSpecItem(this, row);
                default: return new PnPProjectDrawing(this, row);
            }
        }

        internal List<PnPProjectItem> AllProjectItems()
        {
            PnPTable table = ItemsTable;
            return table == null ? new List<PnPProjectItem>() : table.Select().Select(MakeItem).ToList();
        }

        /// <summary>The project's files (drawings and spec sheets).</summary>
        public List<PnPProjectItem> ProjectItems
        {
            get { return AllProjectItems().Where(i => i is PnPProjectFile).ToList(); }
        }

        public List<PnPProjectItem> GetProjectItemsByType(string type)
        {
            return ItemsTable.Select().Where(r => string.Equals(r["Type"] as string, type, StringComparison.OrdinalIgnoreCase)).Select(MakeItem).ToList();
        }

        public PnPProjectItem FindProjectItem(string guid)
        {
            return AllProjectItems().FirstOrDefault(i => string.Equals(i.Guid, guid, StringComparison.OrdinalIgnoreCase));
        }

        public PnPProjectItem FindProjectItem(int rowId)
        {
            PnPRow row = m_dataLinkManager.GetPnPDatabase().GetRow(rowId);
            return row == null || row.TableName != DataLinksManager.ProjectItemsTable ? null : MakeItem(row);
        }

        public PnPProjectItem GetProjectItem(string guid) { return FindProjectItem(guid); }

        public void SetItemParent(int rowId, string parentGuid, bool notify)
        {
            m_dataLinkManager.GetPnPDatabase().GetRow(rowId)["ParentGuid"] = parentGuid;
        }

        public string GetResolvedWorkspaceFilePath(PnPProjectFile item, bool resolveLocal, bool checkExists) { return item.ResolvedFilePath; }
        public string GetLocalResolvedFilePath(PnPProjectFile item) { return item.ResolvedFilePath; }

        public IEnumerable<PnPProjectDrawing> GetPnPDrawingFiles() { return AllProjectItems().OfType<PnPProjectDrawing>(); }

        public virtual List<PnPProjectFile> ProjectFiles
        {
            get { return GetPnPDrawingFiles().Cast<PnPProjectFile>().ToList(); }
        }

        public virtual StringCollection GetSpecNames() { return new StringCollection(); }
        public virtual string GetSpecFileName(string name) { return string.Empty; }

        public virtual string GetFingerprintGuid(string sFile, string sTitle, ref bool bSameFileAlreadyExists, ref PnPSyncConflicts conflicts)
        {
            return GetFingerprintGuid(sFile, sTitle, null, ref bSameFileAlreadyExists, ref conflicts);
        }

        /// <summary>The GUID of the project drawing for the file, adding the drawing to the project (in the given folder) when it is new.</summary>
        public string GetFingerprintGuid(string sFile, string sTitle, string subFolder, ref bool bSameFileAlreadyExists, ref PnPSyncConflicts conflicts)
        {
            string file = Path.GetFullPath(sFile);
            PnPProjectDrawing existing = GetPnPDrawingFiles().FirstOrDefault(d => string.Equals(d.ResolvedFilePath, file, StringComparison.OrdinalIgnoreCase));
            bSameFileAlreadyExists = existing != null;
            if (existing != null)
                return existing.Guid;

            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
            string parentGuid = null;
            if (!string.IsNullOrEmpty(subFolder))
            {
                PnPProjectItem folder = AllProjectItems().FirstOrDefault(i => i is PnPProjectFolder && i.ParentGuid == null && i.Name == subFolder);
                parentGuid = folder != null ? folder.Guid : FindProjectItem(m_dataLinkManager.CreateItem("FOLDER", subFolder)).Guid;
            }
            PnPProjectFile item = (PnPProjectFile)FindProjectItem(m_dataLinkManager.CreateItem("DWG", Path.GetFileName(file)));
            item.RelativeFileName = FileHelper.RelativePathTo(XmlDirectory, file);
            item.AbsoluteFileName = file;
            item.UniversalFileName = Autodesk.ProcessPower.Common.ShareCollection.PathToUnc(file);
            item.Title = sTitle;
            PnPRow row = db.GetRow(item.Id);
            item.UpdateRow(row);
            row["ParentGuid"] = parentGuid;
            db.AcceptChanges(new PnPRowIdArray(new[] { item.Id }));
            return item.Guid;
        }

        #endregion

        #region audit, acquisition, hints, tags, events

        public virtual CompressAuditError Audit() { return AuditAcquisition(); }

        protected virtual CompressAuditError AuditAcquisition() { return CompressAuditError.eAuditSuccessful; }

        /// <summary>Checks that each table with an acquisition-mode column is in the database.</summary>
        protected CompressAuditError AuditAcquisitionModeColumn(string[] types)
        {
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
            return types.All(t => db.Tables.Contains(t)) ? CompressAuditError.eAuditSuccessful : CompressAuditError.eTableMissing;
        }

        public virtual bool UpdateExternalAcquisitionValues(Database dwg, StringCollection tblNames)
        {
            int dwgId = m_dataLinkManager.GetDrawingId(dwg);
            return dwgId > 0 && UpdateExternalAcquisitionValues(dwgId, tblNames);
        }

        protected bool UpdateExternalAcquisitionValues(int dwgId, StringCollection tblNames)
        {
            foreach (string table in tblNames)
                m_acquisitions.Add(Tuple.Create(dwgId, table, (PnPRowIdArray)null));
            return true;
        }

        protected bool UpdateExternalAcquisitionValues(int dwgId, string tableName, string relationshipName, PnPRowIdArray rowids)
        {
            m_acquisitions.Add(Tuple.Create(dwgId, tableName, new PnPRowIdArray(rowids)));
            return true;
        }

        public virtual bool WriteHintToDictionary(Transaction ta, Database db, string dwgguid, string filename, string sProjectPartType)
        {
            PnPDrawingHintInfo hint = new PnPDrawingHintInfo(ta, db);
            hint.DrawingGuid = dwgguid;
            hint.FileName = filename;
            hint.ProjectPartType = sProjectPartType;
            return true;
        }

        protected virtual void CollectCustomMetadataRowIds(PnPRowIdArray rowids)
        {
        }

        protected void CollectMetadataRowIds(string tableName, PnPRowIdArray rowids)
        {
            PnPTable table = m_dataLinkManager.GetPnPDatabase().Tables[tableName];
            if (table != null)
            {
                foreach (PnPRow row in table.Select())
                    rowids.AddLast(row.RowId);
            }
        }

        public virtual string[] MetadataTables { get { return new string[0]; } }

        public virtual AppStringTableReader.StringTableType GetStringTableType() { return AppStringTableReader.StringTableType.PnPStringTable; }
        public virtual AppStringTableReader.StringTableType GetStringTableTypeForPickListName() { return AppStringTableReader.StringTableType.PnPStringTable; }
        public virtual AppStringTableReader.StringTableType GetStringTableTypeForPickLisValue() { return AppStringTableReader.StringTableType.PnPStringTable; }
        public virtual AppStringTableReader.StringTableType GetStringTableTypeForPickListDescription() { return AppStringTableReader.StringTableType.PnPStringTable; }

        public virtual string GetTagRegistryName(string tabname, string colname) { return string.Empty; }
        public virtual string TagColumnNameForTable(string tabname) { return string.Empty; }

        protected virtual void TagRegistryEventHandler(object sender, TagRegistryEventArgs e)
        {
        }

        public virtual PnPRowIdArray GetGroupIds(Database dwg, bool bHasItems) { return new PnPRowIdArray(); }

        public virtual object ConnectionManager { get { return null; } }

        public virtual PnPSyncDirectFilteredConflictResolver LocalWorkspaceConflictResolver
        {
            get { return new PnPSyncDirectFilteredConflictResolver(PnPSyncDirection.DbToDb, PnPSyncConflictResolution.DoNothing); }
        }

        public virtual bool ContainsImportExportSection() { return false; }

        protected void FireAuditEvent(PnPProjectAuditionEventArgs e)
        {
            if (AuditEventOccurred != null)
                AuditEventOccurred(this, e);
        }

        protected void FireErrorOccurred(ProjectErrorOccurredEventArgs e)
        {
            if (ErrorOccurred != null)
                ErrorOccurred(this, e);
        }

        #endregion
    }

    /// <summary>The project's picklists, kept in the PnPPickLists (Name, DisplayName, Type) and PnPPickListValues
    /// (PickListName, Value, Description) tables; a picklist of a type with a registered provider is made by it.</summary>
    public class PnPPicklistCollection
    {
        public const string ListsTable = "PnPPickLists";
        public const string ValuesTable = "PnPPickListValues";

        private readonly Project m_project;

        internal PnPPicklistCollection(Project project)
        {
            m_project = project;
        }

        private PnPTable Table(string name) { return m_project.DataLinksManager.GetPnPDatabase().Tables[name]; }

        public IEnumerable<string> Names { get { return Table(ListsTable).Select().Select(r => r["Name"] as string).ToList(); } }

        public bool Contains(string name) { return Names.Contains(name); }

        internal PnPRow[] ValueRows(string name)
        {
            return Table(ValuesTable).Select().Where(r => r["PickListName"] as string == name).ToArray();
        }

        public PnPPicklist this[string name]
        {
            get
            {
                PnPRow row = Table(ListsTable).Select().FirstOrDefault(r => r["Name"] as string == name);
                if (row == null)
                    throw new KeyNotFoundException("No picklist named " + name);
                string type = row["Type"] as string;
                PicklistProvider provider = PicklistProvidersManager.Find(type);
                PnPPicklist picklist = provider != null
                    ? provider.CreateInstance(type, name, row["DisplayName"] as string, true, row.RowId)
                    : new PnPPicklist(name, row["DisplayName"] as string, type);
                picklist.Project = m_project;
                if (provider == null)
                {
                    foreach (PnPRow value in ValueRows(name))
                        picklist.Add(value["Value"] as string, value["Description"] as string);
                }
                return picklist;
            }
        }
    }
}
