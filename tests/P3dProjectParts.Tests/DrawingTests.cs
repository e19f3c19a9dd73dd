/*
 * Tests how piping and iso projects handle drawings: spec sync-time records, line group
 * acquisition records, group id lookup, auditing away empty line groups, the version-changed
 * drawing event, the drawing hint, and fingerprint GUIDs. The nested Plant class builds the shared
 * piping fixture. Plant.Record reads back Xrecords from the drawing's named objects dictionary,
 * which is how the tests see what the project wrote into the drawing. The iso tests instead work
 * on a drawing saved to disk, since the fingerprint is written into the file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PnPCommonDbx;
using Autodesk.ProcessPower.ProjectManager;
using Xunit;

namespace Autodesk.ProcessPower.P3dProjectParts.Tests
{
    public class DrawingTests
    {
        /// <summary>A piping project with an open drawing holding two line groups: one with a pipe drawn in it, one empty.</summary>
        private sealed class Plant
        {
            public Plant(TestHost host)
            {
                // GetFingerprintGuid registers Unit1.dwg as a project drawing without writing the
                // file. The in-memory Database is then registered under that GUID, and the
                // returned DwgId is what the relationship rows and row links refer to.
                Project = host.CreatePiping();
                Db = Project.DataLinksManager.GetPnPDatabase();
                bool same = false;
                PnPSyncConflicts conflicts = null;
                Guid = Project.GetFingerprintGuid(host.PathOf("Unit1.dwg"), "Unit 1", ref same, ref conflicts);
                Dwg = new Database(true, false);
                DwgId = Project.DataLinksManager.RegisterDrawing(Guid, Dwg);
                // The two pipes use different specs. Only CS150 is expected from
                // GetSpecFilesUsedInCurrentDb, and only CS150 gets a spec sheet.
                Pipe = AddRow("Pipe", "Spec", "CS150");
                AddRow("Pipe", "Spec", "CustomParts Imperial");
                LineGroup = AddRow("P3dLineGroup");
                EmptyLineGroup = AddRow("P3dLineGroup");
                // Both line groups belong to the drawing, but only LineGroup holds a part. The
                // group id and audit tests depend on that difference.
                AddRow("P3dDrawingLineGroupRelationship", "Drawing", DwgId, "LineGroup", LineGroup);
                AddRow("P3dDrawingLineGroupRelationship", "Drawing", DwgId, "LineGroup", EmptyLineGroup);
                AddRow("P3dLineGroupPartRelationship", "LineGroup", LineGroup, "Part", Pipe);
                // Every Pipe row is linked to the drawing.
                foreach (PnPRow row in Db.Tables["Pipe"].Select())
                    Project.DataLinksManager.LinkRow(row.RowId, DwgId);
                host.AddSpec(Project, "CS150", "data");
            }

            public PipingProject Project;
            public PnPDatabase Db;
            public string Guid;
            public Database Dwg;
            public int DwgId, Pipe, LineGroup, EmptyLineGroup;

            /// <summary>
            /// Arguments after the table name alternate column name and value, as in ("Pipe",
            /// "Spec", "CS150"). The returned id is the new row's id.
            /// </summary>
            public int AddRow(string table, params object[] values) { return TestHost.AddRow(Db, table, values); }

            /// <summary>
            /// Returns the values of the Xrecord under key in the named dictionary, or null when
            /// either the dictionary or the key is absent. For example, ("P3dSpecSynqDict",
            /// "CS150") gives the recorded ticks first and an update flag second.
            /// </summary>
            public object[] Record(string dictionary, string key)
            {
                Transaction ta = Dwg.TransactionManager.StartTransaction();
                DBDictionary nod = (DBDictionary)ta.GetObject(Dwg.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!nod.Contains(dictionary))
                    return null;
                DBDictionary dict = (DBDictionary)ta.GetObject(nod.GetAt(dictionary), OpenMode.ForRead);
                if (!dict.Contains(key))
                    return null;
                return ((Xrecord)ta.GetObject(dict.GetAt(key), OpenMode.ForRead)).Data.AsArray().Select(v => v.Value).ToArray();
            }

            public List<int> Acquired()
            {
                // Item2 of each acquisition is the table name. The row ids of every P3dLineGroup
                // entry are flattened into one list.
                return Project.ExternalAcquisitions.Where(a => a.Item2 == "P3dLineGroup").SelectMany(a => a.Item3).ToList();
            }
        }

        [Fact]
        public void SpecSyncTimesAreRecordedAndDecideWhichSpecsMaySkipAnUpdate()
        {
            using (TestHost host = new TestHost())
            {
                Plant plant = new Plant(host);
                StringCollection used = plant.Project.GetSpecFilesUsedInCurrentDb(plant.Dwg);
                Assert.Equal(new[] { "CS150" }, used.Cast<string>());
                // Before anything is recorded in the drawing, CS150 is reported but not as needing
                // an update.
                Assert.False(plant.Project.GetSpecFilesNeedUpdate(plant.Dwg, used)["CS150"]);

                // The recorded value is the .pspx last-write time in ticks. Once it matches, no
                // spec is returned at all.
                plant.Project.AddDwgSpecSyncTimes(plant.Dwg);
                Assert.Equal(File.GetLastWriteTime(host.PathOf("Spec Sheets", "CS150.pspx")).Ticks, plant.Record("P3dSpecSynqDict", "CS150")[0]);
                Assert.Empty(plant.Project.GetSpecFilesNeedUpdate(plant.Dwg, used));

                // Passing true stores 1 as the record's second value, and the spec is then
                // reported as needing an update.
                Assert.True(plant.Project.UpdateDwgSpecSyncTimes(new Dictionary<string, bool> { { "CS150", true } }, plant.Dwg));
                Assert.Equal(1, plant.Record("P3dSpecSynqDict", "CS150")[1]);
                Assert.True(plant.Project.GetSpecFilesNeedUpdate(plant.Dwg, used)["CS150"]);
            }
        }

        [Fact]
        public void SpecNewerThanItsRecordOrNewerUpdateSettingsNeedAnUpdate()
        {
            using (TestHost host = new TestHost())
            {
                Plant plant = new Plant(host);
                StringCollection used = plant.Project.GetSpecFilesUsedInCurrentDb(plant.Dwg);
                plant.Project.UpdateDwgSpecSyncTimes(new Dictionary<string, bool> { { "CS150", true } }, plant.Dwg);
                // These assertions pin how the file time is compared with the record. A .pspx time
                // one hour ahead gives false, and one hour back gives true.
                File.SetLastWriteTime(host.PathOf("Spec Sheets", "CS150.pspx"), DateTime.Now.AddHours(1));
                Assert.False(plant.Project.GetSpecFilesNeedUpdate(plant.Dwg, used)["CS150"]);

                File.SetLastWriteTime(host.PathOf("Spec Sheets", "CS150.pspx"), DateTime.Now.AddHours(-1));
                Assert.True(plant.Project.GetSpecFilesNeedUpdate(plant.Dwg, used)["CS150"]);
                // A PnP3dSpecUpdateSettingTimeStamp later than PnP3dSpecCheckUpdateTimeStamp turns
                // the same spec back to false.
                plant.Project.SetProjectVariable("PnP3dSpecCheckUpdateTimeStamp", DateTime.Now.AddMinutes(-5).Ticks.ToString());
                plant.Project.SetProjectVariable("PnP3dSpecUpdateSettingTimeStamp", DateTime.Now.Ticks.ToString());
                Assert.False(plant.Project.GetSpecFilesNeedUpdate(plant.Dwg, used)["CS150"]);
            }
        }

        [Fact]
        public void LineGroupsAreReacquiredOnlyWhenNewerThanTheirRecord()
        {
            using (TestHost host = new TestHost())
            {
                Plant plant = new Plant(host);
                StringCollection tables = new StringCollection { "Pipe" };
                // The first pass acquires both groups, even the empty one. Each group's record
                // holds the row Timestamp as its first value.
                Assert.True(plant.Project.UpdateExternalAcquisitionValues(plant.Dwg, tables));
                Assert.Equal(new[] { plant.LineGroup, plant.EmptyLineGroup }, plant.Acquired());
                Assert.Equal(plant.Db.GetRow(plant.LineGroup).Timestamp, plant.Record("P3dLineGroupAcquire", plant.LineGroup.ToString())[0]);

                // The list is cleared so the next pass shows only what it acquires. With records
                // matching the rows, nothing is acquired again.
                plant.Project.ExternalAcquisitions.Clear();
                plant.Project.UpdateExternalAcquisitionValues(plant.Dwg, tables);
                Assert.Empty(plant.Acquired());

                // Marking only the empty group modified makes it the only one acquired again.
                plant.Db.GetRow(plant.EmptyLineGroup).SetModified();
                plant.Project.UpdateExternalAcquisitionValues(plant.Dwg, tables);
                Assert.Equal(new[] { plant.EmptyLineGroup }, plant.Acquired());
            }
        }

        [Fact]
        public void GroupIdsAreThoseDrawnInTheDrawingOrAllWithOrWithoutItems()
        {
            using (TestHost host = new TestHost())
            {
                Plant plant = new Plant(host);
                // With the drawing and false, only LineGroup is returned, although both groups
                // relate to the drawing. With no drawing, true restricts the result to groups that
                // hold parts and false returns every group.
                Assert.Equal(new[] { plant.LineGroup }, plant.Project.GetGroupIds(plant.Dwg, false));
                Assert.Equal(new[] { plant.LineGroup }, plant.Project.GetGroupIds(null, true));
                Assert.Equal(new[] { plant.LineGroup, plant.EmptyLineGroup }, plant.Project.GetGroupIds(null, false));
            }
        }

        [Fact]
        public void AuditRemovesLineGroupsWithoutParts()
        {
            using (TestHost host = new TestHost())
            {
                Plant plant = new Plant(host);
                List<PnPProjectAuditionEventArgs> events = new List<PnPProjectAuditionEventArgs>();
                plant.Project.AuditEventOccurred += (s, e) => events.Add(e);
                // The audit raises exactly one event, carrying the empty group's id and the Delete
                // state. Afterwards the group is gone from the table.
                Assert.Equal(Project.CompressAuditError.eAuditSuccessful, plant.Project.Audit());
                Assert.Equal(plant.EmptyLineGroup.ToString(), Assert.Single(events).CustomObjectValue);
                Assert.Equal(PnPAuditState.Delete, events[0].State);
                Assert.Equal(new[] { plant.LineGroup }, plant.Db.Tables["P3dLineGroup"].Select().Select(r => r.RowId));
                // Reopening from disk shows that the audit saved the removal of the empty group's
                // drawing relationship.
                PnPDatabase saved = host.Reopen(plant.Project).DataLinksManager.GetPnPDatabase();
                Assert.Equal(new object[] { plant.LineGroup }, saved.Tables["P3dDrawingLineGroupRelationship"].Select().Select(r => r["LineGroup"]));
            }
        }

        [Fact]
        public void VersionChangedDrawingGetsItsRecordsAndVariables()
        {
            using (TestHost host = new TestHost())
            {
                Plant plant = new Plant(host);
                // The system variable and WeldDiameter are set before the event, so the
                // version-changed handling is expected to copy both into the variables dictionary.
                // Its line group and spec records are expected too.
                Application.SetSystemVariable("PLANTWELDDISPLAY", 1);
                plant.Project.WeldDiameter = 7.5;
                plant.Project.DataLinksManager.RaiseDrawingEvent(DrawingEventType.eVersionChanged, plant.DwgId);
                Assert.NotNull(plant.Record("P3dLineGroupAcquire", plant.EmptyLineGroup.ToString()));
                Assert.NotNull(plant.Record("P3dSpecSynqDict", "CS150"));
                Assert.Equal(1, plant.Record(PnPCommonUtilsDbxMgd.VariablesDictionary, "PLANTWELDDISPLAY")[0]);
                Assert.Equal(7.5, plant.Record(PnPCommonUtilsDbxMgd.VariablesDictionary, "WELDDIAMETER")[0]);
                // PlantInsulationColor was never set, and no record for it is expected.
                Assert.Null(plant.Record(PnPCommonUtilsDbxMgd.VariablesDictionary, "PlantInsulationColor"));

            }
        }

        [Fact]
        public void DrawingHintCarriesTheProjectUnits()
        {
            using (TestHost host = new TestHost())
            {
                Plant plant = new Plant(host);
                using (Transaction ta = plant.Dwg.TransactionManager.StartTransaction())
                {
                    // The hint is read back in the same transaction that wrote it. It carries the
                    // project's units, here "eImperial".
                    Assert.True(plant.Project.WriteHintToDictionary(ta, plant.Dwg, plant.Guid, "Unit1.dwg", "Piping"));
                    PnPDrawingHintInfo hint = new PnPDrawingHintInfo(ta, plant.Dwg);
                    Assert.Equal("eImperial", hint.UnitType);
                }
            }
        }

        [Fact]
        public void IsoDrawingGetsItsFingerprintGuidWrittenOnce()
        {
            using (TestHost host = new TestHost())
            {
                IsoProject iso = host.CreateIso();
                string file = host.PathOf("Iso1.dwg");
                // The empty drawing is saved to disk because UpdateDrawingFingerprintGuid works on
                // the file.
                new Database(true, false).SaveAs(file, DwgVersion.Current);
                bool same = false;
                PnPSyncConflicts conflicts = null;
                string guid = iso.GetFingerprintGuid(file, "Iso 1", ref same, ref conflicts);
                // The new drawing item is expected to sit under the "Isometric" folder item.
                Assert.Equal("Isometric", iso.FindProjectItem(iso.FindProjectItem(guid).ParentGuid).Name);

                Assert.True(iso.UpdateDrawingFingerprintGuid(guid));
                // The file is read back with ReadDwgFile to check that the GUID was stored in the
                // drawing itself.
                Database db = new Database(false, true);
                db.ReadDwgFile(file, FileShare.Read, true, null);
                Assert.Equal(guid, db.FingerprintGuid);
                // Calling again with the GUID in upper case still returns true but must leave the
                // file's write time unchanged.
                DateTime written = File.GetLastWriteTimeUtc(file);
                Assert.True(iso.UpdateDrawingFingerprintGuid(guid.ToUpperInvariant()));
                Assert.Equal(written, File.GetLastWriteTimeUtc(file));
            }
        }

        [Fact]
        public void FingerprintNeedsAnExistingProjectDrawing()
        {
            using (TestHost host = new TestHost())
            {
                IsoProject iso = host.CreateIso();
                bool same = false;
                PnPSyncConflicts conflicts = null;
                // A GUID registered for a file that does not exist gives false. An empty string
                // and an unregistered GUID throw different argument exceptions.
                string guid = iso.GetFingerprintGuid(host.PathOf("Missing.dwg"), "Missing", ref same, ref conflicts);
                Assert.False(iso.UpdateDrawingFingerprintGuid(guid));
                Assert.Throws<ArgumentNullException>(() => iso.UpdateDrawingFingerprintGuid(string.Empty));
                Assert.Throws<ArgumentException>(() => iso.UpdateDrawingFingerprintGuid(System.Guid.NewGuid().ToString()));
            }
        }
    }
}
