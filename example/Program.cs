// The start: does the host's part. Opens the shipped templates, creates a piping and an iso project in the
// folder given on the command line, then opens the piping project again and prints what it read back.
using System;
using System.IO;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;

class Program
{
    /// <summary>
    /// Opens the named template from the Templates folder beside the program and makes a new
    /// project from it in the given folder, owned by the plant project. The template project is
    /// closed on every path, including when Open fails and this method throws.
    /// </summary>
    static Project Create(PnPProjectPartFactory factory, string template, string folder, PlantProject plant, string description)
    {
        Project templatePrj = factory.CreateInstance();
        try
        {
            if (!templatePrj.Open(Path.Combine(AppContext.BaseDirectory, "Templates", template)))
                throw new InvalidOperationException("Cannot open the template " + template);
            // A null result is not handled here; Main treats it as a failed creation.
            return factory.CreateProject(new CreateProjectSettings
            {
                Name = plant.Name,
                Description = description,
                ProjectFolder = folder,
                DrawingFolder = folder,
                Template = templatePrj,
                Owner = plant
            });
        }
        finally
        {
            templatePrj.Close();
        }
    }

    static int Main(string[] args)
    {
        // Only exactly one non-blank argument is accepted. Exit code 2 marks a usage error, 1 a
        // failed create or open, and 0 success.
        if (args.Length != 1 || string.IsNullOrWhiteSpace(args[0]))
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <new project folder>");
            return 2;
        }
        // The path is made absolute and the folder created if it is missing. Its last name becomes
        // the plant project's name, so "C:\work\Demo" gives "Demo".
        string folder = Path.GetFullPath(args[0]);
        Directory.CreateDirectory(folder);
        PlantProject plant = new PlantProject(Path.GetFileName(folder), folder);

        PipingPartFactory piping = new PipingPartFactory();
        // Both projects share the folder and the plant project. The piping factory is kept in a
        // variable because the same factory later makes the instance that reopens the piping
        // project.
        Project created = Create(piping, Path.Combine("Piping", "Piping.xml"), folder, plant, "Piping part of " + plant.Name);
        Project iso = Create(new IsoPartFactory(), Path.Combine("Iso", "Iso.xml"), folder, plant, "Isometric part of " + plant.Name);
        // If either creation gave null, the other one, if it was made, is closed before exiting
        // with 1.
        if (created == null || iso == null)
        {
            created?.Close();
            iso?.Close();
            Console.Error.WriteLine("Creating the projects failed.");
            return 1;
        }
        Console.WriteLine("Created {0} and {1}", created.ProjectXmlFile, iso.ProjectXmlFile);
        created.Close();
        iso.Close();

        // The cast relies on the piping factory making PipingProject instances. The owner is set
        // before Open, which is given Piping.xml in the project folder by name.
        PipingProject opened = (PipingProject)piping.CreateInstance();
        opened.OwnerPlantProject = plant;
        if (!opened.Open(Path.Combine(folder, "Piping.xml")))
        {
            Console.Error.WriteLine("Opening the piping project failed.");
            return 1;
        }
        Console.WriteLine("Name:        {0}", opened.ProjectName);
        Console.WriteLine("Description: {0}", opened.ProjectDescription);
        Console.WriteLine("Folder:      {0}", opened.ProjectDirectory);
        Console.WriteLine("Units:       {0}", opened.ProjectUnitsType);
        Console.WriteLine("Files:");
        // Each file the reopened project names is printed with + if it exists on disk and - if it
        // does not.
        foreach (string file in new[] { opened.ProjectXmlFile, opened.DataCacheFile, opened.SymbolAndStyleCacheFile, opened.DefaultConnectorsConfigFile, opened.PipeBendConfigFile })
            Console.WriteLine("  {0} {1}", File.Exists(file) ? "+" : "-", file);
        opened.Close();
        return 0;
    }
}
