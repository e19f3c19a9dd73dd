// Stand-in for the plant-design CAD host's API: what the base project does with the document server. The base
// part puts its project XML file, its data cache, its symbol and style drawing, its drawing template (when it
// refers to one) and its project items (a spec sheet with its data file) on the server, brings them back, and
// reports its settings files that differ from the server's.
// Server paths are relative to the plant project folder, which the parts' folders are.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.PartsRepository.Specification;
using Autodesk.ProcessPower.PlantProjectSettingManager;

namespace Autodesk.ProcessPower.ProjectManager
{
    public partial class Project
    {
        protected const string DwtTemplateSection = "ProjectFiles/ProjectDwtTemplateFile";

        private string RootFolder
        {
            get { return OwnerPlantProject != null ? OwnerPlantProject.ProjectFolderPath : ProjectDirectory; }
        }

        private string ServerPath(string localPath) { return Path.GetRelativePath(RootFolder, localPath); }

        protected virtual bool ContainsReferenceTo(string section)
        {
            return DocumentElement.SelectSingleNode(section) != null;
        }

        private List<string> BaseFiles()
        {
            List<string> files = new List<string> { ProjectXmlFile, DataCacheFile };
            if (SymbolAndStyleCacheFile != null)
                files.Add(SymbolAndStyleCacheFile);
            if (ContainsReferenceTo(DwtTemplateSection) && getProjectFile(DwtTemplateSection) != null)
                files.Add(getProjectFile(DwtTemplateSection));
            return files;
        }

        /// <summary>The files of the items: each file and, for a spec sheet, its data file beside it.</summary>
        private static IEnumerable<string> ItemFiles(IEnumerable<PnPProjectItem> items)
        {
            foreach (PnPProjectFile item in items.OfType<PnPProjectFile>())
            {
                yield return item.ResolvedFilePath;
                if (item is PnPProjectSpecItem)
                    yield return Path.ChangeExtension(item.ResolvedFilePath, PipePartSpecification.DataFileExtension);
            }
        }

        protected static void CreateLocalFolder(string parentDir, string folderName)
        {
            Directory.CreateDirectory(Path.Combine(parentDir, folderName));
        }

        protected DocFolder CreateFolderCheck(DocumentServer srv, DocFolder parent, string name)
        {
            return srv.CreateFolderPath(parent, name);
        }

        private void UploadFile(DocumentServer srv, DocFolder folder, string file)
        {
            if (file == null || !File.Exists(file))
                return;
            DocFolder target = srv.CreateFolderPath(folder, Path.GetDirectoryName(Path.GetRelativePath(ProjectDirectory, file)));
            srv.AddFile(target, Path.GetFileName(file), file, string.Empty);
        }

        private void DownloadFile(DocumentServer srv, string file)
        {
            DocFile docFile = file == null ? null : srv.GetDocFile(ServerPath(file));
            if (docFile != null)
                srv.DownloadDocVersion(docFile, srv.GetLatestDocumentVersion(docFile), file);
        }

        public virtual void EnableDocumentManagement(DocumentServer srv, DocFolder prjfolder)
        {
            foreach (string file in BaseFiles())
                UploadFile(srv, prjfolder, file);
            foreach (string file in ItemFiles(ProjectItems))
                UploadFile(srv, prjfolder, file);
        }

        public virtual void DownloadFromDocumentServer(DocumentServer srv, bool bDownloadProjectItems)
        {
            if (ContainsReferenceTo(DwtTemplateSection))
                DownloadFile(srv, getProjectFile(DwtTemplateSection));
            DownloadFile(srv, SymbolAndStyleCacheFile);
            DownloadProjectItems(srv, ProjectItems, RootFolder, bDownloadProjectItems);
        }

        /// <summary>The files a part keeps beside its project file; each part names its own.</summary>
        public virtual void DownloadAssociatedFilesFromDocumentServer(DocumentServer srv)
        {
        }

        protected void DownloadProjectItems(DocumentServer srv, List<PnPProjectItem> items, string projDir, bool bDownloadFiles)
        {
            if (!bDownloadFiles)
                return;
            foreach (string file in ItemFiles(items))
                DownloadFile(srv, Path.Combine(projDir, ServerPath(file)));
        }

