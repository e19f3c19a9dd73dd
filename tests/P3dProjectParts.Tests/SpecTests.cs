/*
 * Tests for how a piping project keeps its pipe spec sheets: installing, finding, renaming and
 * removing them, and listing them in the Spec picklist. WriteSpec writes each spec as a pair of
 * files in Spec Sheets: a .pspc data file and a .pspx XML file whose PipePartSpecification element
 * carries the name. Install adds the .pspx through AddPnPSpecFile and returns the resulting
 * PnPProjectSpecItem. Lookups by spec name and by path ignore case, and a rename moves both files
 * and changes the name inside the XML.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.ProjectManager.SchemaData;
using Xunit;

namespace Autodesk.ProcessPower.P3dProjectParts.Tests
{
    public class SpecTests
    {
        /// <summary>
        /// The .pspc is written first, and the full path of the .pspx is returned for the callers
        /// to install or rename.
        /// </summary>
        private static string WriteSpec(TestHost host, string name)
        {
            host.Write("data", "Spec Sheets", name + ".pspc");
            return host.Write("<PipePartSpecification Name=\"" + name + "\" />", "Spec Sheets", name + ".pspx");
        }

        /// <summary>
        /// The title is the name plus " title". Because SpecName still reads as the plain name, the
        /// checks show the spec name is not taken from the title.
        /// </summary>
        private static PnPProjectSpecItem Install(TestHost host, PipingProject project, string name)
        {
            bool exists = false;
            return project.GetSpecItem(project.AddPnPSpecFile(WriteSpec(host, name), null, name + " title", ref exists));
        }

        [Fact]
        public void InstalledSpecIsAProjectItemWithItsFileNames()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                PnPProjectSpecItem item = Install(host, project, "CS150");
                project = host.Reopen(project);

                item = project.GetSpecItem(item.Id);
                // The relative name is under Spec Sheets, and the absolute and universal names are
                // both the full path in the test folder.
                Assert.Equal(Path.Combine("Spec Sheets", "CS150.pspx"), item.RelativeFileName);
                Assert.Equal(host.PathOf("Spec Sheets", "CS150.pspx"), item.AbsoluteFileName);
                Assert.Equal(host.PathOf("Spec Sheets", "CS150.pspx"), item.UniversalFileName);
                Assert.Equal("CS150", item.SpecName);
                // Lookup by spec name ignores case.
                Assert.Equal(host.PathOf("Spec Sheets", "CS150.pspx"), project.GetSpecFileName("cs150"));
                Assert.True(project.SpecExists("CS150"));
            }
        }

        [Fact]
        public void SpecsOfTheFolderAreInstalledAndAFileOutsideItIsNot()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                WriteSpec(host, "CS150");
                WriteSpec(host, "SS300");
                // SpecFileNames counts the files in the folder, while SpecSheetNames lists only
                // installed items, so it is empty before any CreateSpecItem call.
                Assert.Equal(2, project.SpecFileNames.Count);
                Assert.Empty(project.SpecSheetNames);

                // A file name with no file on disk installs no spec.
                project.CreateSpecItem("Missing.pspx");
                Assert.Empty(project.GetSpecs());
                project.CreateSpecItem("SS300.pspx");
                Assert.Equal(new[] { "SS300" }, project.GetSpecNames().Cast<string>());
                // After SS300 is removed, creating items from the folder installs both specs.
                project.RemoveSpecFile(project.FindSpec("ss300").Id);
                project.CreateSpecItemsFromSpecFolder();

                project = host.Reopen(project);
                Assert.Equal(new[] { "CS150", "SS300" }, project.SpecSheetNames.Cast<string>().OrderBy(n => n));
                Assert.Equal(new[] { host.PathOf("Spec Sheets", "CS150.pspx"), host.PathOf("Spec Sheets", "SS300.pspx") },
                    project.SpecFileNames.Cast<string>().OrderBy(n => n));
            }
        }

        [Fact]
        public void SpecFileIsFoundThroughFoldersByAnyOfItsNames()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                PnPProjectSpecItem item = Install(host, project, "CS150");
                PnPProjectItem folder = project.FindProjectItem(project.DataLinksManager.CreateItem("FOLDER", "Specs"));
                // The spec is moved under a new folder item, so FindSpecFile must search inside
                // the folder it is given.
                project.SetItemParent(item.Id, folder.Guid, true);
                List<PnPProjectItem> root = new List<PnPProjectItem> { folder };

                // The spec is found by a lower-case relative path and by the full path, but not by
                // an unknown name. GetSpecItem also accepts the guid.
                Assert.Equal(item.Id, project.FindSpecFile(root, Path.Combine("spec sheets", "cs150.pspx")).Id);
                Assert.Equal(item.Id, project.FindSpecFile(root, host.PathOf("Spec Sheets", "CS150.pspx")).Id);
                Assert.Null(project.FindSpecFile(root, "Other.pspx"));
                Assert.Equal(item.Id, project.GetSpecItem(item.Guid).Id);
                // ProjectFiles still lists the spec after it moves under the folder.
                Assert.Equal(new[] { "CS150.pspx" }, project.ProjectFiles.Select(f => f.Name));
            }
        }

        [Fact]
        public void InstalledSpecIsRenamedWithItsDataFile()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                PnPProjectSpecItem item = Install(host, project, "CS150");
                string renamed = host.PathOf("Spec Sheets", "CS300.pspx");
                // Renaming moves the .pspx and its .pspc and rewrites the Name attribute in the
                // XML to CS300.
                Assert.True(project.RenameSpecFile(item.Id, renamed));

                project = host.Reopen(project);
                Assert.Equal(new[] { "CS300" }, project.GetSpecNames().Cast<string>());
                Assert.Equal(renamed, project.GetSpecFileName("CS300"));
                Assert.Equal(Path.Combine("Spec Sheets", "CS300.pspx"), project.GetSpecItem(item.Id).RelativeFileName);
                Assert.True(File.Exists(host.PathOf("Spec Sheets", "CS300.pspc")));
                Assert.False(File.Exists(host.PathOf("Spec Sheets", "CS150.pspx")));
                Assert.Equal("CS300", (string)XElement.Load(renamed).Attribute("Name"));
            }
        }

        [Fact]
        public void RenameIsRefusedOntoAnExistingFileToTheSameNameAndWithoutTheDataFile()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                string spec = WriteSpec(host, "CS150");
                string other = WriteSpec(host, "SS300");
                // The rename is refused when the target already exists or is the file itself.
                Assert.False(project.RenameSpecFile(spec, other));
                Assert.False(project.RenameSpecFile(spec, spec));
                // With SS300's .pspc deleted, its rename is refused and no .pspc is created.
                File.Delete(host.PathOf("Spec Sheets", "SS300.pspc"));
                Assert.False(project.RenameSpecFile(other, host.PathOf("Spec Sheets", "SS600.pspx")));
                Assert.False(File.Exists(host.PathOf("Spec Sheets", "SS300.pspc")));

                // With both files present and a free target, the rename succeeds and moves the
                // data file too.
                Assert.True(project.RenameSpecFile(spec, host.PathOf("Spec Sheets", "CS600.pspx")));
                Assert.True(File.Exists(host.PathOf("Spec Sheets", "CS600.pspc")));
            }
        }

        [Fact]
        public void RemovedSpecIsNoLongerListed()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                PnPProjectSpecItem item = Install(host, project, "CS150");
                Assert.True(project.RemoveSpecFile(item.Id));
                // A second removal of the same id fails.
                Assert.False(project.RemoveSpecFile(item.Id));
                project = host.Reopen(project);
                Assert.Empty(project.GetSpecs());
                Assert.Null(project.FindSpec("CS150"));
            }
        }

        [Fact]
        public void SpecPicklistListsTheProjectsSpecsReadOnly()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                Install(host, project, "CS150");
                Install(host, project, "SS300");
                // The Spec picklist is a P3dSpecPicklist that lists the installed spec names. Add
                // returns null and Remove returns false, so the two entries stay and the list
                // reports itself read-only.
                PnPPicklist picklist = project.Picklists["Spec"];
                Assert.IsType<P3dSpecPicklist>(picklist);
                Assert.Equal(new[] { "CS150", "SS300" }, picklist.Select(i => i.Value));
                Assert.True(picklist.Contains("SS300"));
                Assert.Null(picklist.Add("XX", string.Empty));
                Assert.False(picklist.Remove("CS150"));
                Assert.Equal(2, picklist.Count);
                Assert.True(picklist.IsReadOnly);
            }
        }
    }
}
