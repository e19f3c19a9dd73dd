// Stand-in for the plant-design CAD host's API: the CAD runtime's exception, application services and colours.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// Gives the host's exception type, a console-backed editor, a document list and system
    /// variables kept in a static dictionary, plus an ACI colour with byte serialization.
    /// </summary>
    public class Exception : System.Exception
    {
        public Exception(string message) : base(message)
        {
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public class Editor
    {
        /// <summary>
        /// Writes to the console in this stub, unlike AutoCAD, which writes to the command line.
        /// </summary>
        public void WriteMessage(string message) { Console.Write(message); }
    }

    public class Document
    {
        private readonly Editor m_editor = new Editor();

        public Editor Editor { get { return m_editor; } }
    }

    public class DocumentCollection : List<Document>
    {
        /// <summary>
        /// Gives the last document added in this stub, unlike AutoCAD, which gives the document
        /// that has focus.
        /// </summary>
        public Document MdiActiveDocument { get { return Count > 0 ? this[Count - 1] : null; } }
    }

    public static class Application
    {
        private static readonly DocumentCollection s_documents = new DocumentCollection();
        private static readonly Dictionary<string, object> s_systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get { return s_documents; } }

        public static object GetSystemVariable(string name)
        {
            object value;
            return s_systemVariables.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>Host side: sets a system variable.</summary>
        public static void SetSystemVariable(string name, object value) { s_systemVariables[name] = value; }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : byte { ByAci = 195 }

    public class Color
    {
        public ColorMethod ColorMethod { get; internal set; }
        public short ColorIndex { get; internal set; }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            return new Color { ColorMethod = colorMethod, ColorIndex = colorIndex };
        }

        public override bool Equals(object obj)
        {
            Color other = obj as Color;
            return other != null && other.ColorMethod == ColorMethod && other.ColorIndex == ColorIndex;
        }

        public override int GetHashCode() { return ((int)ColorMethod << 16) | (ushort)ColorIndex; }

        public static bool operator ==(Color a, Color b) { return object.ReferenceEquals(a, null) ? object.ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(Color a, Color b) { return !(a == b); }
    }

    public static class mgColorUtils
    {
        public static void serializeOutColor(Color color, ArrayList bytesOut)
        {
            bytesOut.Add((byte)color.ColorMethod);
            bytesOut.AddRange(BitConverter.GetBytes(color.ColorIndex));
        }

        public static void serializeInColor(Color color, ArrayList bytesIn)
        {
            color.ColorMethod = (ColorMethod)(byte)bytesIn[0];
            color.ColorIndex = BitConverter.ToInt16(new byte[] { (byte)bytesIn[1], (byte)bytesIn[2] }, 0);
        }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>Placeholder: IsoProject imports this namespace but uses nothing from it.</summary>
    public static class NamespacePlaceholder
    {
    }
}
