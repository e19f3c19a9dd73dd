/*
 * Defines a callback that reports a layer and color settings change, naming the affected scheme
 * and saying which kind of change occurred.
 */
using System.Xml.Serialization;

namespace Autodesk.ProcessPower.P3dProjectParts
{
    public delegate void LayerAndColorSettingsEvent(string scheme, LayerandColorSettingsEventOption op);

    public enum LayerandColorSettingsEventOption
    {
        eNone,
        eGlobalSettingsChanged,
        eGlboalSettingsSaved,
        eSchemeSettingsChanged,
        eSchemeSettingsSaved,
        eSchemeRemoved,
        eSchenmeGlobalSettingsSaved
    };
   
}
