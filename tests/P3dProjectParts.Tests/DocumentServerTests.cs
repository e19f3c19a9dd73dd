/*
 * Tests how piping and iso projects move onto a file-backed document server and back: upload when
 * document management is enabled, download into a second TestHost folder, refresh of equipment
 * templates, submitting a new iso style, and reporting setting files that differ from the server.
 * The helpers build the shared starting state in a fixed order. Vault signs in and sets the
 * plant's DocumentService. PipingOnServer and IsoOnServer create the project, write their extra
 * files, save, and only then enable document management at the server root. That order makes every
 * file already on disk part of the first upload, which the tests check right after.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PnP3dIsoDbx;
using Autodesk.ProcessPower.ProjectManager;
using Xunit;

namespace Autodesk.ProcessPower.P3dProjectParts.Tests
{
    public class DocumentServerTests
    {
        /// <summary>
        /// The first five names are the files project creation already leaves behind.
        /// PipingOnServer writes only the rest through Skip(5), so moving an entry across that
        /// boundary changes which files get written.
        /// </summary>
        private static readonly string[] PipingFiles =
        {
            "Piping.xml", "Piping.dcf", "DefaultConnectorsConfig.xml", "PipeBendConfig.xml", "projSymbolStyle.dwg", "PIDTo3dClassMapping.xml",
            "PIDToSpecClassMapping.xml", "ProjectSetupSpecUpdateSettings.xml", Path.Combine("Equipment Templates", "Pump.peqs")
        };

        /// <summary>
        /// The server keeps its store under the host's "vault" folder. Making it the plant's
        /// DocumentService is what later project calls such as UploadEquipmentSnapShotFile go
        /// through.
        /// </summary>
        private static DocumentServer Vault(TestHost host)
        {
            DocumentServer srv = new DocumentServer("Vault", host.PathOf("vault"));
            srv.SignIn();
            host.Plant.DocumentService = srv;
            return srv;
        }

        /// <summary>
        /// Each file from index 5 on gets the content "&lt;relative name&gt; content". The
        /// equipment template test compares against that text to prove Pump.peqs came back from the
        /// server.
        /// </summary>
        private static PipingProject PipingOnServer(TestHost host, DocumentServer srv)
        {
            PipingProject project = host.CreatePiping();
            foreach (string file in PipingFiles.Skip(5))
                host.Write(file + " content", file);
            host.AddSpec(project, "CS150", "data");
            project.Save();
            // An empty path gives the server's root folder as the place the project goes.
            project.EnableDocumentManagement(srv, srv.GetDocFolder(string.Empty));
            return project;
        }

        /// <summary>
        /// GetDocFile's result is passed on without a check, so the file must already exist on the
        /// server. The download lands at the same relative path under the given host.
        /// </summary>
        private static void Fetch(DocumentServer srv, TestHost host, string file)
        {
            DocFile docFile = srv.GetDocFile(file);
            srv.DownloadDocVersion(docFile, srv.GetLatestDocumentVersion(docFile), host.PathOf(file));
        }

        private static void AssertSameFiles(TestHost from, TestHost to, IEnumerable<string> files)
        {
            // Compares text content. The file name is the failure message, and a file missing in
            // the target host fails the same check.
            foreach (string file in files)
                Assert.True(File.Exists(to.PathOf(file)) && File.ReadAllText(to.PathOf(file)) == File.ReadAllText(from.PathOf(file)), file);
        }

        [Fact]
        public void PipingProjectGoesOntoTheServerAndComesBackIntoAnotherFolder()
        {
            using (TestHost host = new TestHost())
            using (TestHost other = new TestHost())
            {
                DocumentServer srv = Vault(host);
                PipingProject project = PipingOnServer(host, srv);
                Assert.All(PipingFiles, f => Assert.NotNull(srv.GetDocFile(f)));
                // Only the .pspx is expected in the upload list, while both spec files are
                // expected after the download.
                string[] spec = { Path.Combine("Spec Sheets", "CS150.pspx"), Path.Combine("Spec Sheets", "CS150.pspc") };
                // Both sides are sorted, so the order the project lists its files in does not
                // matter. The list must hold exactly PipingFiles, Piping.dwt and the .pspx, with
                // nothing else.
                Assert.Equal(PipingFiles.Concat(new[] { "Piping.dwt", spec[0] }).Select(f => host.PathOf(f)).OrderBy(f => f), project.CollectProjectFilesForDocUpload().OrderBy(f => f));

                other.Plant.DocumentService = srv;
                // Only Piping.xml and Piping.dcf are fetched by hand, enough for the copy to open.
                // DownloadFromDocumentServer is expected to bring everything else, spec sheets
                // included.
                Fetch(srv, other, "Piping.xml");
                Fetch(srv, other, "Piping.dcf");
                PipingProject copy = new PipingProject();
                copy.OwnerPlantProject = other.Plant;
                Assert.True(copy.Open(other.PathOf("Piping.xml")));
                copy.DownloadFromDocumentServer(srv, true);
                AssertSameFiles(host, other, PipingFiles.Concat(spec));
            }
        }

        [Fact]
        public void EquipmentTemplatesAreUploadedToAVaultAndRefreshedFromIt()
        {
            using (TestHost host = new TestHost())
            {
                DocumentServer vault = Vault(host);
                PipingProject project = PipingOnServer(host, vault);
                string tank = host.Write("tank", "Equipment Templates", "Tank.peqs");
                // While a DocumentService named "Default" is set, the upload is expected to leave
                // the vault without Tank.peqs. Calling the same method again after switching back
                // to the vault adds the file.
                host.Plant.DocumentService = new DocumentServer("Default", host.PathOf("local"));
                project.UploadEquipmentSnapShotFile(tank);
                host.Plant.DocumentService = vault;
                Assert.Null(vault.GetDocFile(Path.Combine("Equipment Templates", "Tank.peqs")));
                project.UploadEquipmentSnapShotFile(tank);
                Assert.NotNull(vault.GetDocFile(Path.Combine("Equipment Templates", "Tank.peqs")));

                // Tank.peqs is removed locally and Pump.peqs is overwritten. The refresh is
                // expected to restore the first and reset the second to the server's copy.
                File.Delete(tank);
                host.Write("changed", "Equipment Templates", "Pump.peqs");
                project.GetLatestEquipmentSnapShotFilesFromDocumentServer(vault);
                Assert.Equal("tank", File.ReadAllText(tank));
                Assert.Equal(Path.Combine("Equipment Templates", "Pump.peqs") + " content", File.ReadAllText(host.PathOf("Equipment Templates", "Pump.peqs")));
            }
        }

        [Fact]
        public void ChangedPipingSettingFilesAreReportedAgainstTheServer()
        {
            using (TestHost host = new TestHost())
            {
                DocumentServer srv = Vault(host);
                PipingProject project = PipingOnServer(host, srv);
                host.Write("changed", "DefaultConnectorsConfig.xml");
                host.Write("new", "Equipment Templates", "Tank.peqs");
                File.Delete(host.PathOf("Equipment Templates", "Pump.peqs"));
                File.Delete(host.PathOf("PIDToSpecClassMapping.xml"));

                // A single ChangedFiles collects both calls. Deleted is checked with Contains
                // after the second call, so the check holds whatever the first call's entries do
                // there.
                ChangedFiles changes = new ChangedFiles();
                // In SettingFile mode the new and removed equipment templates are not expected to
                // appear. Only the changed connector config and the deleted class mapping are
                // reported.
                project.CollectChangedSettingFiles(changes, CollectChangedSettingFilesSetting.SettingFile);
                Assert.Equal(new[] { "DefaultConnectorsConfig.xml" }, changes.Changed);
                Assert.Equal(new[] { "PIDToSpecClassMapping.xml" }, changes.Deleted);
                Assert.Empty(changes.Added);

                // SupportFile mode is expected to report the equipment template changes that
                // SettingFile mode left out.
                project.CollectChangedSettingFiles(changes, CollectChangedSettingFilesSetting.SupportFile);
                Assert.Equal(new[] { Path.Combine("Equipment Templates", "Tank.peqs") }, changes.Added);
                Assert.Contains(Path.Combine("Equipment Templates", "Pump.peqs"), changes.Deleted);
            }
        }

        /// <summary>An iso project put on the server, with a style (its config, settings referring to a shared file,
        /// a PCF, a drawing), a folder that is no style, and a common config file.</summary>
        private static IsoProject IsoOnServer(TestHost host, DocumentServer srv, string style)
        {
            IsoProject iso = host.CreateIso();
            // The file directly under Isometric is a common config. The "Junk" folder is expected
            // to be absent both from the server and from the upload list.
            host.Write("config", "Isometric", "IsoSkeyAcadBlockMap.xml");
            host.Write("junk", "Isometric", "Junk", "Iso.atr");
            AddStyle(host, style);
            host.Write("drawing", "Isometric", style, "ProdIsos", "Drawings", "L1.dwg");
            bool same = false;
            PnPSyncConflicts conflicts = null;
            // Registering L1.dwg through GetFingerprintGuid makes it a project drawing, so it is
            // expected on the server after enabling.
            iso.GetFingerprintGuid(host.PathOf("Isometric", style, "ProdIsos", "Drawings", "L1.dwg"), "L1", ref same, ref conflicts);
            iso.Save();
            iso.EnableDocumentManagement(srv, srv.GetDocFolder(string.Empty));
            return iso;
        }

        private static void AddStyle(TestHost host, string style)
        {
            host.Write("style", "Isometric", style, "IsoConfig.xml");
            host.Write("attributes", "Isometric", style, "Iso.atr");
            host.Write("pcf", "Isometric", style, "PCFs", "a.pcf");
            host.Write("title", "Isometric", "Shared", "Title.dwg");
            host.Write("preview", "Isometric", "Live Preview", "Sample PCF", "SampleIsoPreview.pcf");
            // The output directories are relative names under the style folder. The sample PCF
            // path climbs one level with "..", from the style folder to Isometric. IsoPaths holds
            // an absolute path to the shared Title.dwg. Both referenced files are expected to be
            // uploaded and downloaded as well.
            PnPClientIsoSettings settings = new PnPClientIsoSettings { ProdOutputDirectory = "ProdIsos", PCFsOutputDirectory = "PCFs" };
            settings.IsoSamplePcfPath = Path.Combine("..", "Live Preview", "Sample PCF", "SampleIsoPreview.pcf");
            settings.IsoPaths.Add(new PnPIsoPath { PathValue = host.PathOf("Isometric", "Shared", "Title.dwg") });
            // The settings are stored as XML in ClientConfig.isf inside the style folder.
            using (FileStream stream = File.Create(host.PathOf("Isometric", style, "ClientConfig.isf")))
                new XmlSerializer(typeof(PnPClientIsoSettings)).Serialize(stream, settings);
        }

        /// <summary>
        /// Order matters: indices 2 to 5 are the style's own IsoConfig.xml, Iso.atr,
        /// ClientConfig.isf and PCF, which the submit test selects with Take(6).Skip(2).
        /// </summary>
        private static string[] IsoFiles(string style)
        {
            return new[]
            {
                "Iso.xml", Path.Combine("Isometric", "IsoSkeyAcadBlockMap.xml"), Path.Combine("Isometric", style, "IsoConfig.xml"),
                Path.Combine("Isometric", style, "Iso.atr"), Path.Combine("Isometric", style, "ClientConfig.isf"), Path.Combine("Isometric", style, "PCFs", "a.pcf"),
                Path.Combine("Isometric", "Shared", "Title.dwg"), Path.Combine("Isometric", "Live Preview", "Sample PCF", "SampleIsoPreview.pcf"),
                Path.Combine("Isometric", style, "ProdIsos", "Drawings", "L1.dwg")
            };
        }

        [Fact]
        public void IsoProjectGoesOntoTheServerAndComesBackIntoAnotherFolder()
        {
            using (TestHost host = new TestHost())
            using (TestHost other = new TestHost())
            {
                DocumentServer srv = Vault(host);
                IsoProject iso = IsoOnServer(host, srv, "Final");
                Assert.All(IsoFiles("Final"), f => Assert.NotNull(srv.GetDocFile(f)));
                Assert.Null(srv.GetDocFolder(Path.Combine("Isometric", "Junk")));
                List<string> listed = iso.CollectProjectFilesForDocUpload();
                Assert.All(IsoFiles("Final"), f => Assert.Contains(host.PathOf(f), listed));
                // The file in the non-style folder must not be listed, even though it has the same
                // name as a style's Iso.atr.
                Assert.DoesNotContain(host.PathOf("Isometric", "Junk", "Iso.atr"), listed);

                other.Plant.DocumentService = srv;
                Fetch(srv, other, "Iso.xml");
                // Iso.dcf is copied straight from the first host rather than fetched from the
                // server.
                File.Copy(host.PathOf("Iso.dcf"), other.PathOf("Iso.dcf"));
                IsoProject copy = new IsoProject();
                copy.OwnerPlantProject = other.Plant;
                Assert.True(copy.Open(other.PathOf("Iso.xml")));
                copy.DownloadFromDocumentServer(srv, true);
                AssertSameFiles(host, other, IsoFiles("Final"));
                // The empty ProdIsos/Drawings folder is expected to be recreated along with the
                // files.
                Assert.True(Directory.Exists(other.PathOf("Isometric", "Final", "ProdIsos", "Drawings")));
            }
        }

        [Fact]
        public void SubmittingCreatesTheStylesTheServerLacks()
        {
            using (TestHost host = new TestHost())
            {
                DocumentServer srv = Vault(host);
                IsoProject iso = IsoOnServer(host, srv, "Final");
                // A second style is added only after document management is on, so the server
                // lacks it until SubmitProjectItems runs with the comment "new style".
                AddStyle(host, "Spool");
                PnPSyncConflicts conflicts;
                iso.SubmitProjectItems(srv, "new style", null, out conflicts);
                Assert.All(IsoFiles("Spool").Take(6).Skip(2), f => Assert.NotNull(srv.GetDocFile(f)));
                // Besides the style's files, its output folder tree is expected on the server.
                Assert.NotNull(srv.GetDocFolder(Path.Combine("Isometric", "Spool", "ProdIsos", "Drawings")));
            }
        }

        [Fact]
        public void ChangedIsoSettingFilesAreReportedAgainstTheServer()
        {
            using (TestHost host = new TestHost())
            {
                DocumentServer srv = Vault(host);
                IsoProject iso = IsoOnServer(host, srv, "Final");
                host.Write("changed", "Isometric", "Final", "Iso.atr");
                host.Write("changed", "Isometric", "Shared", "Title.dwg");
                host.Write("template", "Isometric", "Final", "Iso.dwt");
                File.Delete(host.PathOf("Isometric", "IsoSkeyAcadBlockMap.xml"));
                // Puts a file on the server, in a new "Old" folder, that has no local copy; its
                // content is taken from Iso.xml. It is expected to be reported as deleted.
                srv.AddFile(srv.CreateFolder(srv.GetDocFolder("Isometric"), "Old"), "IsoConfig.xml", host.PathOf("Iso.xml"), string.Empty);

                ChangedFiles changes = new ChangedFiles();
                iso.CollectChangedSettingFiles(changes, CollectChangedSettingFilesSetting.SettingFile);
                // Title.dwg counts as a setting file, although it lies in a shared folder, because
                // ClientConfig.isf refers to it.
                Assert.Equal(new[] { Path.Combine("Isometric", "Final", "Iso.atr"), Path.Combine("Isometric", "Shared", "Title.dwg") }, changes.Changed);
                Assert.Equal(new[] { Path.Combine("Isometric", "Final", "Iso.dwt") }, changes.Added);
                Assert.Equal(new[] { Path.Combine("Isometric", "IsoSkeyAcadBlockMap.xml"), Path.Combine("Isometric", "Old", "IsoConfig.xml") }, changes.Deleted);
            }
        }
    }
}
