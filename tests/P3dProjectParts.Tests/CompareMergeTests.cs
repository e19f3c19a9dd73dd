/*
 * Tests that comparing one plant project with another fills a ProjectDiffs with the expected
 * conflicts, and that merging the selected ones brings the first project's content in line with
 * the second. Each test sets up two hosts, "mine" and "theirs", and gives them differing styles,
 * joints, color schemes, templates, support files, specs, picklists or iso blocks. It then calls
 * Compare on mine's project with theirs', checks the conflicts as sorted "name:type" strings,
 * selects some, calls Merge and reads the results back from mine's files, drawing dictionaries and
 * project settings. A conflict is eAdded when only theirs has the item, eDeleted when only mine
 * has it, and eChanged when both hold it with different content. The helpers reach drawing
 * dictionaries by key path, creating any missing level, and read a missing file as null so that
 * removals can be asserted.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.P3dConnectionManager;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PartsRepository.Specification;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.Styles;
using Xunit;

namespace Autodesk.ProcessPower.P3dProjectParts.Tests
{
    public class CompareMergeTests
    {
        /// <summary>
        /// Walks from the named objects dictionary down the given keys and returns the last
        /// dictionary, open for write, adding an empty DBDictionary for any key not yet present.
        /// With no keys it returns the named objects dictionary itself. For example, Dictionary(db,
        /// "Autodesk_PNP", X) opens the root, then Autodesk_PNP, then X, creating both when absent.
        /// </summary>
        private static DBDictionary Dictionary(Database db, params string[] path)
        {
            DBDictionary dict = (DBDictionary)db.TransactionManager.StartTransaction().GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            foreach (string key in path)
            {
                if (!dict.Contains(key))
                    dict.SetAt(key, new DBDictionary());
                dict = (DBDictionary)db.TransactionManager.StartTransaction().GetObject(dict.GetAt(key), OpenMode.ForWrite);
            }
            return dict;
        }

        /// <summary>
        /// Gets the dictionary under Autodesk_PNP in the project's symbol-and-style drawing that
        /// AddStyle and StyleText use, creating it on first use.
        /// </summary>
        private static DBDictionary Styles(Project project)
        {
            return Dictionary(project.SymbolAndStyleDwg, "Autodesk_PNP", PipingProject.DICTIONARY_ANNOTATIONSTYLES);
        }

        /// <summary>
        /// Stores an AnnotationStyle of the given class, with a Text setting that identifies it,
        /// replacing any entry of that name; the class name and the text are what the comparison is
        /// expected to tell apart.
        /// </summary>
        private static void AddStyle(Project project, string name, string className, string text)
        {
            AnnotationStyle style = new AnnotationStyle(className);
            style.Settings["Text"] = text;
            Styles(project).SetAt(name, style);
        }

        /// <summary>
        /// Returns the Text setting of the named style, or null when the dictionary has no such
        /// entry, so a deleted style reads as null.
        /// </summary>
        private static string StyleText(Project project, string name)
        {
            DBDictionary styles = Styles(project);
            return styles.Contains(name) ? ((AnnotationStyle)project.SymbolAndStyleDwg.TransactionManager.StartTransaction().GetObject(styles.GetAt(name), OpenMode.ForRead)).Settings["Text"] : null;
        }

        /// <summary>
        /// Reads the project's default connectors config file, runs the edit on the loaded
        /// configuration and writes the result back to the same file.
        /// </summary>
        private static void EditJoints(PipingProject project, System.Action<P3dConnectorsConfiguration> edit)
        {
            P3dConnectorsConfiguration config = P3dConnectorsConfiguration.FromXmlFile(project.DefaultConnectorsConfigFile);
            edit(config);
            config.ToXmlFile(project.DefaultConnectorsConfigFile);
        }

        /// <summary>
        /// Turns conflicts into sorted "name:type" strings (the Tag style conflict becomes
        /// "Tag:eChanged"), so the assertions don't depend on dictionary order.
        /// </summary>
        private static string[] Summary(IEnumerable<Conflict> conflicts)
        {
            return conflicts.Select(c => c.Name + ":" + c.Type).OrderBy(s => s).ToArray();
        }

        /// <summary>
        /// Marks every conflict as selected, and every child conflict through recursion; a null
        /// ChildConflicts ends the descent at that conflict.
        /// </summary>
        private static void SelectAll(IEnumerable<Conflict> conflicts)
        {
            foreach (Conflict conflict in conflicts)
            {
                conflict.Selected = true;
                if (conflict.ChildConflicts != null)
                    SelectAll(conflict.ChildConflicts.Values);
            }
        }

        /// <summary>
        /// Returns a file's text under the host, or null when the file does not exist, so a merged
        /// deletion shows up as null.
        /// </summary>
        private static string Read(TestHost host, params string[] path)
        {
            return File.Exists(host.PathOf(path)) ? File.ReadAllText(host.PathOf(path)) : null;
        }

        /// <summary>Two piping projects that differ in every category the piping part compares.</summary>
        private static void Differ(TestHost mine, PipingProject mineProject, TestHost theirs, PipingProject theirProject)
        {
            // PipeLabel is only in theirs (added), Tag is in both with other text (changed), Same
            // is identical (not reported), Odd has a different class (error) and Gone is only in
            // mine (deleted).
            AddStyle(theirProject, "PipeLabel", "Pipe", "P");
            AddStyle(theirProject, "Tag", "Pipe", "new");
            AddStyle(mineProject, "Tag", "Pipe", "old");
            AddStyle(theirProject, "Same", "Pipe", "s");
            AddStyle(mineProject, "Same", "Pipe", "s");
            AddStyle(theirProject, "Odd", "Valve", "o");
            AddStyle(mineProject, "Odd", "Pipe", "o");
            AddStyle(mineProject, "Gone", "Pipe", "g");

            // These joint edits are made on theirs only: a changed flag, a changed description, a
            // removed joint and a new one.
            EditJoints(theirProject, c =>
            {
                c.JointsConfiguration.ConnectPipeToBendWithWeld = true;
                c.Joints["Flanged"].Description = "Raised face";
                c.Joints.Remove("Buttweld");
                c.Joints.Add(new P3dJoint { Name = "Threaded", Description = "Threaded joint" });
            });

            // Theirs gets a new scheme New and a Default with its own layer-by property and 2"
            // color; mine gets Default and Old, so Old is only in mine.
            theirProject.CreateColorLayerScheme("New");
            theirProject.UpdateLayerByProp("New", "Service");
            theirProject.CreateDefaultScheme();
            theirProject.UpdateLayerByProp("Default", "Area");
            theirProject.UpdateColorSetting("Default", "2\"", Color.FromColorIndex(ColorMethod.ByAci, 9));
            mineProject.CreateDefaultScheme();
            mineProject.CreateColorLayerScheme("Old");

            // Tank is only in theirs, Pump is in both with different content, and Old is only in
            // mine.
            theirs.Write("tank", "Equipment Templates", "Tank.peqs");
            theirs.Write("pump 2", "Equipment Templates", "Pump.peqs");
            mine.Write("pump 1", "Equipment Templates", "Pump.peqs");
            mine.Write("old", "Equipment Templates", "Old.peqs");

            // These are support files at the project root. PipeBendConfig.xml is written only in
            // theirs, yet the test expects it as changed, so it relies on mine already holding its
            // own copy.
            theirs.Write("mapping", "PIDTo3dClassMapping.xml");
            mine.Write("settings", "ProjectSetupSpecUpdateSettings.xml");
            theirs.Write("<PipeBendConfiguration Bends=\"5D\" />", "PipeBendConfig.xml");
            theirs.Write("template", "Piping.dwt");

            // SS300 is only in theirs, CS150 is in both with different content, and XX is only in
            // mine.
            theirs.AddSpec(theirProject, "SS300", "ss");
            theirs.AddSpec(theirProject, "CS150", "cs new");
            mine.AddSpec(mineProject, "CS150", "cs old");
            mine.AddSpec(mineProject, "XX", "xx");
        }

        [Fact]
        public void PipingProjectsAreComparedAndTheSelectedDifferencesMerged()
        {
            using (TestHost mine = new TestHost())
            using (TestHost theirs = new TestHost())
            {
                PipingProject project = mine.CreatePiping(), other = theirs.CreatePiping();
                Differ(mine, project, theirs, other);
                // This is a root diffs with no parent, for the piping part; Compare fills its
                // conflict collections.
                ProjectDiffs diffs = new ProjectDiffs("Piping", null);
                project.Compare(other, diffs);

                // Odd is reported as an error carrying a StyleError, because the two styles share
                // a name and text but not a class; Same is absent because both copies match.
                Assert.Equal(new[] { "Gone:eDeleted", "Odd:eError", "PipeLabel:eAdded", "Tag:eChanged" }, Summary(diffs.AnnoStyleConflicts.Values));
                Assert.Equal(FatalError.ErrorType.StyleError, ((ObjectConflict)diffs.AnnoStyleConflicts["Odd"]).Error.Type);
                Assert.Equal(new[] { "Buttweld:eDeleted", "ConnectPipeToBendWithWeld:eChanged", "Flanged:eChanged", "Threaded:eAdded" }, Summary(diffs.ConnectorConflicts.Values));
                Assert.Equal(new[] { "Default:eChanged", "New:eAdded", "Old:eDeleted" }, Summary(diffs.ColorSettingConflicts));
                Assert.Equal(new[] { "Old.peqs:eDeleted", "Pump.peqs:eChanged", "Tank.peqs:eAdded" }, Summary(diffs.EquipmentTemplateConflicts.Values));
                Assert.Equal(new[] { "PIDTo3dClassMapping.xml:eAdded", "PipeBendConfig.xml:eChanged", "Piping.dwt:eAdded", "ProjectSetupSpecUpdateSettings.xml:eDeleted" },
                    Summary(diffs.SupportFileConflicts.Values));
                Assert.Equal(new[] { "CS150:eChanged", "SS300:eAdded", "XX:eDeleted" }, Summary(diffs.SpecConflicts.Values));

                // Selects every conflict of every category, including child conflicts, before the
                // merge.
                SelectAll(diffs.AnnoStyleConflicts.Values.Concat(diffs.ConnectorConflicts.Values).Concat(diffs.ColorSettingConflicts)
                    .Concat(diffs.EquipmentTemplateConflicts.Values).Concat(diffs.SupportFileConflicts.Values).Concat(diffs.SpecConflicts.Values));
                project.Merge(other, diffs, true);
                // Of the annotation-style conflicts, only the Odd error is left unfixed by the
                // merge.
                Assert.Equal(new[] { "Odd" }, diffs.AnnoStyleConflicts.Values.Where(c => !c.Fixed).Select(c => c.Name));
                // Log lines are indented two spaces per level. Specs is a level-2 heading (four
                // spaces), and "eAdded New" is a level-3 entry written with type and name but no
                // outcome.
                Assert.Contains("    Specs", diffs.Log);
                Assert.Contains("      eAdded New", diffs.Log);

                project = mine.Reopen(project);
                // Mine now holds theirs' text for PipeLabel and Tag, and Gone reads as null
                // because the merge removed it.
                Assert.Equal(new[] { "P", "new", "s", "o", null }, new[] { "PipeLabel", "Tag", "Same", "Odd", "Gone" }.Select(n => StyleText(project, n)));
                P3dConnectorsConfiguration joints = P3dConnectorsConfiguration.FromXmlFile(project.DefaultConnectorsConfigFile);
                // Buttweld is gone and Threaded is added, matching theirs' joints.
                Assert.Equal(new[] { "Flanged", "Threaded" }, joints.Joints.Select(j => j.Name).OrderBy(n => n));
                Assert.Equal("Raised face", joints.Joints["Flanged"].Description);
                Assert.True(joints.JointsConfiguration.ConnectPipeToBendWithWeld);
                // Old was deleted and New added; Default now carries theirs' layer-by property and
                // 2" color.
                Assert.Equal(new[] { "Default", "New" }, project.GetAllSchemes().Cast<string>().OrderBy(s => s));
                string layerBy = null;
                project.GetLayerByProp("Default", ref layerBy);
                Assert.Equal("Area", layerBy);
                Hashtable colors = new Hashtable();
                project.GetColorSettings("Default", ref colors);
                Assert.Equal(Color.FromColorIndex(ColorMethod.ByAci, 9), colors["2\""]);
                // Pump.peqs is overwritten with theirs' content, and Old.peqs is removed.
                Assert.Equal(new[] { "tank", "pump 2", null }, new[] { "Tank.peqs", "Pump.peqs", "Old.peqs" }.Select(f => Read(mine, "Equipment Templates", f)));
                Assert.Equal(new[] { "mapping", null, "template" }, new[] { "PIDTo3dClassMapping.xml", "ProjectSetupSpecUpdateSettings.xml", "Piping.dwt" }.Select(f => Read(mine, f)));
                // The file is compared with theirs' file rather than with a literal, since mine's
                // copy is replaced by it.
                Assert.Equal(Read(theirs, "PipeBendConfig.xml"), Read(mine, "PipeBendConfig.xml"));
                Assert.Equal(new[] { "CS150", "SS300" }, project.GetSpecNames().Cast<string>().OrderBy(s => s));
                Assert.Equal("cs new", Read(mine, "Spec Sheets", "CS150.pspc"));
                // Merging the changed CS150 spec also lists it among the released specs of the
                // spec manager returned by GetSpecManager.
                Assert.Contains("CS150", SpecManager.GetSpecManager().ReleasedSpecs);
            }
        }

        [Fact]
        public void IgnoredDeletionsAreNotReportedAndUnselectedConflictsAreLeftAlone()
        {
            using (TestHost mine = new TestHost())
            using (TestHost theirs = new TestHost())
            {
                PipingProject project = mine.CreatePiping(), other = theirs.CreatePiping();
                Differ(mine, project, theirs, other);
                // IgnoreDeleted is set before Compare, which builds the conflicts; none of the
                // items that Differ leaves only in mine should then be reported.
                ProjectDiffs diffs = new ProjectDiffs("Piping", null) { IgnoreDeleted = true };
                project.Compare(other, diffs);
                // all is a lazy query over the live collections, so enumerating it again after
                // Merge sees the Fixed flags that the merge set.
                IEnumerable<Conflict> all = diffs.AnnoStyleConflicts.Values.Concat(diffs.ConnectorConflicts.Values).Concat(diffs.ColorSettingConflicts)
                    .Concat(diffs.EquipmentTemplateConflicts.Values).Concat(diffs.SupportFileConflicts.Values).Concat(diffs.SpecConflicts.Values);
                Assert.DoesNotContain(all, c => c.Type == ConflictType.eDeleted);

                // Only the Tank template is selected; the Pump change and every other conflict
                // stay unselected.
                diffs.EquipmentTemplateConflicts["Tank.peqs"].Selected = true;
                project.Merge(other, diffs, true);
                Assert.Equal("tank", Read(mine, "Equipment Templates", "Tank.peqs"));
                // The unselected Pump change is left as mine had it.
                Assert.Equal("pump 1", Read(mine, "Equipment Templates", "Pump.peqs"));
                Assert.Equal(new[] { "Tank.peqs" }, all.Where(c => c.Fixed).Select(c => c.Name));
            }
        }

        [Fact]
        public void SelectedColorByChangeSelectsThePicklistItNeeds()
        {
            using (TestHost mine = new TestHost())
            using (TestHost theirs = new TestHost())
            {
                PipingProject project = mine.CreatePiping(), other = theirs.CreatePiping();
                // Only theirs' database gets the 6" value in the NominalDiameter picklist, so
                // Compare reports it as an added child of that picklist's conflict.
                TestHost.AddRow(other.DataLinksManager.GetPnPDatabase(), "PnPPickListValues", "PickListName", "NominalDiameter", "Value", "6\"");
                other.CreateColorLayerScheme("Plan");
                project.CreateColorLayerScheme("Plan");
                // Mine's Plan scheme colors by Spec, which makes the scheme differ from theirs'.
                project.UpdateColorByProp("Plan", "Spec");

                ProjectDiffs diffs = new ProjectDiffs("Piping", null);
                project.Compare(other, diffs);
                Conflict picklist = diffs.PiklistConflicts["NominalDiameter"];
                Assert.Equal(new[] { "6\":eAdded" }, Summary(picklist.ChildConflicts.Values));
                // Single also asserts that Plan is the only color-scheme conflict.
                Conflict scheme = diffs.ColorSettingConflicts.Single();
                scheme.Selected = true;
                scheme.ChildConflicts[PipingProject.CL_COLORBY].Selected = true;
                // This runs after the color-by change is selected and before Merge, and selects
                // the picklist and its 6" item that the chosen color-by property needs.
                project.SelectDependenciesToMerge(diffs);
                Assert.True(picklist.Selected && picklist.ChildConflicts["6\""].Selected);

                project.Merge(other, diffs, true);
                Assert.True(project.Picklists["NominalDiameter"].Contains("6\""));
                string colorBy = null;
                project.GetColorByProp("Plan", ref colorBy);
                // Mine now colors Plan by NominalDiameter, as theirs does, and its picklist holds
                // the merged value.
                Assert.Equal("NominalDiameter", colorBy);
            }
        }

        /// <summary>
        /// Writes Isometric/IsoSymbolStyles.dwg under the host with a blocks dictionary built from
        /// name/text pairs. Blocks(theirs, "Elbow", "e", "Valve", "v2") gives Elbow with text e and
        /// Valve with text v2; an odd count of arguments fails on the missing text.
        /// </summary>
        private static void Blocks(TestHost host, params string[] blocks)
        {
            Database db = new Database(true, false);
            DBDictionary dict = Dictionary(db, Project.BlocksDictionary);
            for (int i = 0; i < blocks.Length; i += 2)
                dict.SetAt(blocks[i], new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, blocks[i + 1])) });
            // The Isometric folder must exist before SaveAs writes into it.
            Directory.CreateDirectory(host.PathOf("Isometric"));
            db.SaveAs(host.PathOf("Isometric", "IsoSymbolStyles.dwg"), DwgVersion.Current);
        }

        [Fact]
        public void IsoProjectsAreComparedAndTheSelectedDifferencesMerged()
        {
            using (TestHost mine = new TestHost())
            using (TestHost theirs = new TestHost())
            {
                IsoProject project = mine.CreateIso(), other = theirs.CreateIso();
                // Spool is only in theirs, Final is in both with the same IsoConfig.xml but a
                // different Iso.atr, and Check is only in mine; Junk in theirs has no
                // IsoConfig.xml.
                theirs.Write("spool", "Isometric", "Spool", "IsoConfig.xml");
                theirs.Write("junk", "Isometric", "Junk", "Iso.atr");
                theirs.Write("final", "Isometric", "Final", "IsoConfig.xml");
                theirs.Write("new", "Isometric", "Final", "Iso.atr");
                mine.Write("final", "Isometric", "Final", "IsoConfig.xml");
                mine.Write("old", "Isometric", "Final", "Iso.atr");
                mine.Write("check", "Isometric", "Check", "IsoConfig.xml");
                Blocks(theirs, "Elbow", "e", "Valve", "v2");
                Blocks(mine, "Valve", "v1", "Cap", "c");
                theirs.Write("map 2", "Isometric", "IsoSkeyAcadBlockMap.xml");
                mine.Write("map 1", "Isometric", "IsoSkeyAcadBlockMap.xml");
                theirs.Write("bolts", "Isometric", "BoltSizeMappings.xml");
                mine.Write("props", "Isometric", "PropertyTranslationMapping.xml");

                ProjectDiffs diffs = new ProjectDiffs("Iso", null);
                project.Compare(other, diffs);
                // Junk is not reported, and Final's only child is Iso.atr, the one file that
                // differs.
                Assert.Equal(new[] { "Check:eDeleted", "Final:eChanged", "Spool:eAdded" }, Summary(diffs.StyleConflicts.Values));
                Assert.Equal(new[] { "Iso.atr:eChanged" }, Summary(diffs.StyleConflicts["Final"].ChildConflicts.Values));
                Assert.Equal(new[] { "Cap:eDeleted", "Elbow:eAdded", "Valve:eChanged" }, Summary(diffs.BlockConflicts.Values));
                Assert.Equal(new[] { "BoltSizeMappings.xml:eAdded", "IsoSkeyAcadBlockMap.xml:eChanged", "PropertyTranslationMapping.xml:eDeleted" },
                    Summary(diffs.SupportFileConflicts.Values));

                SelectAll(diffs.StyleConflicts.Values.Concat(diffs.BlockConflicts.Values).Concat(diffs.SupportFileConflicts.Values));
                project.Merge(other, diffs, true);
                // Reads Iso.atr for Final and IsoConfig.xml for the others: Spool was copied,
                // Final's Iso.atr took theirs' text, and Check was removed.
                Assert.Equal(new[] { "spool", "new", null }, new[] { "Spool", "Final", "Check" }.Select(s => Read(mine, "Isometric", s, s == "Final" ? "Iso.atr" : "IsoConfig.xml")));
                // Junk, which was never reported, is not copied into mine.
                Assert.False(Directory.Exists(mine.PathOf("Isometric", "Junk")));
                Assert.Equal(new[] { "map 2", "bolts", null }, new[] { "IsoSkeyAcadBlockMap.xml", "BoltSizeMappings.xml", "PropertyTranslationMapping.xml" }.Select(f => Read(mine, "Isometric", f)));
                // Reads the merged symbol drawing into an empty database so its blocks dictionary
                // can be checked.
                Database blocks = new Database(false, true);
                blocks.ReadDwgFile(mine.PathOf("Isometric", "IsoSymbolStyles.dwg"), FileShare.Read, true, null);
                DBDictionary merged = Dictionary(blocks, Project.BlocksDictionary);
                // Cap is removed, Elbow is added, and Valve now holds theirs' text v2.
                Assert.Equal(new[] { "Elbow", "Valve" }, merged.Entries.Select(e => e.Key).OrderBy(k => k));
                Assert.Equal("v2", ((Xrecord)blocks.TransactionManager.StartTransaction().GetObject(merged.GetAt("Valve"), OpenMode.ForRead)).Data.AsArray()[0].Value);
                // The iso styles heading is logged at level 2, hence four leading spaces.
                Assert.Contains("    Iso Styles", diffs.Log);
            }
        }
    }
}
