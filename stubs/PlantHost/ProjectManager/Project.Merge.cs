// Stand-in for the plant-design CAD host's API: what the base project does to compare itself with another copy
// of the project and to merge the selected differences in: picklists, the blocks and annotation styles of the
// symbol and style drawing, the drawing template, and the file helpers the parts use. The symbol and style
// drawing keeps its styles in its named objects dictionary under Autodesk_PNP/<dictionary> and its blocks
// under BLOCKS, each block an Xrecord holding its definition.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.Styles;

namespace Autodesk.ProcessPower.ProjectManager
{
    public partial class Project
    {
        public const string StylesDictionary = "Autodesk_PNP";
        public const string BlocksDictionary = "BLOCKS";

        private Database m_symbolStyleDwg;
        private string m_symbolStyleFile;

        #region file helpers

        protected static bool CompareFiles(string a, string b)
        {
            return File.Exists(a) && File.Exists(b) && File.ReadAllBytes(a).SequenceEqual(File.ReadAllBytes(b));
        }

        protected static bool CopyFile(string from, string to)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(from, to, true);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        protected static bool DeleteFile(string path)
        {
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }

        protected static bool SomethingSelected(IEnumerable<Conflict> conflicts)
        {
            return conflicts.Any(c => !c.Fixed && (c.Selected || (c.ChildConflicts != null && SomethingSelected(c.ChildConflicts.Values))));
        }

        #endregion

        #region compare and merge

        public virtual void Compare(Project tempPrj, ProjectDiffs diffs)
        {
            PnPPicklistCollection mine = Picklists;
            foreach (string name in tempPrj.Picklists.Names)
            {
                if (!mine.Contains(name))
                {
                    diffs.PiklistConflicts[name] = new ObjectConflict { Name = name, Type = ConflictType.eAdded, Category = ConflictCategory.PickList1020, SourceObject = tempPrj.Picklists[name] };
                    continue;
                }
                Dictionary<string, string> from = tempPrj.Picklists.ValueRows(name).ToDictionary(r => r["Value"] as string, r => r["Description"] as string);
                Dictionary<string, string> to = mine.ValueRows(name).ToDictionary(r => r["Value"] as string, r => r["Description"] as string);
                Dictionary<string, Conflict> children = new Dictionary<string, Conflict>();
                foreach (KeyValuePair<string, string> kvp in from)
                {
                    if (!to.ContainsKey(kvp.Key) || to[kvp.Key] != kvp.Value)
                        children[kvp.Key] = new ObjectConflict { Name = kvp.Key, Type = to.ContainsKey(kvp.Key) ? ConflictType.eChanged : ConflictType.eAdded, Category = ConflictCategory.PickList1020, SourceObject = kvp.Value };
                }
                foreach (string value in to.Keys.Where(v => !from.ContainsKey(v) && !diffs.IgnoreDeleted))
                    children[value] = new ObjectConflict { Name = value, Type = ConflictType.eDeleted, Category = ConflictCategory.PickList1020 };
                if (children.Count > 0)
                    diffs.PiklistConflicts[name] = new ObjectConflict { Name = name, Type = ConflictType.eChanged, Category = ConflictCategory.PickList1020, SourceObject = tempPrj.Picklists[name], TargetObject = mine[name], ChildConflicts = children };
            }
            foreach (string name in mine.Names.Where(n => !tempPrj.Picklists.Contains(n) && !diffs.IgnoreDeleted))
                diffs.PiklistConflicts[name] = new ObjectConflict { Name = name, Type = ConflictType.eDeleted, Category = ConflictCategory.PickList1020, TargetObject = mine[name] };
        }

