/*
 * Checks that a TestHost can create a piping project and an iso project from their templates, that
 * each leaves its expected files in the project folder, and that each reopens with the name and
 * description written at creation. Each test keeps its host in a using block, so the host's
 * Dispose runs only after every assertion, including those on the reopened project.
 */
using System.IO;
using Autodesk.ProcessPower.P3dProjectParts;
using Xunit;

namespace Autodesk.ProcessPower.P3dProjectParts.Tests
{
    public class CreateProjectTests
    {
        [Fact]
        public void PipingProjectIsCreatedFromTheTemplateAndOpensAgain()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject created = host.CreatePiping();
                Assert.NotNull(created);
                // The file name is the failure message, so a missing template file is reported by
                // name.
                foreach (string file in new[] { "Piping.xml", "Piping.dcf", "DefaultConnectorsConfig.xml", "PipeBendConfig.xml", "projSymbolStyle.dwg" })
                    Assert.True(File.Exists(host.PathOf(file)), file);
                Assert.Equal(host.PathOf("DefaultConnectorsConfig.xml"), created.DefaultConnectorsConfigFile);
                Assert.True(host.Plant.DataLinksManagers.Contains(host.PathOf("Piping.dcf")));
                Assert.True(Directory.Exists(host.PathOf("Equipment Templates")));
                // Spec items are built before the reopen, so the project that gets reopened is one
                // that already has them.
                created.CreateSpecItemsFromSpecFolder();

                PipingProject opened = host.Reopen(created);
                Assert.Equal("Plant", opened.ProjectName);
                Assert.Equal("Piping project", opened.ProjectDescription);
                Assert.Equal(host.PathOf("PipeBendConfig.xml"), opened.PipeBendConfigFile);
                Assert.NotNull(opened.ConnectionManager);
            }
        }

        [Fact]
        public void IsoProjectIsCreatedFromTheTemplate()
        {
            using (TestHost host = new TestHost())
            {
                IsoProject created = host.CreateIso();
                Assert.True(File.Exists(host.PathOf("Iso.xml")));
                Assert.True(File.Exists(host.PathOf("Iso.dcf")));

                IsoProject opened = host.Reopen(created);
                Assert.Equal("Plant", opened.ProjectName);
                Assert.Equal("Iso project", opened.ProjectDescription);
                // The reopened iso project is expected to carry the drawing custom properties
                // table in its database.
                Assert.True(opened.DataLinksManager.GetPnPDatabase().Tables.Contains("PnPDrawingCustomProperties"));
            }
        }
    }
}
