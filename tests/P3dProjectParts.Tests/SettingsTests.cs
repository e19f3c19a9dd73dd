/*
 * Tests for the piping project's stored settings: weld defaults and values, reference dimension
 * settings, project units, support file paths, and a few queries made of the piping part. Most
 * tests set values, call host.Reopen, and check the values read back from the returned project.
 * Weld defaults depend on ProjectUnitsType, so the same property reads differently after a switch
 * to metric.
 */
using System.Linq;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.ProjectManager;
using Xunit;

namespace Autodesk.ProcessPower.P3dProjectParts.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void WeldSettingsDefaultByUnitsAndKeepWhatIsSet()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                // These are the imperial defaults. After switching to metric, the defaults read
                // are 3.0 for the gap and 6.0 for the diameter.
                Assert.Equal(0.125, project.WeldGapSize);
                Assert.Equal(240.0, project.AutoWeldDistance);
                Assert.Equal("FIELD", project.WeldAddShopFieldType);
                project.ProjectUnitsType = ProjectUnitsType.eMetric;
                Assert.Equal(3.0, project.WeldGapSize);
                Assert.Equal(6.0, project.WeldDiameter);

                project.UseWeldGaps = true;
                project.MinimumPipeLength = 30.5;
                // An int is assigned here and comes back as the double 10.0.
                project.WaferBoltRounding = 10;
                project.WeldAddShopFieldType = "SHOP";
                project = host.Reopen(project);
                Assert.True(project.UseWeldGaps);
                Assert.Equal(30.5, project.MinimumPipeLength);
                Assert.Equal(10.0, project.WaferBoltRounding);
                Assert.Equal("SHOP", project.WeldAddShopFieldType);
            }
        }

        [Fact]
        public void RefDimSettingsAreStoredOrDefaulted()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                RefDimSettings settings;
                // Nothing has been stored for Pipeline, yet the call succeeds and returns the
                // defaults.
                Assert.True(project.GetRefDimSettings(RefCategory.Pipeline, out settings));
                Assert.Equal(RefCenterline.Centerline, settings.m_centerline);
                Assert.Equal(MessageEnclosure.RoundEndedBox, settings.m_enclosure);
                Assert.Equal("Pipeline#(PipeRunComponent.LineNumberTag)", settings.m_message);

                settings = new RefDimSettings { m_centerline = RefCenterline.Phantom, m_enclosure = MessageEnclosure.Ellipse, m_message = "Wall, #(Wall.Tag)" };
                Assert.True(project.SetRefDimSettings(RefCategory.Wall, settings));
                project = host.Reopen(project);
                Assert.True(project.GetRefDimSettings(RefCategory.Wall, out settings));
                Assert.Equal(RefCenterline.Phantom, settings.m_centerline);
                Assert.Equal(MessageEnclosure.Ellipse, settings.m_enclosure);
                Assert.Equal("Wall, #(Wall.Tag)", settings.m_message);
            }
        }

        /// <summary>
        /// Each stored string must be rejected: the first has only two parts, and the others put 42
        /// where a centerline or an enclosure name belongs.
        /// </summary>
        [Theory]
        [InlineData("Phantom,Circular")]
        [InlineData("42,Circular,Grid")]
        [InlineData("Phantom,42,Grid")]
        public void BadStoredRefDimSettingsFallBackToTheDefaults(string stored)
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                // The project variable is keyed by the category's name, which is where
                // GetRefDimSettings reads it from.
                project.SetProjectVariable(RefCategory.GridLine.ToString(), stored);
                RefDimSettings settings;
                // The read still succeeds and falls back to the GridLine defaults: DashedExisting,
                // Circular and "Gridline".
                Assert.True(project.GetRefDimSettings(RefCategory.GridLine, out settings));
                Assert.Equal(RefCenterline.DashedExisting, settings.m_centerline);
                Assert.Equal(MessageEnclosure.Circular, settings.m_enclosure);
                Assert.Equal("Gridline", settings.m_message);
            }
        }

        [Fact]
        public void ProjectUnitsAreKeptInThePropertyTheXmlAndThe3dManager()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                Assert.Equal(ProjectUnitsType.eImperial, project.ProjectUnitsType);
                // Setting the enum also updates the ProjectUnits string and switches the 3D data
                // links manager's ND units to DN.
                project.ProjectUnitsType = ProjectUnitsType.eMetric;
                Assert.Equal("eMetric", project.ProjectUnits);
                Assert.Equal(Units.DN, project.DataLinksManager3d.NDUnits);

                project = host.Reopen(project);
                Assert.Equal(ProjectUnitsType.eMetric, project.ProjectUnitsType);
                Assert.Equal(Units.DN, project.DataLinksManager3d.NDUnits);
                // Parsing a units name ignores case.
                Assert.Equal(ProjectUnitsType.eMixedMetric, PipingProject.GetUnitsTypeEnumFromString("EMIXEDMETRIC"));
            }
        }

        [Fact]
        public void InvalidUnitsAreNotStored()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                // eNone is not stored, so the previous imperial value remains.
                project.ProjectUnitsType = ProjectUnitsType.eNone;
                Assert.Equal(ProjectUnitsType.eImperial, project.ProjectUnitsType);
                // After Close, setting the units has no effect and the property reads eNone.
                project.Close();
                project.ProjectUnitsType = ProjectUnitsType.eMetric;
                Assert.Equal(ProjectUnitsType.eNone, project.ProjectUnitsType);
            }
        }

        [Fact]
        public void SupportFilesAreReadFromTheLatestProjectXml()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                project.DefaultConnectorsConfigFile = host.PathOf("Config", "Joints.xml");
                project = host.Reopen(project);
                Assert.Equal(host.PathOf("Config", "Joints.xml"), project.DefaultConnectorsConfigFile);
                // With nothing set, the equipment snapshot directory is the Equipment Templates
                // path of the host.
                Assert.Equal(host.PathOf("Equipment Templates"), project.EquipmentSnapshotDirectory);

                // A second PipingProject opened on the same project XML saves a new snapshot
                // directory. The first instance then returns that value, so its getter reflects
                // the saved XML.
                PipingProject other = new PipingProject();
                Assert.True(other.Open(project.ProjectXmlFile));
                other.EquipmentSnapshotDirectory = host.PathOf("Templates");
                other.Save();
                Assert.Equal(host.PathOf("Templates"), project.EquipmentSnapshotDirectory);
            }
        }

        [Fact]
        public void HostQueriesAnswerForThePipingPart()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                bool same = false;
                PnPSyncConflicts conflicts = null;
                // The first call creates the drawing entry and leaves same false. The second call,
                // with the same path and name, returns the same guid and sets same to true.
                string guid = project.GetFingerprintGuid(host.PathOf("Piping", "Unit1.dwg"), "Unit 1", ref same, ref conflicts);
                Assert.False(same);
                Assert.Equal(guid, project.GetFingerprintGuid(host.PathOf("Piping", "Unit1.dwg"), "Unit 1", ref same, ref conflicts));
                Assert.True(same);
                PnPProjectDrawing drawing = (PnPProjectDrawing)project.FindProjectItem(guid);
                // The new drawing's parent item is named Piping, after the folder the file sits
                // in.
                Assert.Equal("Piping", project.FindProjectItem(drawing.ParentGuid).Name);

                bool exists = false;
                project.AddPnPSpecFile(host.Write("<PipePartSpecification Name=\"CS150\" />", "Spec Sheets", "CS150.pspx"), null, "CS150", ref exists);
                // ProjectFiles lists the drawing and the spec file in the order they were added.
                Assert.Equal(new[] { "Unit1.dwg", "CS150.pspx" }, project.ProjectFiles.Select(f => f.Name));

                // In 3D project mode, PnPEquipment maps to an order node whose mode is the 3D
                // drawing mode, and an unknown class gives null.
                DataGridPersistNode order = project.GetDefaultPropertyOrder(PipingProject.ProjectMode3d, "PnPEquipment");
                Assert.Equal(PipingProject.DrawingMode3d, order.Mode);
                Assert.Null(project.GetDefaultPropertyOrder(PipingProject.ProjectMode3d, "Unknown"));
            }
        }
    }
}