        public virtual void Merge(Project tempPrj, ProjectDiffs diffs, bool bCommit)
        {
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
            PnPTable lists = db.Tables[PnPPicklistCollection.ListsTable];
            PnPTable values = db.Tables[PnPPicklistCollection.ValuesTable];
            foreach (ObjectConflict conflict in diffs.PiklistConflicts.Values.OfType<ObjectConflict>().Where(c => c.Selected && !c.Fixed))
            {
                using (diffs.NewLogger(conflict, 3))
                {
                    string name = conflict.Name;
                    if (conflict.Type != ConflictType.eAdded)
                    {
                        foreach (PnPRow row in Picklists.ValueRows(name).Where(r => conflict.Type == ConflictType.eDeleted
                            || conflict.ChildConflicts.Values.Any(c => c.Selected && c.Name == r["Value"] as string)))
                            row.Delete();
                    }
                    if (conflict.Type == ConflictType.eDeleted)
                        lists.Select().First(r => r["Name"] as string == name).Delete();
                    if (conflict.Type == ConflictType.eAdded)
                    {
                        PnPRow source = tempPrj.DataLinksManager.GetPnPDatabase().Tables[PnPPicklistCollection.ListsTable].Select().First(r => r["Name"] as string == name);
                        PnPRow list = lists.NewRow();
                        list["Name"] = name;
                        list["DisplayName"] = source["DisplayName"];
                        list["Type"] = source["Type"];
                        lists.Rows.Add(list);
                    }
                    foreach (PnPRow source in tempPrj.Picklists.ValueRows(name).Where(r => conflict.Type == ConflictType.eAdded
                        || conflict.ChildConflicts.Values.Any(c => c.Selected && c.Name == r["Value"] as string)))
                    {
                        PnPRow row = values.NewRow();
                        row["PickListName"] = name;
                        row["Value"] = source["Value"];
                        row["Description"] = source["Description"];
                        values.Rows.Add(row);
                    }
                    foreach (Conflict child in (conflict.ChildConflicts ?? new Dictionary<string, Conflict>()).Values.Where(c => c.Selected))
                        child.Fixed = true;
                    conflict.Fixed = conflict.ChildConflicts == null || conflict.ChildConflicts.Values.All(c => c.Fixed);
                }
            }
            if (bCommit)
                CommitMerge(diffs);
        }

        public virtual void SelectDependenciesToMerge(ProjectDiffs diffs)
        {
        }

        /// <summary>Ends a merge: accepts the part's metadata rows, writes a changed symbol and style drawing, saves the project.</summary>
        protected void CommitMerge(ProjectDiffs diffs)
        {
            PnPRowIdArray rowids = new PnPRowIdArray();
            CollectCustomMetadataRowIds(rowids);
            m_dataLinkManager.GetPnPDatabase().AcceptChanges(rowids);
            if (diffs.PSSChanged && m_symbolStyleDwg != null)
                m_symbolStyleDwg.SaveAs(m_symbolStyleFile, DwgVersion.Current);
            Save();
        }

        protected void CompareBlocks(Project tempPrj, ProjectDiffs diffs)
        {
            Dictionary<string, ObjectId> from = tempPrj.Entries(tempPrj.SymbolAndStyleDwg, BlocksDictionary);
            Dictionary<string, ObjectId> to = Entries(SymbolAndStyleDwg, BlocksDictionary);
            foreach (KeyValuePair<string, ObjectId> kvp in from)
            {
                if (!to.ContainsKey(kvp.Key))
                    diffs.BlockConflicts[kvp.Key] = new ObjectConflict { Name = kvp.Key, Type = ConflictType.eAdded, Category = ConflictCategory.Block, SourceObject = kvp.Value };
                else if (!SameData(kvp.Value, to[kvp.Key]))
                    diffs.BlockConflicts[kvp.Key] = new ObjectConflict { Name = kvp.Key, Type = ConflictType.eChanged, Category = ConflictCategory.Block, SourceObject = kvp.Value, TargetObject = to[kvp.Key] };
            }
            foreach (string name in to.Keys.Where(n => !from.ContainsKey(n) && !diffs.IgnoreDeleted))
                diffs.BlockConflicts[name] = new ObjectConflict { Name = name, Type = ConflictType.eDeleted, Category = ConflictCategory.Block, TargetObject = to[name] };
        }

        protected void MergeBlocks(Project tempPrj, ProjectDiffs diffs)
        {
            Database db = SymbolAndStyleDwg;
            if (db == null)
                return;
            DBDictionary blocks = db.NamedDictionary(true, BlocksDictionary);
            foreach (ObjectConflict conflict in diffs.BlockConflicts.Values.OfType<ObjectConflict>().Where(c => c.Selected && !c.Fixed))
            {
                using (diffs.NewLogger(conflict, 3))
                {
                    if (conflict.Type == ConflictType.eDeleted)
                        blocks.Remove(conflict.Name);
                    else
                    {
                        ObjectId source = (ObjectId)conflict.SourceObject;
                        blocks.SetAt(conflict.Name, source.Database.GetObject(source).CloneInto(db));
                    }
                    conflict.Fixed = true;
                    diffs.PSSChanged = true;
                }
            }
        }

        private static bool SameData(ObjectId a, ObjectId b)
        {
            Func<ObjectId, string> text = id => string.Join("|", ((Xrecord)id.Database.GetObject(id)).Data.AsArray().Select(v => v.TypeCode + ":" + v.Value));
            return text(a) == text(b);
        }