        public virtual List<string> CollectProjectFilesForDocUpload()
        {
            List<string> files = BaseFiles();
            files.AddRange(ProjectItems.OfType<PnPProjectFile>().Select(i => i.ResolvedFilePath));
            return files;
        }

        public virtual void CollectChangedSettingFiles(ChangedFiles changes, CollectChangedSettingFilesSetting setting)
        {
            CollectChangedFile(ProjectXmlFile, changes);
            if (ContainsReferenceTo(DwtTemplateSection))
                CollectChangedFile(getProjectFile(DwtTemplateSection), changes);
        }

        /// <summary>Puts on the server the project files that it does not have or that differ from its copy.</summary>
        public virtual void SubmitProjectItems(DocumentServer srv, string notes, SyncHandler syncHandler, out PnPSyncConflicts conflicts)
        {
            conflicts = new PnPSyncConflicts();
            foreach (string file in ItemFiles(ProjectItems))
            {
                DocFile docFile = srv.GetDocFile(ServerPath(file));
                if (File.Exists(file) && (docFile == null || !srv.IsLocalFileTheSame(docFile, file)))
                    UploadFile(srv, srv.GetDocFolder(ServerPath(ProjectDirectory)), file);
            }
        }

        protected void UploadProjectFile(DocumentServer srv, DocFolder folder, string xpath) { UploadFile(srv, folder, getProjectFile(xpath)); }

        protected void UploadProjectFileByRelativeName(DocumentServer srv, DocFolder folder, string fileName)
        {
            UploadFile(srv, folder, Path.Combine(ProjectDirectory, fileName));
        }

        protected void UploadProjectDirectory(DocumentServer srv, DocFolder folder, string xpath, string pattern)
        {
            string dir = getProjectDirectory(xpath);
            if (dir == null)
                return;
            DocFolder target = srv.CreateFolderPath(folder, Path.GetRelativePath(ProjectDirectory, dir));
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir, pattern))
                    srv.AddFile(target, Path.GetFileName(file), file, string.Empty);
            }
        }

        protected void DownloadProjectFile(DocumentServer srv, string xpath) { DownloadFile(srv, getProjectFile(xpath)); }

        protected void DownloadProjectFileByRelativeName(DocumentServer srv, string fileName)
        {
            DownloadFile(srv, Path.Combine(ProjectDirectory, fileName));
        }

        protected void DownloadProjectDirectory(DocumentServer srv, string xpath)
        {
            string dir = getProjectDirectory(xpath);
            DocFolder folder = dir == null ? null : srv.GetDocFolder(ServerPath(dir));
            if (folder == null)
                return;
            Directory.CreateDirectory(dir);
            foreach (DocFile file in srv.GetDocItems(folder).OfType<DocFile>())
                srv.DownloadDocVersion(file, srv.GetLatestDocumentVersion(file), Path.Combine(dir, file.Name));
        }

        protected string CollectProjectFileName(string xpath) { return getProjectFile(xpath); }

        protected string CollectProjectFileByRelativeName(string fileName) { return Path.Combine(ProjectDirectory, fileName); }

        protected IEnumerable<string> CollectProjectDirectoryFileNames(string xpath, string pattern)
        {
            string dir = getProjectDirectory(xpath);
            return dir != null && Directory.Exists(dir) ? Directory.GetFiles(dir, pattern) : new string[0];
        }

        protected void CollectProjectFile(string xpath, ChangedFiles changes) { CollectChangedFile(getProjectFile(xpath), changes); }

        protected void CollectProjectFileByRelativeName(string fileName, ChangedFiles changes)
        {
            CollectChangedFile(Path.Combine(ProjectDirectory, fileName), changes);
        }

        private void CollectChangedFile(string file, ChangedFiles changes)
        {
            DocumentServer srv = OwnerPlantProject.DocumentService;
            if (file == null || srv == null)
                return;
            string rel = ServerPath(file);
            string folder = Path.GetDirectoryName(rel);
            DocFile docFile = srv.GetDocFile(rel);
            StringCollection local = new StringCollection();
            if (File.Exists(file))
                local.Add(Path.GetFileName(file));
            OwnerPlantProject.CollectChangedFiles(srv.GetDocFolder(folder), docFile == null ? new DocFile[0] : new[] { docFile }, folder, local, changes);
        }
    }
}
