// Stand-in for the plant-design CAD host's API: the client settings of an iso style (ClientConfig.isf).
using System.Collections.Generic;

namespace Autodesk.ProcessPower.PnP3dIsoDbx
{
    public class PnPIsoPath
    {
        public string PathValue { get; set; }
    }

    public class PnPClientIsoSettings
    {
        public PnPClientIsoSettings()
        {
            IsoPaths = new List<PnPIsoPath>();
        }

        public string StyleFilesDirectory { get; set; }
        public string ProdOutputDirectory { get; set; }
        public string PCFsOutputDirectory { get; set; }
        public string IsoSamplePcfPath { get; set; }
        public List<PnPIsoPath> IsoPaths { get; set; }
    }
}
