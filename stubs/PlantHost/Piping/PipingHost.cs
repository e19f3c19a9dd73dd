// Stand-in for the plant-design CAD host's API: the piping side (parts repository units, spec sheets, the
// connection manager and its joint definitions, styles, common helpers) and the project part factory interface.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.PlantInstance
{
    public interface PnPProjectPartFactory
    {
        Project CreateProject(CreateProjectSettings settings);
        Project CreateInstance();
    }
}

namespace Autodesk.ProcessPower.PartsRepository
{
    public enum Units { Inch, DN }
}

namespace Autodesk.ProcessPower.PartsRepository.Specification
{
    /// <summary>A spec sheet; the stand-in spec file is a small XML file that keeps the spec's name.</summary>
    public class PipePartSpecification
    {
        public const string DataFileExtension = ".pspc";

        private readonly string m_file;

        private PipePartSpecification(string file)
        {
            m_file = file;
            Name = new FileInfo(file).Length == 0 ? null : (string)XElement.Load(file).Attribute("Name");
        }

        public static PipePartSpecification OpenSpecification(string file)
        {
            return new PipePartSpecification(file);
        }

        public string Name { get; set; }

        public void AcceptChanges()
        {
            new XElement("PipePartSpecification", new XAttribute("Name", Name ?? string.Empty)).Save(m_file);
        }

        public void Close()
        {
        }
    }

    /// <summary>Keeps the specs that are open; a released spec may be overwritten.</summary>
    public class SpecManager
    {
        private static readonly SpecManager s_instance = new SpecManager();
        private readonly List<string> m_released = new List<string>();

        public static SpecManager GetSpecManager() { return s_instance; }

        public IList<string> ReleasedSpecs { get { return m_released; } }

        public void ReleaseSpec(string specName) { m_released.Add(specName); }
    }
}

namespace Autodesk.ProcessPower.Common
{
    public static class ShareCollection
    {
        /// <summary>The UNC name of a path on a share; this machine has no shares, so the full path itself.</summary>
        public static string PathToUnc(string path)
        {
            return Path.GetFullPath(path);
        }
    }

    public static class PnPCommonMgdHelper
    {
        public static string BuildNozzleTag(string tag, long ownerRowId)
        {
            return string.Format("{0}_{1}", tag, ownerRowId);
        }
    }
}

namespace Autodesk.ProcessPower.PnPCommonDbx
{
    internal static class PnPDictionary
    {
        internal static void Set(Transaction ta, Database db, string name, string key, object value)
        {
            DBDictionary dict = db.NamedDictionary(true, name);
            int code = (int)(value is string ? DxfCode.Text : value is double ? DxfCode.Real : value is bool ? DxfCode.Int16 : DxfCode.Int32);
            dict.SetAt(key, new Xrecord { Data = new ResultBuffer(new TypedValue(code, value)) });
        }

        internal static object Get(Transaction ta, Database db, string name, string key)
        {
            DBDictionary dict = db.NamedDictionary(true, name);
            return dict.Contains(key) ? ((Xrecord)ta.GetObject(dict.GetAt(key), OpenMode.ForRead)).Data.AsArray()[0].Value : null;
        }
    }

    public static class PnPCommonUtilsDbxMgd
    {
        public const string VariablesDictionary = "PnPVariables";

        public static void SetVarToPnPDictionary(Database db, string name, object value)
        {
            using (Transaction ta = db.TransactionManager.StartTransaction())
            {
                PnPDictionary.Set(ta, db, VariablesDictionary, name, value);
                ta.Commit();
            }
        }
    }

    /// <summary>The hint a project writes into its drawings: which project, file and part they belong to.</summary>
    public class PnPDrawingHintInfo
    {
        public const string HintDictionary = "PnPDrawingHint";

        private readonly Transaction m_ta;
        private readonly Database m_db;

        public PnPDrawingHintInfo(Transaction ta, Database db)
        {
            m_ta = ta;
            m_db = db;
        }

        private string this[string key]
        {
            get { return PnPDictionary.Get(m_ta, m_db, HintDictionary, key) as string; }
            set { PnPDictionary.Set(m_ta, m_db, HintDictionary, key, value ?? string.Empty); }
        }

        public string DrawingGuid { get { return this["DrawingGuid"]; } set { this["DrawingGuid"] = value; } }
        public string FileName { get { return this["FileName"]; } set { this["FileName"] = value; } }
        public string ProjectPartType { get { return this["ProjectPartType"]; } set { this["ProjectPartType"] = value; } }
        public string UnitType { get { return this["UnitType"]; } set { this["UnitType"] = value; } }
    }
}

