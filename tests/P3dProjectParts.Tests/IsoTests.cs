/*
 * Tests for the isometric part of a project: reading an iso style's ClientConfig.isf settings, and
 * selecting or counting drawings by the custom properties stored against them. Each test builds
 * its own TestHost and creates an IsoProject through it. AddDrawing creates a DWG item and writes
 * name/value pairs into PnPDrawingCustomProperties, keyed by the drawing's guid. The selection and
 * count queries then run against those rows.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PnP3dIsoDbx;
using Xunit;

namespace Autodesk.ProcessPower.P3dProjectParts.Tests
{
    public class IsoTests
    {
        /// <summary>
        /// Creates a DWG project item called name and returns its guid. properties holds
        /// alternating name, value pairs, so it must have an even length, because each step reads
        /// properties[i + 1]. Each pair becomes one PnPDrawingCustomProperties row tied to the
        /// drawing by that guid.
        /// </summary>
        private static string AddDrawing(IsoProject iso, string name, params string[] properties)
        {
            string guid = iso.FindProjectItem(iso.DataLinksManager.CreateItem("DWG", name)).Guid;
            for (int i = 0; i < properties.Length; i += 2)
                TestHost.AddRow(iso.DataLinksManager.GetPnPDatabase(), "PnPDrawingCustomProperties", "Name", properties[i], "Value", properties[i + 1], "PnPDrawingGuid", guid);
            return guid;
        }

        [Fact]
        public void StyleSettingsAreReadRelativeToTheStyleFolder()
        {
            using (TestHost host = new TestHost())
            {
                string style = Directory.CreateDirectory(host.PathOf("Isometric", "Final")).FullName;
                // Both the sample PCF path and the symbol path are absolute and lie under the
                // Isometric folder, and one path entry is empty. This shows how reading rewrites
                // paths relative to the style folder.
                PnPClientIsoSettings written = new PnPClientIsoSettings
                {
                    ProdOutputDirectory = Path.DirectorySeparatorChar + "Out",
                    PCFsOutputDirectory = "PCFs",
                    IsoSamplePcfPath = host.PathOf("Isometric", "Live Preview", "Sample PCF", "Line.pcf"),
                    IsoPaths = new List<PnPIsoPath> { new PnPIsoPath { PathValue = host.PathOf("Isometric", "Final", "Symbols", "Title.dwg") }, new PnPIsoPath { PathValue = "" } }
                };
                // The settings are serialized with XmlSerializer into ClientConfig.isf in the
                // style folder, which is the file ReadSettingsFromFile loads.
                using (FileStream stream = File.Create(Path.Combine(style, "ClientConfig.isf")))
                    new XmlSerializer(typeof(PnPClientIsoSettings)).Serialize(stream, written);

                PnPClientIsoSettingsHelper helper = IsoProject.ReadSettingsFromFile(style);
                // The leading separator is dropped on read, so \Out comes back as Out.
                Assert.Equal("Out", helper.IsoClientSettings.ProdOutputDirectory);
                // The sample PCF lies beside the Final folder, so relative to Isometric/Final its
                // path becomes ../Live Preview/Sample PCF/Line.pcf.
                string sample = Path.Combine("..", "Live Preview", "Sample PCF", "Line.pcf");
                bool excludePreview = false;
                // The first call passes false and gets the sample PCF and the symbol file, with
                // the empty entry left out. It also sets excludePreview to true, so the second
                // call leaves the preview sample out.
                Assert.Equal(new[] { sample, Path.Combine("Symbols", "Title.dwg") }, helper.GetReferencedFiles(ref excludePreview));
                Assert.True(excludePreview);
                Assert.Equal(new[] { Path.Combine("Symbols", "Title.dwg") }, helper.GetReferencedFiles(ref excludePreview));
            }
        }

        [Fact]
        public void MissingOrUnreadableSettingsGiveTheDefaults()
        {
            using (TestHost host = new TestHost())
            {
                string style = Directory.CreateDirectory(host.PathOf("Isometric", "Check")).FullName;
                // The loop uses the same folder twice: first with no ClientConfig.isf, then with a
                // file that is not XML. Both runs must give the same defaults.
                foreach (string content in new[] { null, "not xml" })
                {
                    if (content != null)
                        File.WriteAllText(Path.Combine(style, "ClientConfig.isf"), content);
                    PnPClientIsoSettings settings = IsoProject.ReadSettingsFromFile(style).IsoClientSettings;
                    Assert.Equal("ProdIsos", settings.ProdOutputDirectory);
                    Assert.Equal("PCFs", settings.PCFsOutputDirectory);
                    // The default sample path is relative to the style folder and points at the
                    // sibling Live Preview folder.
                    Assert.Equal(Path.Combine("..", "Live Preview", "Sample PCF", "SampleIsoPreview.pcf"), settings.IsoSamplePcfPath);
                }
            }
        }

        [Fact]
        public void DrawingsAreFoundByIsoStyle()
        {
            using (TestHost host = new TestHost())
            {
                IsoProject iso = host.CreateIso();
                string final = AddDrawing(iso, "A.dwg", "isotype", "Final");
                AddDrawing(iso, "B.dwg", "isotype", "Check");
                // The queries run on the project returned by host.Reopen, so the drawings added
                // earlier must still be found there.
                iso = host.Reopen(iso);
                // Only A.dwg has isotype Final, so the Check drawing is left out, and a type that
                // no drawing has counts as zero.
                Assert.Equal(new[] { final }, iso.SelectDrawingsByType("Final").Select(d => d.Guid));
                Assert.Equal(0, iso.CountDrawingsByType("Spool"));

                // 101 more drawings of one type are added to the reopened project, and the count
                // must include every one of them.
                for (int i = 0; i < 101; i++)
                    AddDrawing(iso, "Many" + i + ".dwg", "isotype", "Many");
                Assert.Equal(101, iso.CountDrawingsByType("Many"));
            }
        }

        [Fact]
        public void DrawingsAreFoundByLineNumberAndIsoStyle()
        {
            using (TestHost host = new TestHost())
            {
                IsoProject iso = host.CreateIso();
                string match = AddDrawing(iso, "A.dwg", "linenumber", "L-100", "isotype", "Final");
                AddDrawing(iso, "B.dwg", "linenumber", "L-100", "isotype", "Check");
                AddDrawing(iso, "C.dwg", "linenumber", "L-200", "isotype", "Final");
                // Both properties must match. B shares the line number but not the type, and C
                // shares the type but not the line number, so only A is returned: by guid from one
                // method and by name from the other.
                Assert.Equal(new[] { match }, iso.SelectDrawingGuidsByLinenumberType("Final", "L-100"));
                Assert.Equal(new[] { "A.dwg" }, iso.SelectDrawingsByLinenumberType("Final", "L-100").Select(d => d.Name));
                // No drawing is Check on L-200: B is Check on L-100 and C is Final on L-200.
                Assert.Equal(0, iso.CountDrawingsByLinenumberType("Check", "L-200"));
            }
        }
    }
}
