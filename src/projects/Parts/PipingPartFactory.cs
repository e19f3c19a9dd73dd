/*
 * Produces piping projects: CreateProject passes the creation settings to PipingProject's static
 * builder, while CreateInstance returns a default-constructed PipingProject.
 */
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.P3dProjectParts
{
    public class PipingPartFactory : Autodesk.ProcessPower.PlantInstance.PnPProjectPartFactory
    {
        #region IPnP3dProjectPart Members

        public Autodesk.ProcessPower.ProjectManager.Project CreateProject(CreateProjectSettings settings)
        {
            return PipingProject.CreateProject(settings);
        }

        /// <summary>
        /// Unlike CreateProject, this passes no settings, so the new project starts with none of
        /// the creation settings applied.
        /// </summary>
        public Autodesk.ProcessPower.ProjectManager.Project CreateInstance()
        {
            return new PipingProject();
        }

        #endregion
    }    
}
