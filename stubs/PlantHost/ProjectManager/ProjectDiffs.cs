// Stand-in for the plant-design CAD host's API: the differences found when a project is compared with another
// copy of it, the conflicts the user selects and the merge fixes, and the merge log that the host reads.
using System;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.ProjectManager
{
    public enum ConflictType
    {
        eNone,
        eAdded,
        eChanged,
        eDeleted,
        eError,
        New = eAdded,
        Modified = eChanged,
        Deleted = eDeleted
    }

    public enum ConflictCategory
    {
        Style, AnnotationStyle, Block, Joint, AutomationSchemeProperty, ColorSettings, ColorSetting, ColorScheme,
        PickList1020, EquipmentTemplate, SupportFile, SpecFile
    }

    public class Conflict
    {
        public string Name { get; set; }
        public ConflictType Type { get; set; }
        public ConflictCategory Category { get; set; }
        public Dictionary<string, Conflict> ChildConflicts { get; set; }
        public bool Fixed { get; set; }
        public bool Selected { get; set; }
    }

    public class FileConflict : Conflict
    {
        public string SourceName { get; set; }
        public string TargetName { get; set; }
    }

    public class FatalError
    {
        public enum ErrorType { StyleError }

        public ErrorType Type { get; set; }
        public string Message { get; set; }
        public string TableName { get; set; }
        public string SourceProjectName { get; set; }
        public string TargetProjectName { get; set; }
        public string SourceTableName { get; set; }
        public string TargetTableName { get; set; }
    }

    public class ObjectConflict : Conflict
    {
        public object SourceObject { get; set; }
        public object TargetObject { get; set; }
        public FatalError Error { get; set; }
    }

    /// <summary>The differences of one project part; the plant project's diffs hold those of each part by its name.</summary>
    public class ProjectDiffs
    {
        private readonly List<string> m_log = new List<string>();

        public ProjectDiffs(string partName, ProjectDiffs parent)
        {
            PartName = partName;
            Parent = parent;
            Diffs = new Dictionary<string, ProjectDiffs>(StringComparer.OrdinalIgnoreCase);
            if (parent != null)
                parent.Diffs[partName] = this;
            StyleConflicts = new Dictionary<string, Conflict>();
            SupportFileConflicts = new Dictionary<string, Conflict>();
            AnnoStyleConflicts = new Dictionary<string, Conflict>();
            ConnectorConflicts = new Dictionary<string, Conflict>();
            EquipmentTemplateConflicts = new Dictionary<string, Conflict>();
            SpecConflicts = new Dictionary<string, Conflict>();
            PiklistConflicts = new Dictionary<string, Conflict>();
            BlockConflicts = new Dictionary<string, Conflict>();
            ColorSettingConflicts = new List<Conflict>();
        }

        public string PartName { get; private set; }
        public ProjectDiffs Parent { get; private set; }
        public Dictionary<string, ProjectDiffs> Diffs { get; private set; }
        public bool IgnoreDeleted { get; set; }
        public bool PSSChanged { get; set; }

        public Dictionary<string, Conflict> StyleConflicts { get; private set; }
        public Dictionary<string, Conflict> SupportFileConflicts { get; private set; }
        public Dictionary<string, Conflict> AnnoStyleConflicts { get; private set; }
        public Dictionary<string, Conflict> ConnectorConflicts { get; private set; }
        public Dictionary<string, Conflict> EquipmentTemplateConflicts { get; private set; }
        public Dictionary<string, Conflict> SpecConflicts { get; private set; }
        public Dictionary<string, Conflict> PiklistConflicts { get; private set; }
        public Dictionary<string, Conflict> BlockConflicts { get; private set; }
        public List<Conflict> ColorSettingConflicts { get; private set; }

        /// <summary>The merge log, a line per entry, indented by level.</summary>
        public IList<string> Log { get { return m_log; } }

        public void WriteToLog(string message, int level)
        {
            m_log.Add(new string(' ', 2 * level) + message);
        }

        /// <summary>Logs the conflict (its type and name), without an outcome.</summary>
        public void WriteToLog(Conflict conflict, int level)
        {
            WriteToLog(string.Format("{0} {1}", conflict.Type, conflict.Name), level);
        }

        /// <summary>Logs the conflict, with its outcome, when the returned scope ends.</summary>
        public IDisposable NewLogger(Conflict conflict, int level)
        {
            return new LogScope(() => WriteToLog(string.Format("{0} {1}: {2}", conflict.Type, conflict.Name, conflict.Fixed ? "merged" : "not merged"), level));
        }

        private class LogScope : IDisposable
        {
            private readonly Action m_end;

            public LogScope(Action end)
            {
                m_end = end;
            }

            public void Dispose() { m_end(); }
        }
    }
}
