/*
 * Produces IsoProject objects for the project framework, either built from creation settings or
 * created with the default constructor.
 */
using Autodesk.ProcessPower.PlantInstance;

namespace Autodesk.ProcessPower.P3dProjectParts
{
    public class IsoPartFactory : PnPProjectPartFactory
    {
        public Autodesk.ProcessPower.ProjectManager.Project CreateProject(ProjectManager.CreateProjectSettings settings)
        {
            // Creation is handed to IsoProject's static CreateProject, which receives the settings
            // unchanged.
            return IsoProject.CreateProject(settings);
        }


        public Autodesk.ProcessPower.ProjectManager.Project CreateInstance()
        {
            return new IsoProject();
        }
    }
}
