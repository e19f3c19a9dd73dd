// Stand-in for the plant-design CAD host's API: the project manager's small types (settings for a new project,
// the plant project that owns the parts, project properties, event arguments, file helpers, picklists).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager.SchemaData;

namespace Autodesk.ProcessPower.ProjectManager
{
    public enum ProjectUnitsType { eNone, eImperial, eMetric, eMixedMetric }

    public class CreateProjectSettings
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ProjectFolder { get; set; }
        public string DrawingFolder { get; set; }
        public PnPDatabaseLink DatabaseLink { get; set; }
        public Project Template { get; set; }
        public PlantProject Owner { get; set; }
    }

    /// <summary>The plant project that owns the project parts: its folder, the data caches in use, its document service.</summary>
    public class PlantProject
    {
        private DocumentServer m_documentService;

        public PlantProject(string name, string projectFolderPath)
        {
            Name = name;
            ProjectFolderPath = Path.GetFullPath(projectFolderPath);
            DataLinksManagers = new StringCollection();
        }

        public string Name { get; private set; }
        public string ProjectFolderPath { get; private set; }
        public StringCollection DataLinksManagers { get; private set; }

        public DocumentServer DocumentService
        {
            get { return m_documentService; }
            set
            {
                m_documentService = value;
                if (value != null)
                    value.LocalRoot = ProjectFolderPath;
            }
        }

        /// <summary>Records the local files of a folder as added or changed against the server's files, and the server's files missing locally as deleted.</summary>
        public void CollectChangedFiles(DocFolder serverFolder, DocFile[] serverFiles, string relativeFolder, StringCollection localFiles, ChangedFiles changes)
        {
            string folder = relativeFolder ?? string.Empty;
            foreach (string name in localFiles)
            {
                DocFile serverFile = serverFiles.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (serverFile == null)
                    changes.Record(changes.Added, Path.Combine(folder, name));
                else if (!DocumentService.IsLocalFileTheSame(serverFile, Path.Combine(ProjectFolderPath, folder, name)))
                    changes.Record(changes.Changed, Path.Combine(folder, name));
            }
            foreach (DocFile serverFile in serverFiles)
            {
                if (!localFiles.Cast<string>().Any(n => string.Equals(n, serverFile.Name, StringComparison.OrdinalIgnoreCase)))
                    changes.Record(changes.Deleted, Path.Combine(folder, serverFile.Name));
            }
        }
    }

    public class ProjectProperty
    {
        public ProjectProperty(string category, string name)
        {
            Category = category;
            Name = name;
        }

        public string Category { get; private set; }
        public string Name { get; private set; }
    }

    public enum TagRegistryAction { eGenerateTagSuggestion }

    public class TagRegistryEventArgs : EventArgs
    {
        public TagRegistryEventArgs(TagRegistryAction action, string tagRegistryName, string tableName, string columnName, string tagValue, int rowId)
        {
            Action = action;
            TagRegistryName = tagRegistryName;
            TableName = tableName;
            ColumnName = columnName;
            TagValue = tagValue;
            RowId = rowId;
        }

        public TagRegistryAction Action { get; private set; }
        public string TagRegistryName { get; private set; }
        public string TableName { get; private set; }
        public string ColumnName { get; private set; }
        public string TagValue { get; private set; }
        public int RowId { get; private set; }
        public string CandidateTagValue { get; set; }
    }

    public enum PnPAuditObjectType { Table }

    public enum PnPAuditState { Delete }

    public class PnPProjectAuditionEventArgs : EventArgs
    {
        public PnPAuditObjectType ObjectType { get; set; }
        public string Name { get; set; }
        public int RowsCount { get; set; }
        public object CustomObjectValue { get; set; }
        public PnPAuditState State { get; set; }
    }

    public class ProjectErrorOccurredEventArgs : EventArgs
    {
        public ProjectErrorOccurredEventArgs(Project project, string message, Exception exception)
        {
            Project = project;
            Message = message;
            Exception = exception;
        }

        public Project Project { get; private set; }
        public string Message { get; private set; }
        public Exception Exception { get; private set; }
    }

    /// <summary>Groups the project's changes under one timestamp while it is open.</summary>
    public class ProjectTimestampScope : IDisposable
    {
        public ProjectTimestampScope(Project project)
        {
        }

        public void Dispose()
        {
        }
    }

    public class AppStringTableReader
    {
        public enum StringTableType { PnPStringTable, P3dStringTable, P3dPickListNameStringTable, P3dPickListValueStringTable, P3dPickListDescriptionStringTable }
    }

    public class DataGridPersistNode
    {
        public DataGridPersistNode()
        {
            Children = new List<DataGridPersistNode>();
        }

        public string Name { get; set; }
        public string Mode { get; set; }
        public List<DataGridPersistNode> Children { get; private set; }
    }

    public static class PnPDataGridColumnPersist
    {
        /// <summary>Reads a column order: a comma-separated list of class names.</summary>
        public static DataGridPersistNode FromXmlTextReader(TextReader reader)
        {
            DataGridPersistNode root = new DataGridPersistNode();
            foreach (string name in reader.ReadToEnd().Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                root.Children.Add(new DataGridPersistNode { Name = name });
            return root;
        }
    }

    public static class FileHelper
    {
        public static string RelativePathTo(string fromDirectory, string toPath)
        {
            if (!Path.IsPathRooted(toPath) || !Path.IsPathRooted(fromDirectory))
                throw new ArgumentException("Both paths must be rooted.");
            return Path.GetRelativePath(fromDirectory, toPath);
        }
    }

    public static class FileExistsChecker
    {
        public static bool FileExists(string path, int timeoutMilliseconds)
        {
            return File.Exists(path);
        }
    }

    public static class PicklistProvidersManager
    {
        private static readonly Dictionary<string, PicklistProvider> s_providers = new Dictionary<string, PicklistProvider>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string type, PicklistProvider provider)
        {
            s_providers[type] = provider;
        }

        internal static PicklistProvider Find(string type)
        {
            PicklistProvider provider;
            return type != null && s_providers.TryGetValue(type, out provider) ? provider : null;
        }
    }

    public class PnPPicklist : IEnumerable<PnPPicklistItem>
    {
        protected List<PnPPicklistItem> m_items = new List<PnPPicklistItem>();
        private string m_name;
        private string m_displayName;
        private string m_type;

        public PnPPicklist(string name, string displayName, string type)
        {
            m_name = name;
            m_displayName = displayName;
            m_type = type;
        }

        /// <summary>The project the picklist belongs to; the host hands it in.</summary>
        public Project Project { get; set; }
        public bool IsReadOnly { get; set; }
        public bool AllowTextEdit { get; set; }
        public bool DisplayDescription { get; set; }

        public virtual string Name { get { return m_name; } set { m_name = value; } }
        public virtual string DisplayName { get { return m_displayName; } set { m_displayName = value; } }
        public virtual string Type { get { return m_type; } set { m_type = value; } }

        public virtual PnPPicklistItem MakePicklistItem(string strValue, string strDesc) { return new PnPPicklistItem(strValue, strDesc); }
        public virtual int Count { get { return m_items.Count; } }
        public virtual void Add(PnPPicklistItem item) { m_items.Add(item); }

        public virtual PnPPicklistItem Add(string strValue, string strDesc)
        {
            PnPPicklistItem item = MakePicklistItem(strValue, strDesc);
            m_items.Add(item);
            return item;
        }

        public virtual bool Contains(string strValue) { return m_items.Any(i => i.Value == strValue); }
        public virtual void CopyTo(PnPPicklistItem[] array, int arrayIndex) { m_items.CopyTo(array, arrayIndex); }
        public virtual bool Remove(PnPPicklistItem item) { return m_items.Remove(item); }
        public virtual bool Remove(string strValue) { return m_items.RemoveAll(i => i.Value == strValue) > 0; }
        public virtual IEnumerator<PnPPicklistItem> GetEnumerator() { return GetItemsEnumerator(); }
        protected IEnumerator<PnPPicklistItem> GetItemsEnumerator() { return m_items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public virtual PnPPicklistItem this[int index] { get { return m_items[index]; } }
        public virtual PnPPicklistItem this[string strValue] { get { return m_items.FirstOrDefault(i => i.Value == strValue); } }
    }
}

namespace Autodesk.ProcessPower.ProjectManager.SchemaData
{
    public class PnPPicklistItem
    {
        private string m_value;
        private string m_description;

        public PnPPicklistItem(string value, string description)
        {
            m_value = value;
            m_description = description;
        }

        public virtual string Value { get { return m_value; } set { m_value = value; } }
        public virtual string Description { get { return m_description; } set { m_description = value; } }
    }

    public interface PicklistProvider
    {
        PnPPicklist CreateInstance(string type, string name, string disp, bool bReadOnly, int rowid);
    }
}

namespace Autodesk.ProcessPower.PlantProjectSettingManager
{
    /// <summary>Reports the progress of a sync with the document server.</summary>
    public delegate void SyncHandler(string message);
}