namespace Autodesk.ProcessPower.Styles
{
    public class Style : DBObject
    {
        private string m_name;

        /// <summary>The style's name; renaming a style renames its entry in the dictionary that owns it.</summary>
        public string Name
        {
            get { return m_name; }
            set
            {
                if (!OwnerId.IsNull && m_name != null)
                    ((DBDictionary)Database.GetObject(OwnerId)).Rename(m_name, value);
                m_name = value;
            }
        }

        internal void SetName(string name) { m_name = name; }
    }

    public class AnnotationStyle : Style
    {
        private Dictionary<string, string> m_settings = new Dictionary<string, string>();

        public AnnotationStyle(string className)
        {
            ClassName = className;
        }

        public string ClassName { get; private set; }
        public IDictionary<string, string> Settings { get { return m_settings; } }

        internal override DBObject CloneInto(Database db)
        {
            AnnotationStyle clone = (AnnotationStyle)base.CloneInto(db);
            clone.m_settings = new Dictionary<string, string>(m_settings);
            return clone;
        }
    }
}

namespace Autodesk.ProcessPower.P3dConnectionManager
{
    public static class NominalDiameter
    {
        public const string Metric = "DN";
        public const string Imperial = "Inch";
    }

    public class JointsConfiguration
    {
        public bool ConnectPipeToBendWithWeld { get; set; }
    }

    public class P3dJoint
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsImperialMetric { get; set; }
        public string MatchCondition { get; set; }
        public string OptionalMatchCondition { get; set; }
        public double OffsetTolerance { get; set; }
        public double SlopeTolerance { get; set; }
        public List<string> EndConditions1 { get; set; }
        public List<string> EndConditions2 { get; set; }
        public List<string> PartTypes1 { get; set; }
        public List<string> PartTypes2 { get; set; }
        public List<string> JointElements { get; set; }
        public List<string> FittingElements { get; set; }

        public static bool CompareLists(List<string> a, List<string> b)
        {
            return (a ?? new List<string>()).SequenceEqual(b ?? new List<string>());
        }

        public void CopyFrom(P3dJoint other)
        {
            foreach (System.Reflection.PropertyInfo p in typeof(P3dJoint).GetProperties())
            {
                object value = p.GetValue(other);
                p.SetValue(this, value is List<string> ? new List<string>((List<string>)value) : value);
            }
        }
    }

    public class P3dJointCollection : List<P3dJoint>
    {
        public bool Contains(string name) { return this.Any(j => j.Name == name); }

        public P3dJoint this[string name] { get { return this.First(j => j.Name == name); } }

        public bool Remove(string name) { return RemoveAll(j => j.Name == name) > 0; }
    }

    public class P3dConnectorsConfiguration
    {
        public P3dConnectorsConfiguration()
        {
            JointsConfiguration = new JointsConfiguration();
            Joints = new P3dJointCollection();
        }

        public JointsConfiguration JointsConfiguration { get; set; }
        public P3dJointCollection Joints { get; set; }

        public static P3dConnectorsConfiguration FromXmlFile(string file)
        {
            using (FileStream stream = File.OpenRead(file))
                return (P3dConnectorsConfiguration)new XmlSerializer(typeof(P3dConnectorsConfiguration)).Deserialize(stream);
        }

        public void ToXmlFile(string file)
        {
            using (FileStream stream = File.Create(file))
                new XmlSerializer(typeof(P3dConnectorsConfiguration)).Serialize(stream, this);
        }
    }

    /// <summary>The joint definitions of a project, read from DefaultConnectorsConfig.xml in its folder.</summary>
    public class ConnectionManager : IDisposable
    {
        public const string ConfigFileName = "DefaultConnectorsConfig.xml";

        private ConnectionManager(string projectDirectory, string nominalDiameter)
        {
            NominalDiameter = nominalDiameter;
            string file = Path.Combine(projectDirectory, ConfigFileName);
            Config = File.Exists(file) ? P3dConnectorsConfiguration.FromXmlFile(file) : null;
        }

        public static ConnectionManager Create(string projectDirectory, string nominalDiameter)
        {
            return new ConnectionManager(projectDirectory, nominalDiameter);
        }

        public string NominalDiameter { get; private set; }
        public P3dConnectorsConfiguration Config { get; private set; }

        public void Dispose()
        {
        }
    }
}
