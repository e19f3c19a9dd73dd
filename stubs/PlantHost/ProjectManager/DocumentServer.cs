// Stand-in for the plant-design CAD host's API: the document server (a vault of folders, files and versions,
// with check-in and check-out). This replacement keeps everything in a folder on disk: the latest content of
// each file under files/, every version under versions/<file>/<number>, and check-outs under checkouts/.
// Server paths are relative to the server's root, which stands for the plant project folder (LocalRoot).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.DataObjects.Synchronization;

namespace Autodesk.ProcessPower.ProjectManager
{
    [Flags]
    public enum CollectChangedSettingFilesSetting { SettingFile = 1, SupportFile = 2 }

    /// <summary>The files found added, changed or deleted against the server, by path relative to the project folder.</summary>
    public class ChangedFiles
    {
        public ChangedFiles()
        {
            Added = new List<string>();
            Changed = new List<string>();
            Deleted = new List<string>();
        }

        public List<string> Added { get; private set; }
        public List<string> Changed { get; private set; }
        public List<string> Deleted { get; private set; }

        internal void Record(List<string> list, string path)
        {
            if (!list.Contains(path))
                list.Add(path);
        }
    }

    public class DocItem
    {
        internal DocItem(string relativePath)
        {
            RelativePath = relativePath;
        }

        public string RelativePath { get; private set; }
        public string Name { get { return Path.GetFileName(RelativePath); } }
    }

    public class DocFolder : DocItem
    {
        internal DocFolder(string relativePath) : base(relativePath)
        {
        }
    }

    public class DocFile : DocItem
    {
        internal DocFile(string relativePath, string checkedOutBy) : base(relativePath)
        {
            CheckedOutBy = checkedOutBy;
        }

        public string CheckedOutBy { get; private set; }
        public bool CheckedOut { get { return CheckedOutBy != null; } }
    }

    public class DocVersion
    {
        internal DocVersion(string storagePath)
        {
            StoragePath = storagePath;
        }

        internal string StoragePath { get; private set; }
    }

    public class DocumentServer
    {
        public DocumentServer(string name, string storageFolder)
        {
            Name = name;
            StorageFolder = Path.GetFullPath(storageFolder);
            UserName = Environment.UserName;
            Directory.CreateDirectory(Place("files", string.Empty));
        }

        public string Name { get; private set; }
        public string StorageFolder { get; private set; }
        public string UserName { get; set; }
        public bool SignedIn { get; private set; }

        /// <summary>The local folder that the server's root stands for: the plant project folder.</summary>
        public string LocalRoot { get; set; }

        /// <summary>Host side: signs in to the server.</summary>
        public void SignIn() { SignedIn = true; }

        /// <summary>The path relative to the server's root; null when it leads outside the server's folder.</summary>
        private string Normalize(string relativePath)
        {
            string rel = (relativePath ?? string.Empty).Replace('\\', Path.DirectorySeparatorChar).Trim(Path.DirectorySeparatorChar);
            string inside = Path.GetRelativePath(StorageFolder, Path.GetFullPath(Path.Combine(StorageFolder, rel)));
            if (inside == ".." || inside.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(inside))
                return null;
            return rel == "." ? string.Empty : rel;
        }

        private string Place(string area, string relativePath) { return Path.Combine(StorageFolder, area, Normalize(relativePath)); }

        private string ServerPathOf(PnPProjectFile item) { return Path.GetRelativePath(LocalRoot, item.ResolvedFilePath); }

        public DocFolder GetDocFolder(string relativePath)
        {
            string rel = Normalize(relativePath);
            return rel != null && Directory.Exists(Place("files", rel)) ? new DocFolder(rel) : null;
        }

        public DocFile GetDocFile(string relativePath)
        {
            string rel = Normalize(relativePath);
            if (rel == null || !File.Exists(Place("files", rel)))
                return null;
            string checkout = Place("checkouts", rel);
            return new DocFile(rel, File.Exists(checkout) ? File.ReadAllText(checkout) : null);
        }

        public DocFile GetDocFile(PnPProjectFile item) { return GetDocFile(ServerPathOf(item)); }

        public DocFolder GetParentDocFolder(DocFolder folder)
        {
            return folder.RelativePath.Length == 0 ? null : new DocFolder(Path.GetDirectoryName(folder.RelativePath));
        }

        public DocFolder[] FindFolders(DocFolder parent, string name, bool ignoreCase)
        {
            StringComparison cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return GetDocFolders(parent).Where(f => string.Equals(f.Name, name, cmp)).ToArray();
        }

        public DocFolder CreateFolder(DocFolder parent, string name)
        {
            string rel = Path.Combine(parent.RelativePath, name);
            Directory.CreateDirectory(Place("files", rel));
            return new DocFolder(rel);
        }

