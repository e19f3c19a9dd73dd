/*
 * Keeps a PnPClientIsoSettings object and prepares its paths for saving. A new helper sets the
 * output folder names and a sample PCF path under a sibling "Live Preview" folder.
 * GetReferencedFiles lists the sample PCF and the non-empty iso paths. SetPathsRelativeTo rewrites
 * rooted paths relative to a root and then strips leading directory separators. Every method works
 * on whatever object IsoClientSettings currently holds, so assigning a new object changes what
 * they read and modify.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.PnP3dIsoDbx;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.P3dProjectParts
{
  [EditorBrowsable(EditorBrowsableState.Never)]
  [Browsable(false)]
  public class PnPClientIsoSettingsHelper
  {
    public const string DefaultFileName = @"ClientConfig.isf";

    public PnPClientIsoSettingsHelper()
    {
      m_isoClientSettings = new PnPClientIsoSettings();
      m_isoClientSettings.ProdOutputDirectory = "ProdIsos";
      m_isoClientSettings.PCFsOutputDirectory = "PCFs";
      m_isoClientSettings.IsoSamplePcfPath = Path.Combine("..", "Live Preview", "Sample PCF", "SampleIsoPreview.pcf");
    }

    private PnPClientIsoSettings m_isoClientSettings;

    public PnPClientIsoSettings IsoClientSettings
    {
      get { return m_isoClientSettings; }
      set { m_isoClientSettings = value; }
    }

    /// <summary>
    /// excludePreview is both input and output. If it is false and a sample PCF path is set, the
    /// path is listed and the flag becomes true, so a later call passing the same variable skips
    /// the preview file. A null IsoPaths adds nothing, and entries with an empty PathValue are
    /// dropped.
    /// </summary>
    public IEnumerable<string> GetReferencedFiles(ref Boolean excludePreview)
    {
      List<string> files = new List<string>();

      if (!excludePreview && !string.IsNullOrEmpty(IsoClientSettings.IsoSamplePcfPath))
      {
        files.Add(IsoClientSettings.IsoSamplePcfPath);
        excludePreview = true;
      }

      if (IsoClientSettings.IsoPaths != null)
      {
        files.AddRange((from p in IsoClientSettings.IsoPaths select p.PathValue).
          Where(s => !string.IsNullOrEmpty(s)));
      }
      return files;
    }
    
    public void SetPathsRelativeTo(string root)
    {
      // Only the sample PCF and the iso paths are made relative. The style and output directories
      // are only trimmed afterwards.
      IsoClientSettings.IsoSamplePcfPath = TryGetRelativePathTo(root, IsoClientSettings.IsoSamplePcfPath);

      if (IsoClientSettings.IsoPaths != null)
      {
        foreach (PnPIsoPath path in IsoClientSettings.IsoPaths)
        {
          path.PathValue = TryGetRelativePathTo(root, path.PathValue);
        }
      }

      TrimRootFromPaths();
    }

    /// <summary>
    /// Returns non-rooted paths unchanged. If FileHelper.RelativePathTo throws, the exception is
    /// swallowed and the original path is kept, so one bad path never stops the others from being
    /// converted.
    /// </summary>
    private string TryGetRelativePathTo(string root, string path)
    {
      string p = path;
      try
      {
        if (Path.IsPathRooted(path))
        {
          p = FileHelper.RelativePathTo(root, path);
        }
      }
      catch
      {
      }
      return p;
    }

    private void TrimRootFromPaths()
    {
      IsoClientSettings.StyleFilesDirectory = TrimRoot(IsoClientSettings.StyleFilesDirectory);
      IsoClientSettings.ProdOutputDirectory = TrimRoot(IsoClientSettings.ProdOutputDirectory);
      IsoClientSettings.PCFsOutputDirectory = TrimRoot(IsoClientSettings.PCFsOutputDirectory);
      IsoClientSettings.IsoSamplePcfPath = TrimRoot(IsoClientSettings.IsoSamplePcfPath);

      if (IsoClientSettings.IsoPaths != null)
      {
        foreach (PnPIsoPath path in IsoClientSettings.IsoPaths)
        {
          path.PathValue = TrimRoot(path.PathValue);
        }
      }
    }

    /// <summary>
    /// Strips every leading Path.DirectorySeparatorChar, so "\\ProdIsos" becomes "ProdIsos". The
    /// alternate separator is left alone. Null and empty values come back as they are.
    /// </summary>
    private static string TrimRoot(string path)
    {
      if (!string.IsNullOrEmpty(path))
      {
        return (path.TrimStart(Path.DirectorySeparatorChar));
      }
      return path;
    }
  }
}
