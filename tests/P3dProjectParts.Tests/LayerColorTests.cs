/*
 * Tests for the layer and colour automation schemes of a PipingProject: creating the default
 * scheme, copying, renaming and removing schemes, editing a scheme's properties and its per-size
 * colour table, and the global automation settings. Reads return a bool and pass their value
 * through a ref parameter; the helpers Colors and Current wrap the two used most. Many tests call
 * host.Reopen before asserting, so values are checked on the returned project. Changes are also
 * watched through LayerAndColorSettingsHandler, whose events are recorded as scheme:operation
 * strings.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.P3dProjectParts;
using Xunit;

namespace Autodesk.ProcessPower.P3dProjectParts.Tests
{
    public class LayerColorTests
    {
        /// <summary>
        /// Builds an AutoCAD Color from an ACI index, the form in which colour table values are
        /// compared.
        /// </summary>
        private static Color Aci(short index) { return Color.FromColorIndex(ColorMethod.ByAci, index); }

        /// <summary>
        /// Reads a scheme's colour table as a Hashtable keyed by size string. The assertion makes a
        /// failed read stop the test, so a scheme that does not exist must still read as success.
        /// </summary>
        private static Hashtable Colors(PipingProject project, string scheme)
        {
            Hashtable colors = new Hashtable();
            Assert.True(project.GetColorSettings(scheme, ref colors));
            return colors;
        }

        /// <summary>
        /// The bool result is ignored and the name is taken from the ref argument, which starts as
        /// null.
        /// </summary>
        private static string Current(PipingProject project)
        {
            string scheme = null;
            project.GetCurrentAutomationScheme(ref scheme);
            return scheme;
        }

        [Fact]
        public void DefaultSchemeColoursEachNominalDiameterAndIsCurrent()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                List<string> events = new List<string>();
                // The handler is subscribed before CreateDefaultScheme, so the notifications
                // raised by that call are recorded.
                project.LayerAndColorSettingsHandler += (scheme, op) => events.Add(scheme + ":" + op);
                Assert.True(project.CreateDefaultScheme());

                project = host.Reopen(project);
                string colorBy = null, layerBy = null, supports = null;
                Assert.True(project.GetColorByProp("Default", ref colorBy) && project.GetLayerByProp("Default", ref layerBy)
                    && project.GetPipeSupportsLayerTemplateProp("Default", ref supports));
                // The default scheme colours by NominalDiameter, layers by LineNumberTag, and uses
                // *_Supports as the pipe support layer template.
                Assert.Equal(new[] { "NominalDiameter", "LineNumberTag", "*_Supports" }, new[] { colorBy, layerBy, supports });
                Assert.Equal("Default", Current(project));
                Hashtable colors = Colors(project, "Default");
                // Four sizes get colours; for example, 1/2" is ACI 1 and 4" is ACI 4.
                Assert.Equal(4, colors.Count);
                Assert.Equal(Aci(1), colors["1/2\""]);
                Assert.Equal(Aci(4), colors["4\""]);
                // Two events are expected: one for the Default scheme, and one for global settings
                // with an empty or null scheme name, which produces just ":" before the operation.
                Assert.Contains("Default:eSchemeSettingsChanged", events);
                Assert.Contains(":eGlobalSettingsChanged", events);
            }
        }

        [Fact]
        public void SchemesAreCopiedFromTheTemplateAndWithinTheProject()
        {
            using (TestHost host = new TestHost())
            {
                // The template callback sets up a Template scheme with one 2" colour, and the new
                // project must list that scheme and that colour.
                PipingProject project = host.CreatePiping(template =>
                {
                    template.CreateColorLayerScheme("Template");
                    template.AddColorSetting("Template", "2\"", Aci(5));
                });
                Assert.Equal(new[] { "Template" }, project.GetAllSchemes().Cast<string>());
                Assert.Equal(Aci(5), Colors(project, "Template")["2\""]);

                Assert.True(project.CreateLayerAndColorSchemeCopy("Template", "Copy"));
                // Scheme names are compared without regard to case. Copying onto "copy" fails
                // because Copy exists, and "COPY" is found.
                Assert.False(project.CreateLayerAndColorSchemeCopy("Template", "copy"));
                Assert.True(project.CheckSchemeExists("COPY"));
                Assert.Equal(Aci(5), Colors(project, "Copy")["2\""]);
                // The copy holds exactly the one colour of its source.
                Assert.Single(Colors(project, "Copy"));
            }
        }

        [Fact]
        public void RenamingTheCurrentSchemeMovesTheCurrentScheme()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                project.CreateDefaultScheme();
                // Renaming the current scheme also moves the current-scheme setting to the new
                // name, and the four colours stay with the scheme.
                Assert.True(project.UpdateSchemeName("Default", "Plant"));
                Assert.Equal("Plant", Current(project));
                Assert.Equal(new[] { "Plant" }, project.GetAllSchemes().Cast<string>());
                Assert.Equal(4, Colors(project, "Plant").Count);
            }
        }

        [Fact]
        public void RemovingTheCurrentSchemePicksAnother()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                project.CreateDefaultScheme();
                project.CreateColorLayerScheme("Other");
                // A second removal of the same name fails. With Default gone, the current scheme
                // moves to Other, the only scheme left. Reading Default's colours still succeeds
                // but returns nothing.
                Assert.True(project.RemoveScheme("Default"));
                Assert.False(project.RemoveScheme("Default"));
                Assert.Equal("Other", Current(project));
                Assert.Empty(Colors(project, "Default"));
            }
        }

        [Fact]
        public void SchemePropertiesChangeAndANewColorByClearsTheColours()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                project.CreateDefaultScheme();
                Assert.True(project.UpdateLayerByProp("Default", "Service"));
                Assert.True(project.UpdatePipeSupportsLayerTemplateProp("Default", "Supports_*"));
                // Setting ColorBy to the value it already has succeeds and keeps the four colours.
                // Changing it to Spec empties the colour table, as the checks after reopening
                // show.
                Assert.True(project.UpdateColorByProp("Default", "NominalDiameter"));
                Assert.Equal(4, Colors(project, "Default").Count);
                Assert.True(project.UpdateColorByProp("Default", "Spec"));

                project = host.Reopen(project);
                string value = null;
                Assert.True(project.GetColorByProp("Default", ref value));
                Assert.Equal("Spec", value);
                Assert.True(project.GetLayerByProp("Default", ref value));
                Assert.Equal("Service", value);
                Assert.True(project.GetPipeSupportsLayerTemplateProp("Default", ref value));
                Assert.Equal("Supports_*", value);
                Assert.Empty(Colors(project, "Default"));
            }
        }

        [Fact]
        public void ColourSettingsAreAddedOnceUpdatedOnlyWhenChangedAndRemoved()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                project.CreateColorLayerScheme("S");
                // Add fails for a size that is already present. Update fails when the colour is
                // the same (ACI 2 again) and succeeds for a new one (ACI 7).
                Assert.True(project.AddColorSetting("S", "1\"", Aci(2)));
                Assert.False(project.AddColorSetting("S", "1\"", Aci(3)));
                Assert.False(project.UpdateColorSetting("S", "1\"", Aci(2)));
                Assert.True(project.UpdateColorSetting("S", "1\"", Aci(7)));
                Assert.True(project.AddColorSetting("S", "2\"", Aci(1)));

                project = host.Reopen(project);
                Assert.Equal(Aci(7), Colors(project, "S")["1\""]);
                // Removing a size a second time fails. Once 1" is gone only 2" is left, and
                // ClearColorSettings then empties the table.
                Assert.True(project.RemoveColorSetting("S", "1\""));
                Assert.False(project.RemoveColorSetting("S", "1\""));
                Assert.Equal(new object[] { "2\"" }, Colors(project, "S").Keys.Cast<object>());
                Assert.True(project.ClearColorSettings("S"));
                Assert.Empty(Colors(project, "S"));
            }
        }

        [Fact]
        public void GlobalSettingsAreKeptAndTheSchemeChangeIsSignalled()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                // Setting the current scheme succeeds even before a scheme with that name has been
                // created.
                Assert.True(project.SetCurrentAutomationScheme("Default"));
                project.CreateDefaultScheme();
                Assert.True(project.SetAutomateLayerAndColor(false));
                Assert.True(project.SetLayerColorNeedUpdateAll(true));

                project = host.Reopen(project);
                // The ref values start opposite to the stored ones, so passing asserts show that
                // the reads overwrite them.
                bool automate = true, updateAll = false;
                Assert.True(project.GetAutomateLayerAndColor(ref automate));
                Assert.False(automate);
                Assert.True(project.GetLayerColorNeedUpdateAll(ref updateAll));
                Assert.True(updateAll);

                // The first LayerColorGlobalSettings row is held so that its Timestamp can be
                // compared after the notification.
                PnPRow global = project.DataLinksManager.GetPnPDatabase().Tables["LayerColorGlobalSettings"].Select()[0];
                long before = global.Timestamp;
                List<string> events = new List<string>();
                project.LayerAndColorSettingsHandler += (scheme, op) => events.Add(scheme + ":" + op);
                // Firing the notification moves the global row's timestamp forward and raises
                // exactly one eSchemeSettingsSaved event for the current scheme.
                Assert.True(project.FireCurrentSchemeChangeNotification());
                Assert.True(global.Timestamp > before);
                Assert.Equal(new[] { "Default:eSchemeSettingsSaved" }, events);
            }
        }
    }
}
