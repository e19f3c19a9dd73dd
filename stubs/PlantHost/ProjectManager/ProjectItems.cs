// Stand-in for the plant-design CAD host's API: project items (folders, drawings, spec sheets), each a row of
// the project database's PnPDrawings table with its GUID in PnPDrawingGuid. File names are kept relative to
// the folder of the project XML file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager
{
    public enum PnPProjectItemType { ePnPFolder, ePnPDrawing, ePnPSpecFile }

    public class PnPProjectItem
    {
        internal PnPProjectItem(Project owner, PnPRow row)
        {
            Owner = owner;
            Id = row.RowId;
            Guid = row["PnPDrawingGuid"] as string;
            Name = row["Name"] as string;
            ParentGuid = row["ParentGuid"] as string;
        }

        internal Project Owner { get; private set; }
        public int Id { get; private set; }
        public string Guid { get; private set; }
        public string Name { get; set; }
        public string ParentGuid { get; private set; }
        public virtual PnPProjectItemType ItemType { get { return PnPProjectItemType.ePnPDrawing; } }

        public virtual void UpdateRow(PnPRow row)
        {
            row["Name"] = Name;
        }
    }

    public class PnPProjectFolder : PnPProjectItem
    {
        internal PnPProjectFolder(Project owner, PnPRow row) : base(owner, row)
        {
        }

        public override PnPProjectItemType ItemType { get { return PnPProjectItemType.ePnPFolder; } }

        public List<PnPProjectItem> Children
        {
            get { return Owner.AllProjectItems().Where(i => i.ParentGuid == Guid).ToList(); }
        }
    }

    public class PnPProjectFile : PnPProjectItem
    {
        internal PnPProjectFile(Project owner, PnPRow row) : base(owner, row)
        {
            RelativeFileName = row["RelativeFileName"] as string;
            AbsoluteFileName = row["AbsoluteFileName"] as string;
            UniversalFileName = row["UniversalFileName"] as string;
            Title = row["Title"] as string;
        }

        public string RelativeFileName { get; set; }
        public string AbsoluteFileName { get; set; }
        public string UniversalFileName { get; set; }
        public string Title { get; set; }

        public string ResolvedFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(RelativeFileName))
                    return AbsoluteFileName;
                return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Owner.ProjectXmlFile), RelativeFileName));
            }
        }

        public override void UpdateRow(PnPRow row)
        {
            base.UpdateRow(row);
            row["RelativeFileName"] = RelativeFileName;
            row["AbsoluteFileName"] = AbsoluteFileName;
            row["UniversalFileName"] = UniversalFileName;
            row["Title"] = Title;
        }
    }

    public class PnPProjectDrawing : PnPProjectFile
    {
        internal PnPProjectDrawing(Project owner, PnPRow row) : base(owner, row)
        {
        }
    }

    public class PnPProjectSpecItem : PnPProjectFile
    {
        internal PnPProjectSpecItem(Project owner, PnPRow row) : base(owner, row)
        {
        }

        public override PnPProjectItemType ItemType { get { return PnPProjectItemType.ePnPSpecFile; } }

        public string SpecName { get { return Path.GetFileNameWithoutExtension(Name); } }
    }
}