        public IEnumerable<DocFolder> GetDocFolders(DocFolder folder)
        {
            return Directory.GetDirectories(Place("files", folder.RelativePath)).OrderBy(d => d)
                .Select(d => new DocFolder(Path.Combine(folder.RelativePath, Path.GetFileName(d)))).ToList();
        }

        public IEnumerable<DocItem> GetDocItems(DocFolder folder)
        {
            List<DocItem> items = GetDocFolders(folder).Cast<DocItem>().ToList();
            items.AddRange(Directory.GetFiles(Place("files", folder.RelativePath)).OrderBy(f => f)
                .Select(f => GetDocFile(Path.Combine(folder.RelativePath, Path.GetFileName(f)))));
            return items;
        }

        /// <summary>Adds a new version of the file to the folder.</summary>
        public DocFile AddFile(DocFolder folder, string name, string localPath, string comment)
        {
            string rel = Path.Combine(folder.RelativePath, name);
            string versions = Place("versions", rel);
            Directory.CreateDirectory(versions);
            int number = Directory.GetFiles(versions).Length + 1;
            File.Copy(localPath, Path.Combine(versions, number.ToString()), true);
            File.Copy(localPath, Place("files", rel), true);
            return GetDocFile(rel);
        }

        public DocVersion GetLatestDocumentVersion(DocFile file)
        {
            string versions = Place("versions", file.RelativePath);
            int number = Directory.GetFiles(versions).Length;
            return new DocVersion(Path.Combine(versions, number.ToString()));
        }

        public void DownloadDocVersion(DocFile file, DocVersion version, string localPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            File.Copy(version.StoragePath, localPath, true);
        }

        public bool IsLocalFileTheSame(DocFile file, string localPath)
        {
            return File.Exists(localPath) && File.ReadAllBytes(localPath).SequenceEqual(File.ReadAllBytes(Place("files", file.RelativePath)));
        }

        /// <summary>The folder at the relative path under the parent, creating the folders that are missing.</summary>
        internal DocFolder CreateFolderPath(DocFolder parent, string relativePath)
        {
            foreach (string segment in relativePath.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment != ".")
                    parent = FindFolders(parent, segment, true).FirstOrDefault() ?? CreateFolder(parent, segment);
            }
            return parent;
        }

        private DocFolder FolderOf(string relativeFile)
        {
            return CreateFolderPath(new DocFolder(string.Empty), Normalize(Path.GetDirectoryName(relativeFile)));
        }

        public void AddProjectFileToFolder(PnPProjectFile file, string comment, DocFolder folder, bool keepCheckedOut, object options, out PnPSyncConflicts conflicts)
        {
            conflicts = new PnPSyncConflicts();
            AddFile(folder, Path.GetFileName(file.ResolvedFilePath), file.ResolvedFilePath, comment);
        }

        public void ProjectFileAdded(PnPProjectFile file)
        {
            if (File.Exists(file.ResolvedFilePath))
                AddFile(FolderOf(ServerPathOf(file)), Path.GetFileName(file.ResolvedFilePath), file.ResolvedFilePath, string.Empty);
        }

        public void CheckIn(PnPProjectFile item, string comment, bool keepCheckedOut, object options, object handler, ref PnPSyncConflicts conflicts)
        {
            DocFile file = GetDocFile(item);
            if (file != null && file.CheckedOut && file.CheckedOutBy != UserName)
                throw new InvalidOperationException(item.Name + " is checked out by " + file.CheckedOutBy);
            string rel = ServerPathOf(item);
            AddFile(FolderOf(rel), Path.GetFileName(rel), item.ResolvedFilePath, comment);
            if (!keepCheckedOut)
                File.Delete(Place("checkouts", rel));
        }

        public void CheckOut(PnPProjectFile item, string comment, bool download, object options, ref PnPSyncConflicts conflicts)
        {
            DocFile file = GetDocFile(item);
            if (file == null || (file.CheckedOut && file.CheckedOutBy != UserName))
                throw new InvalidOperationException(item.Name + " can't be checked out");
            string checkout = Place("checkouts", file.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(checkout));
            File.WriteAllText(checkout, UserName);
        }

        public bool CheckedOutByMe(PnPProjectFile item)
        {
            DocFile file = GetDocFile(item);
            return file != null && file.CheckedOutBy == UserName;
        }

        public bool IsUnderDocumentControl(PnPProjectFile item) { return GetDocFile(item) != null; }

        public void RemoveProjectItem(PnPProjectFile item)
        {
            string rel = ServerPathOf(item);
            File.Delete(Place("files", rel));
            File.Delete(Place("checkouts", rel));
            if (Directory.Exists(Place("versions", rel)))
                Directory.Delete(Place("versions", rel), true);
        }
    }
}