        protected Conflict CompareDwt(Project tempPrj)
        {
            string from = tempPrj.getProjectFile(DwtTemplateSection);
            string to = getProjectFile(DwtTemplateSection);
            if (from == null || !File.Exists(from) || (to != null && CompareFiles(from, to)))
                return null;
            return new FileConflict
            {
                Name = Path.GetFileName(from),
                Type = to != null && File.Exists(to) ? ConflictType.eChanged : ConflictType.eAdded,
                Category = ConflictCategory.SupportFile,
                SourceName = from,
                TargetName = to
            };
        }

        protected void MergeDwt(Project tempPrj, ProjectDiffs diffs, IEnumerable<Conflict> conflicts)
        {
            string from = tempPrj.getProjectFile(DwtTemplateSection);
            if (from == null)
                return;
            foreach (Conflict conflict in conflicts.Where(c => c.Selected && !c.Fixed && c.Name == Path.GetFileName(from)))
            {
                using (diffs.NewLogger(conflict, 3))
                {
                    string to = getProjectFile(DwtTemplateSection) ?? Path.Combine(ProjectDirectory, conflict.Name);
                    conflict.Fixed = CopyFile(from, to);
                    if (conflict.Fixed)
                        setProjectFile("ProjectDwtTemplateFile", to);
                }
            }
        }

        // Host helpers whose results the parts don't read.
        protected void PropagateAnnoStylesInClasses(Project tempPrj, ProjectDiffs diffs)
        {
        }

        protected void PropagateBlocksInStyles(Project tempPrj, IEnumerable<Conflict> styleConflicts, Dictionary<string, Conflict> blockConflicts)
        {
        }

        protected void VerifyTablesParents(Project tempPrj, ProjectDiffs diffs)
        {
        }

        protected void CompareDataViews(Project tempPrj, ProjectDiffs diffs)
        {
        }

        protected void MergeDataViews(Project tempPrj, ProjectDiffs diffs)
        {
        }

        /// <summary>The name of a class's table in a project; the stand-in's tables are named by their class.</summary>
        protected string LocalTableName(string partName, PlantProject prj, string className)
        {
            return className;
        }

        #endregion

        #region symbol and style drawing

        /// <summary>The project's symbol and style drawing, opened from its SymbolAndStyleCacheFile.</summary>
        public Database SymbolAndStyleDwg
        {
            get
            {
                string file = SymbolAndStyleCacheFile;
                if (file == null || !File.Exists(file))
                    return null;
                if (m_symbolStyleDwg == null || m_symbolStyleFile != file)
                {
                    m_symbolStyleDwg = new Database(false, true);
                    m_symbolStyleDwg.ReadDwgFile(file, FileShare.Read, true, null);
                    m_symbolStyleFile = file;
                }
                return m_symbolStyleDwg;
            }
        }

        private Dictionary<string, ObjectId> Entries(Database db, string name)
        {
            DBDictionary dict = db == null ? null : name == BlocksDictionary ? db.NamedDictionary(false, name) : db.NamedDictionary(false, StylesDictionary, name);
            return dict == null ? new Dictionary<string, ObjectId>() : dict.Entries.ToDictionary(e => e.Key, e => e.Value);
        }

        protected Dictionary<string, ObjectId> GetAllStyles(string dictionaryName)
        {
            return Entries(SymbolAndStyleDwg, dictionaryName);
        }

        protected ObjectId GetStyle(Database db, string styleName, string dictionaryName)
        {
            DBDictionary dict = db.NamedDictionary(false, StylesDictionary, dictionaryName);
            return dict != null && dict.Contains(styleName) ? dict.GetAt(styleName) : ObjectId.Null;
        }

        protected bool DeleteStyle(Database db, string styleName, string dictionaryName)
        {
            DBDictionary dict = db.NamedDictionary(false, StylesDictionary, dictionaryName);
            if (dict == null || !dict.Contains(styleName))
                return false;
            dict.Remove(styleName);
            return true;
        }

        /// <summary>True when the two styles hold the same settings.</summary>
        protected bool CompareAnnoStyles(Autodesk.AutoCAD.DatabaseServices.Transaction taFrom, AnnotationStyle from, Autodesk.AutoCAD.DatabaseServices.Transaction taTo, AnnotationStyle to)
        {
            return from.Settings.Count == to.Settings.Count && from.Settings.All(s => to.Settings.ContainsKey(s.Key) && to.Settings[s.Key] == s.Value);
        }

        #endregion
    }
}
