/*
 * Gives each test a throwaway plant project in its own temp folder, and builds piping and iso
 * project parts from template XML found under the test binaries' Templates folder. Create opens a
 * template, lets the caller adjust it, then has the factory make a project owned by the plant in
 * that same folder. Write and PathOf place files under the folder, and Reopen saves, closes and
 * reopens a project the way the host does.
 */
using System;
using System.IO;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Xunit;

namespace Autodesk.ProcessPower.P3dProjectParts.Tests
{
    /// <summary>Does the host's part for a test: a plant project in a new folder, its parts made from the shipped templates.</summary>
    internal sealed class TestHost : IDisposable
    {
        public TestHost()
        {
            // The "N" format gives 32 hex digits with no dashes, so each host gets a folder no
            // other test shares.
            Folder = Path.Combine(Path.GetTempPath(), "p3d-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Plant = new PlantProject("Plant", Folder);
        }

        public string Folder { get; private set; }
        public PlantProject Plant { get; private set; }

        /// <summary>Adds a row with the given column values (name, value, name, value, ...); answers its row id.</summary>
        public static int AddRow(PnPDatabase db, string table, params object[] values)
        {
            PnPRow row = db.Tables[table].NewRow();
            // Values are read as name/value pairs, so AddRow(db, "T", "Tag", "P-1", "Size", 2)
            // sets two columns; an odd count throws on values[i + 1], and a non-string name fails
            // the cast.
            for (int i = 0; i < values.Length; i += 2)
                row[(string)values[i]] = values[i + 1];
            db.Tables[table].Rows.Add(row);
            return row.RowId;
        }

        public string PathOf(params string[] parts) { return Path.Combine(Folder, Path.Combine(parts)); }

        public string Write(string text, params string[] parts)
        {
            string file = PathOf(parts);
            // Creating the parent first lets nested parts such as "Spec Sheets" be written into a
            // fresh folder.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>Adds the spec sheet, with its data file, to the piping project.</summary>
        public void AddSpec(PipingProject project, string name, string data)
        {
            Write(data, "Spec Sheets", name + ".pspc");
            bool exists = false;
            // The data file is written first, then a minimal specification file with the same name
            // is registered; the exists flag is not read afterwards.
            project.AddPnPSpecFile(Write("<PipePartSpecification Name=\"" + name + "\" />", "Spec Sheets", name + ".pspx"), null, name, ref exists);
        }

        private T Create<T>(PnPProjectPartFactory factory, string part, string xml, Action<T> prepareTemplate) where T : Project
        {
            T template = (T)factory.CreateInstance();
            Assert.True(template.Open(Path.Combine(AppContext.BaseDirectory, "Templates", part, xml)));
            // The template is adjusted before CreateProject, so the changes carry into the new
            // project.
            if (prepareTemplate != null)
                prepareTemplate(template);
            return (T)factory.CreateProject(new CreateProjectSettings
            {
                Name = "Plant",
                Description = part + " project",
                ProjectFolder = Folder,
                DrawingFolder = Folder,
                Template = template,
                Owner = Plant
            });
        }

        public PipingProject CreatePiping(Action<PipingProject> prepareTemplate = null)
        {
            return Create(new PipingPartFactory(), "Piping", "Piping.xml", prepareTemplate);
        }

        public IsoProject CreateIso() { return Create<IsoProject>(new IsoPartFactory(), "Iso", "Iso.xml", null); }

        /// <summary>Saves and closes a project and opens it again as the host does.</summary>
        public T Reopen<T>(T project) where T : Project
        {
            project.Save();
            project.Close();
            // Any project that is not piping is reopened through the iso factory.
            PnPProjectPartFactory factory = project is PipingProject ? (PnPProjectPartFactory)new PipingPartFactory() : new IsoPartFactory();
            T opened = (T)factory.CreateInstance();
            // The owner is set before Open so the reopened part belongs to this host's plant.
            opened.OwnerPlantProject = Plant;
            Assert.True(opened.Open(project.ProjectXmlFile));
            return opened;
        }

        public void Dispose()
        {
            try
            {
                // Only IOException is swallowed, which can leave the folder behind; other failures
                // still surface.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
