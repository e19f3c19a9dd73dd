/*
 * Extends the base Project with isometric drawing support. It locates the Isometric folder under
 * the owning plant project, reads each style's ClientConfig.isf settings, queries the
 * PnPDrawingCustomProperties table to find drawings by iso type and line number, and builds a new
 * project from a template. A subfolder of Isometric counts as a style only when it holds
 * IsoConfig.xml. Upload, submit, download and change collection each walk those style folders,
 * moving the style config files, the files the settings reference, the PCF output and an empty
 * production drawings folder. Compare and Merge add style and common support file conflicts to the
 * base diff, holding the base commit until these are merged.
 */
#region Using directives

using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.PlantProjectSettingManager;
using Autodesk.ProcessPower.PnP3dIsoDbx;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

#endregion

namespace Autodesk.ProcessPower.P3dProjectParts
{
    /// <summary>
    /// Iso-specific project type. Every style path it builds hangs off IsometricFolderPath, so
    /// OwnerPlantProject must be set before most members are used.
    /// </summary>
    public class IsoProject : Autodesk.ProcessPower.ProjectManager.Project
    {

        /// <summary>
        /// Returned by GetTagRegistryName whatever table and column are asked for, so every lookup
        /// gets the same registry name.
        /// </summary>
        private static string TAGREGISTRYNAME = "PnPTagRegistry";

        /// <summary>
        /// File and folder names that fix the on-disk layout of the Isometric tree. The two arrays
        /// decide which files are uploaded, listed, diffed and merged: one at the Isometric root
        /// and one inside each style folder.
        /// </summary>
        public static class Constants
        {
            /// <summary>
            /// Root folder under the project folder. The same string is also the top-level folder
            /// name on the document server and the first segment of every server path built here.
            /// </summary>
            public const string IsometricFolderName = "Isometric";
            /// <summary>
            /// A subfolder is treated as a style only if it contains this file. Every loop over
            /// local style folders filters on it, and CompareStyles also uses it to decide whether
            /// a style exists.
            /// </summary>
            public const string IsoStyleConfigXml = "IsoConfig.xml";
            /// <summary>
            /// Fixed name of the per-style PCF folder that
            /// DownloadAssociatedFilesFromDocumentServer creates locally and downloads into.
            /// </summary>
            public const string PcfsFolderName = "PCFs";
            /// <summary>
            /// Production iso folder. DownloadAssociatedFilesFromDocumentServer creates it empty in
            /// each style folder.
            /// </summary>
            public const string ProductionIsosFolderName = "ProdIsos";
            /// <summary>
            /// Appended to the production output directory by AddProdIsoDwgsDir, and created
            /// locally under ProdIsos during download.
            /// </summary>
            public const string DrawingsFolderName = "Drawings";
            public const string PreviewFolderName = "Live Preview";
            public const string PreviewPcfFolderName = "Sample PCF";
            public const string PreviewPcfFileName = "SampleIsoPreview.pcf";
            /// <summary>
            /// Symbol style drawing kept at the Isometric root. SymbolAndStyleCacheFile returns its
            /// path.
            /// </summary>
            public const string IsoPss = "IsoSymbolStyles.dwg";


            /// <summary>
            /// Files kept directly in the Isometric folder and shared by all styles. The upload,
            /// listing, change collection and support file diff at the Isometric root iterate over
            /// this list.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
            public static readonly string[] CommonConfigFiles =
            {
            "IsoSymbolStyles.dwg", "IsoSkeyAcadBlockMap.xml",
            "PropertyTranslationMapping.xml", "BoltSizeMappings.xml",
            "Plant3dIsoSymbols.dwg"
            };

            /// <summary>
            /// Files kept inside each style folder. The list includes IsoConfig.xml, so uploading
            /// these also uploads the marker file that makes the server folder a valid style.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
            public static readonly string[] IsoStyleConfigFiles =
            {
            "Iso.atr", "ClientConfig.isf",
            "PipelinesSettings.xml", "Iso.dwt", "IsoConfig.xml"
            };
        }

        /// <summary>
        /// Combines the owner's project folder with Isometric. It requires OwnerPlantProject and
        /// its folder path to be set; SymbolAndStyleCacheFile is the member that guards that case
        /// itself.
        /// </summary>
        public string IsometricFolderPath
        {
            get
            {
                return Path.Combine(OwnerPlantProject.ProjectFolderPath, Constants.IsometricFolderName);
            }
        }


        /// <summary>
        /// Deserializes ClientConfig.isf from a style folder into a fresh helper, then resolves its
        /// paths against that folder. A missing file, or any I/O or XML exception, returns the
        /// helper as the constructor left it. Callers therefore always receive a non-null helper,
        /// though its IsoClientSettings may not have been loaded.
        /// </summary>
        public static PnPClientIsoSettingsHelper ReadSettingsFromFile(string isoStyleDirPath)
        {
            PnPClientIsoSettingsHelper settingsHelper = new PnPClientIsoSettingsHelper();

            try
            {
                string configXmlPath = Path.Combine(isoStyleDirPath, "ClientConfig.isf");
                if (!File.Exists(configXmlPath))
                {
                    return settingsHelper;
                }

                using (var stream = File.OpenRead(configXmlPath))
                {
                    var serializer = new XmlSerializer(typeof(PnPClientIsoSettings));
                    settingsHelper.IsoClientSettings = serializer.Deserialize(stream) as PnPClientIsoSettings;
                    // Runs only after IsoClientSettings has been assigned, so it never runs when
                    // Deserialize throws.
                    settingsHelper.SetPathsRelativeTo(isoStyleDirPath);
                }
            }
            catch(System.Exception)
            {
                //eat all errors. Return empty settings.
            }

            // Reached both after a successful read and after a swallowed exception, so callers
            // cannot tell the two apart from the return value.
            return settingsHelper;
        }

        /// <summary>
        /// Writes the given GUID into the fingerprint of the drawing that FindProjectItem resolves
        /// from that same GUID. It throws for a null or empty GUID, or one that does not resolve to
        /// a PnPProjectDrawing. It returns false when the file is missing on disk or when any
        /// exception occurs while reading or saving. Otherwise it returns true, including when the
        /// stored fingerprint already matches and nothing is written.
        /// </summary>
        public bool UpdateDrawingFingerprintGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
                throw new ArgumentNullException("guid");

            PnPProjectDrawing drawing = FindProjectItem(guid) as PnPProjectDrawing;
            if (drawing == null)
                throw new ArgumentException("Specified GUID does not reference a project drawing.", "guid");

            // Starts true so that every path finishing without an exception reports success,
            // including the no-change case.
            bool bSuccess = true;

            string drawingPath = drawing.ResolvedFilePath;
            try
            {
                // A missing file returns false before any database is created.
                if (!File.Exists(drawingPath))
                    return false;

                // The drawing database is built without a default drawing and without a document,
                // then filled by ReadDwgFile; the using block disposes it whether or not a save
                // happens.
                using (Database db = new Database(false, true))
                {
                    // CheckModifiedForPartialOpen is false by default, 
                    // so when using a Database object for read/write, you need to perform a partial 
                    // open first and then a full opening via SaveAs

                    db.ReadDwgFile(drawingPath, FileShare.ReadWrite, true, null);

                    // use the generated GUID, rather than generating a new one
                    if (!String.Equals(guid, db.FingerprintGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        // Reached only when the stored fingerprint differs ignoring case, so a
                        // GUID that differs only in letter case causes no save. The save rewrites
                        // the same path in the current DWG version.
                        db.FingerprintGuid = guid;
                        db.SaveAs(drawingPath, DwgVersion.Current);
                    }
                }
            }
            catch (System.Exception)
            {
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Returns the GUIDs of drawings whose custom property row has Name isotype and Value equal
        /// to isoStyle. The column names and values are passed through ToSQLIdentifier and
        /// ToSQLLiteral to build the filter. The HashSet collapses several matching rows for one
        /// drawing into one entry.
        /// </summary>
        internal HashSet<string> SelectDrawingGuidsByType(string isoStyle)
        {
            HashSet<string> guids = new HashSet<string>();

            // Get the drawing custom properties table from the model manager
            //
            PnPTable drawingCustomPropertyTable = DataLinksManager.GetPnPDatabase().Tables["PnPDrawingCustomProperties"];

            // One expression matches two columns at once: the property name fixed to isotype, and
            // its value equal to the requested style.
            string findExpr = String.Format("{0}={1} and {2}={3}",
                                            PnPDatabase.ToSQLIdentifier("Name"),
                                            PnPDatabase.ToSQLLiteral("isotype"),
                                            PnPDatabase.ToSQLIdentifier("Value"),
                                            PnPDatabase.ToSQLLiteral(isoStyle));
            PnPRow[] rows = drawingCustomPropertyTable.Select(findExpr);

            // Get the DrawingGuids for the rows and add to the drawing list
            if (rows != null
              && rows.Length > 0)
            {
                foreach (PnPRow row in rows)
                {
                    // Rows whose drawing GUID column is not a string, including null, are skipped.
                    string drawingGuid = row["PnPDrawingGuid"] as string;

                    if (drawingGuid != null)
                    {
                        guids.Add(drawingGuid);
                    }
                }
            }

            return guids;
        }

        /// <summary>
        /// Counts resolved drawings, not GUIDs, so a GUID that no longer resolves to a project
        /// drawing is left out of the count.
        /// </summary>
        public int CountDrawingsByType(string isoStyle)
        {
            return SelectDrawingsByType(isoStyle).Count;
        }

        /// <summary>
        /// Turns the matching GUIDs into project drawing objects, using one of two strategies
        /// chosen by set size.
        /// </summary>
        public List<PnPProjectDrawing> SelectDrawingsByType(string isoStyle)
        {
            List<PnPProjectDrawing> drawings = new List<PnPProjectDrawing>();

            HashSet<string> guids = SelectDrawingGuidsByType(isoStyle);
            // Above 100 GUIDs it makes one pass over every project drawing and tests membership in
            // the set; at 100 or fewer it calls FindProjectItem for each GUID. For example, 150
            // GUIDs give one scan of GetPnPDrawingFiles instead of 150 lookups. The scan returns
            // drawings in project order, while the lookup path follows the set's enumeration
            // order. Both drop GUIDs that match no drawing.
            if (guids.Count > 100)
            {
                foreach (PnPProjectDrawing drawing in GetPnPDrawingFiles())
                {
                    if (guids.Contains(drawing.Guid))
                        drawings.Add(drawing);
                }
            }
            else
            {
                foreach (string guid in guids)
                {
                    PnPProjectDrawing drawing = FindProjectItem(guid) as PnPProjectDrawing;
                    if (drawing != null)
                    {
                        drawings.Add(drawing);
                    }
                }
            }

            return drawings;
        }

        /// <summary>
        /// Runs two queries against the same custom property table. The first collects every
        /// drawing that has a linenumber property equal to lineNumber. The second looks only at
        /// those drawings and selects the rows whose Value equals isoStyle, returning their GUIDs.
        /// If the first query finds nothing, or none of its rows carry a string GUID, the result is
        /// empty.
        /// </summary>
        public HashSet<string> SelectDrawingGuidsByLinenumberType(string isoStyle, string lineNumber)
        {
            HashSet<string> guids = new HashSet<string>();

            // Get the drawing custom properties table from the model manager
            //
            PnPTable drawingCustomPropertyTable = DataLinksManager.GetPnPDatabase().Tables["PnPDrawingCustomProperties"];

            // Get the drawings that have this linenumber
            string findExpr = String.Format("{0}={1} and {2}={3}",
                                            PnPDatabase.ToSQLIdentifier("Name"),
                                            PnPDatabase.ToSQLLiteral("linenumber"),
                                            PnPDatabase.ToSQLIdentifier("Value"),
                                            PnPDatabase.ToSQLLiteral(lineNumber));
            var rows = drawingCustomPropertyTable.Select(findExpr);

            // Get the DrawingGuids for the rows and add to the drawing list
            if (rows != null
              && rows.Length > 0)
            {
                // Accumulates a comma-separated list of GUID literals for the IN clause of the
                // second query. For GUIDs a and b it holds the literal for a, one comma, then the
                // literal for b.
                StringBuilder builder = new StringBuilder();

                // Build a list of drawings that have the supplied line number
                //
                foreach (PnPRow row in rows)
                {
                    string drawingGuid = row["PnPDrawingGuid"] as string;

                    if (drawingGuid != null)
                    {
                        // The comma is written before every item except the first, so the list
                        // never starts or ends with a separator.
                        if (builder.Length > 0)
                            builder.Append(",");

                        builder.Append(string.Format("{0}", PnPDatabase.ToSQLLiteral(drawingGuid)));
                    }
                }

                if (builder.Length > 0)
                {
                    // Now, find the drawings that have the supplied line numberiso type
                    //
                    findExpr = String.Format("{0} in ({1}) and {2}={3}",
                                             PnPDatabase.ToSQLIdentifier("PnPDrawingGuid"),
                                             builder,
                                             PnPDatabase.ToSQLIdentifier("Value"),
                                             PnPDatabase.ToSQLLiteral(isoStyle));

                    // Replaces the first-pass rows, so the loop below reads only rows of drawings
                    // that carry the line number and whose Value equals the style.
                    rows = drawingCustomPropertyTable.Select(findExpr);
                }
                else
                {
                    // No drawings match, so null out the rows
                    //
                    rows = null;
                }
            }

            // Get the DrawingGuids for the rows and add to the drawing list
            if (rows != null
              && rows.Length > 0)
            {
                // Add the drawings that have the supplied line number and isotype
                //
                foreach (PnPRow row in rows)
                {
                    string drawingGuid = row["PnPDrawingGuid"] as string;

                    if (drawingGuid != null)
                    {
                        guids.Add(drawingGuid);
                    }
                }
            }

            return guids;
        }

        /// <summary>
        /// Like CountDrawingsByType, counts only GUIDs that still resolve to a project drawing.
        /// </summary>
        public int CountDrawingsByLinenumberType(string isoStyle, string lineNumber)
        {
            return SelectDrawingsByLinenumberType(isoStyle, lineNumber).Count;
        }
        
        /// <summary>
        /// Always resolves GUIDs one at a time through FindProjectItem, without the bulk scan
        /// SelectDrawingsByType switches to for large sets. A GUID that resolves to anything other
        /// than a PnPProjectDrawing is dropped.
        /// </summary>
        public List<PnPProjectDrawing> SelectDrawingsByLinenumberType(string isoStyle, string lineNumber)
        {
            List<PnPProjectDrawing> drawings = new List<PnPProjectDrawing>();

            HashSet<string> guids = SelectDrawingGuidsByLinenumberType(isoStyle, lineNumber);
            foreach (string guid in guids)
            {
                PnPProjectDrawing drawing = FindProjectItem(guid) as PnPProjectDrawing;
                if (drawing != null)
                {
                    drawings.Add(drawing);
                }
            }

            return drawings;
        }


        /// <summary>
        /// Builds a new IsoProject in settings.ProjectFolder from settings.Template. It copies the
        /// template's project XML into the new folder, initializes content from that copy, then
        /// sets directories and the cache file. Next it copies the common project files, sets the
        /// name, loads the column order and saves. It returns the saved project, or null when
        /// initialization fails or throws or Save returns false; other exceptions propagate.
        /// settings.Template must be a non-null IsoProject.
        /// </summary>
        public static IsoProject CreateProject(CreateProjectSettings settings)
        {
            string name = settings.Name;
            string description = settings.Description;
            string sProjectDir = settings.ProjectFolder;
            string sDrawingDir = settings.DrawingFolder;
            PnPDatabaseLink pnpDbLink = settings.DatabaseLink;
            IsoProject templatePrj = (IsoProject)settings.Template;

            string sTemplateXmlFilename = templatePrj.ProjectXmlFile; // Check the project FILE, not the cached drawing file.

            // Define the project files to be created
            string sProjectDataCompressedFile = Path.Combine(sProjectDir, "Iso.dcf");

            try
            {
                // Clear out file if it aleady exists.
                // Do this BEFORE we have begun to load the project file in case it is the same as the existing one.
                if (File.Exists(sProjectDataCompressedFile))
                {
                    // An existing Iso.dcf is deleted only when there is no owner, or when the
                    // owner's DataLinksManagers do not contain that path. A cache file already
                    // registered with the owner is therefore kept.
                    if (settings.Owner == null ||
                        !settings.Owner.DataLinksManagers.Contains(sProjectDataCompressedFile))
                        File.Delete(sProjectDataCompressedFile);
                }

                // Copy the XML file out to the project config folder
                string sProjectXmlFilename = Path.GetFileName(sTemplateXmlFilename);
                // The copy keeps the template's file name. With overwrite set, an older project
                // XML of the same name in the target folder is replaced.
                string sNewTemplateXmlFilename = Path.Combine(sProjectDir, sProjectXmlFilename);
                File.Copy(sTemplateXmlFilename, sNewTemplateXmlFilename, overwrite: true);

                string sSourceProjectFile = sNewTemplateXmlFilename;

                // The owner is assigned before InitializeNewContent, so initialization already
                // sees it.
                IsoProject newPrj = new IsoProject();
                newPrj.OwnerPlantProject = settings.Owner;
                try
                {
                    if (!newPrj.InitializeNewContent(sSourceProjectFile))
                    {
                        return null;
                    }
                }
                catch (System.Exception)
                {
                    return null;
                }

                // These properties are set only after initialization succeeds and before
                // CreateCommonProject, so the common project step sees the new folders and the
                // Iso.dcf path.
                newPrj.ProjectDirectory = sProjectDir;
                newPrj.ProjectDwgDirectory = sDrawingDir;
                newPrj.DataCacheFile = sProjectDataCompressedFile;

                //// Copy template project files
                CreateCommonProject(sProjectDir, newPrj, pnpDbLink, templatePrj);

                // Set project name and description
                newPrj.ProjectName = name;
                newPrj.ProjectDescription = description;

                // Project cache file needs to be configured before setting the column order
                newPrj.LoadDefaultColumnOrder();

                // When Save returns false, control falls through to the final null return, and the
                // copied XML and any files written so far stay on disk.
                if (newPrj.Save())
                {
                    return newPrj;
                }
            }
            catch (System.Exception)
            {
                throw;
            }

            return null;
        }

        /// <summary>
        /// Delegates to the base overload with Isometric as the folder argument, passing both ref
        /// values through so the caller sees whatever the base sets.
        /// </summary>
        public override string GetFingerprintGuid(string sFile,
                                         string sTitle,
                                         ref Boolean bSameFileAlreadyExists,
                                         ref PnPSyncConflicts conflicts)
        {
            return GetFingerprintGuid(sFile, sTitle, Constants.IsometricFolderName, ref bSameFileAlreadyExists, ref conflicts);
        }


        /// <summary>
        /// Performs no checks and returns None on every call.
        /// </summary>
        public override Autodesk.ProcessPower.ProjectManager.Project.CompressAuditError Audit()
        {

            return Autodesk.ProcessPower.ProjectManager.Project.CompressAuditError.None;

        } // Audit

        /// <summary>
        /// Derived rather than stored. It is null when there is no owner or the owner's folder path
        /// is null or empty; otherwise it is the IsoSymbolStyles.dwg path inside Isometric. The
        /// setter discards assignments, so writing this property has no effect.
        /// </summary>
        public override string SymbolAndStyleCacheFile
        {
            get
            {
                if (null == OwnerPlantProject ||
                    string.IsNullOrEmpty(OwnerPlantProject.ProjectFolderPath))
                    return null;

                return Path.Combine(IsometricFolderPath, Constants.IsoPss);
            }
            set
            {
                // do nothing
            }
        }

        /// <summary>
        /// Both arguments are ignored.
        /// </summary>
        public override string GetTagRegistryName(string tabname, string colname)
        {
            return TAGREGISTRYNAME;
        }

        /// <summary>
        /// Returns an empty string for every table name.
        /// </summary>
        public override string TagColumnNameForTable(string tabname)
        {
            return string.Empty;
        }

        /// <summary>
        /// The body is empty, so tag registry events delivered to this handler cause no action.
        /// </summary>
        protected override void TagRegistryEventHandler(Object sender, TagRegistryEventArgs e)
        {
        }


        #region Methods for Document Server support


        /// <summary>
        /// Registers the project with a document server. The project XML is added to prjfolder
        /// first. Then, if the local Isometric folder exists, the method mirrors it under a server
        /// Isometric folder. Each valid style folder gets its config files, the files its
        /// ClientConfig.isf references, its PCF output and an empty production drawings folder.
        /// Every project item is then added to the server folder that matches its relative
        /// directory, and the common config files at the Isometric root go last.
        /// </summary>
        public override void EnableDocumentManagement(DocumentServer srv, DocFolder prjfolder)
        {
            string sProjectXmlFileName = Path.GetFileName(this.ProjectXmlFile);
            // Added unconditionally, even when the Isometric folder is missing.
            srv.AddFile(prjfolder, sProjectXmlFileName, this.ProjectXmlFile, string.Empty);

            string sIsoDirPath = this.IsometricFolderPath;
            // Without a local Isometric folder only the project XML is registered; project
            // drawings and config files are not.
            if (!Directory.Exists(sIsoDirPath))
                return;

            // If no server Isometric folder can be obtained, the method returns here, so project
            // items and common config files are skipped as well.
            DocFolder vaultIsoFolder = CreateFolderCheck(srv, prjfolder, Constants.IsometricFolderName);
            if (vaultIsoFolder == null)
                return;

            // Shared across all style folders as the ref argument of GetReferencedFiles.
            bool bNeedUpdate = false;

            // Add Drawings into origin subfolders
            //
            foreach (var subIsoFolder in Directory.GetDirectories(sIsoDirPath))
            {
                // A subfolder without IsoConfig.xml is not a style and is skipped, so such folders
                // under Isometric are not uploaded by this loop.
                if (Directory.GetFiles(subIsoFolder, Constants.IsoStyleConfigXml).Length == 0)
                {
                    // Skip invalid Iso Drawing folders
                    //
                    continue;
                }

                // Path.GetFileName on a directory path yields its last segment, which becomes the
                // server folder name. It is empty only for a path that ends in a separator.
                string sIsoTypeName = Path.GetFileName(subIsoFolder);
                if (string.IsNullOrEmpty(sIsoTypeName))
                    continue;

                // A style whose server folder cannot be obtained is skipped entirely, including
                // its referenced files and PCFs.
                DocFolder vaultIsoTypeFolder = CreateFolderCheck(srv, vaultIsoFolder, sIsoTypeName);
                if (vaultIsoTypeFolder == null)
                    continue;

                AddIsoTypeConfigFiles(srv, vaultIsoTypeFolder, subIsoFolder);

                // Read from the local style folder so that referenced paths resolve relative to
                // it.
                PnPClientIsoSettingsHelper settings = ReadSettingsFromFile(subIsoFolder);

                // Ignore errors for now
                IEnumerable<string> refDirs = settings.GetReferencedFiles(ref bNeedUpdate);

                // Referenced files go into server subfolders that mirror their relative paths,
                // including leading .. segments that climb above the style folder; see
                // CreateFolders.
                AddIsoTypeReferencedFiles(srv, vaultIsoTypeFolder, subIsoFolder, refDirs);

				// PCFsOutputDirectory is taken relative to the local style folder, and
				// AddIsoPCFFiles returns early when it is null or empty.
				AddIsoPCFFiles(srv, vaultIsoTypeFolder, subIsoFolder, settings.IsoClientSettings.PCFsOutputDirectory);

				// Creates only the server folder structure for the production output plus
				// Drawings; no drawing files are uploaded here.
				AddProdIsoDwgsDir(srv, vaultIsoTypeFolder, settings.IsoClientSettings.ProdOutputDirectory);
			}

            // Add Drawings into the sub-folders
            //
            foreach (PnPProjectItem item in this.ProjectItems)
            {
                PnPProjectDrawing drw = item as PnPProjectDrawing;
                string sRelativeFolder = Path.GetDirectoryName(drw.RelativeFileName);
                // The server folder is looked up by the drawing's relative directory. Items whose
                // folder does not exist on the server are skipped rather than created.
                DocFolder serverFolder = srv.GetDocFolder(sRelativeFolder);
                if (serverFolder != null)
                {
                    PnPSyncConflicts conf = null;
                    // Conflicts reported by each add are held in a local and not gathered by this
                    // method.
                    srv.AddProjectFileToFolder(drw, string.Empty, serverFolder, false, null, out conf);
                }
            }

            // Add Additional Files into Vault
            AddIsoConfigFiles(srv, vaultIsoFolder, sIsoDirPath);

        }

        /// <summary>
        /// Returns the base list of project files, extended with local paths under Isometric. For
        /// each style it follows the same order as EnableDocumentManagement: config files,
        /// referenced files, PCFs, then the production placeholder; the common config files come
        /// last. Unlike the upload methods, config entries are listed whether or not the files
        /// exist on disk.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override List<string> CollectProjectFilesForDocUpload()
        {
            List<string> files = new List<string>();

            // Add Project File and Config File ********************************
            //
            files = base.CollectProjectFilesForDocUpload();

            // Add Drawings added into sub-folders
            //
            string sIsoDirPath = IsometricFolderPath;
            // With no local Isometric folder, only the base files are returned.
            if (!Directory.Exists(sIsoDirPath))
                return files;

            bool bNeedUpdate = false;
            foreach (string subIsoFolder in Directory.GetDirectories(sIsoDirPath))
            {
                // The same IsoConfig.xml test as the upload path, so the listed styles match those
                // EnableDocumentManagement would upload.
                if (Directory.GetFiles(subIsoFolder, Constants.IsoStyleConfigXml).Length == 0)
                {
                    continue;
                }

                string sIsoTypeName = Path.GetFileName(subIsoFolder);
                if (string.IsNullOrEmpty(sIsoTypeName))
                    continue;

                // Add Iso Style level's config files
                //
                files.AddRange(CollectIsoTypeConfigFiles(subIsoFolder));

                // Add all referenced files on client-config.isf
                //
                PnPClientIsoSettingsHelper settings = ReadSettingsFromFile(subIsoFolder);

                IEnumerable<string> refDirs = settings.GetReferencedFiles(ref bNeedUpdate);

                // Referenced paths come back as full paths, so an entry with .. segments names a
                // file outside the style folder.
                files.AddRange(CollectIsoTypeReferencedFiles(subIsoFolder, refDirs));

                // Add PCF's
                //
				files.AddRange(CollectIsoPCFFiles(subIsoFolder, settings.IsoClientSettings.PCFsOutputDirectory));

				// Handling required because Plant 3d import in iso process does not like empty folder
				files.AddRange(CollectProdIsoDwgsDir(settings.IsoClientSettings.ProdOutputDirectory));
			}

            // Add Additional Files into Vault
            //
            files.AddRange(CollectIsoConfigFiles(sIsoDirPath));

            return files;
        }

        /// <summary>
        /// Walks or builds a server folder path relative to parent and returns the deepest folder,
        /// or null. Rooted paths are refused. Leading .. segments first climb through
        /// GetParentDocFolder. Each remaining segment reuses the first child that FindFolders
        /// returns, or creates one. For example, ..\Shared\Symbols from a style folder climbs one
        /// level, then finds or creates Shared and Symbols below it. An empty path returns parent
        /// itself.
        /// </summary>
        private DocFolder CreateFolders(DocumentServer server, DocFolder parent, string relativePath)
        {
            // All relative paths should be relative to the parent folder that was passed in, not the root.
            //
            if (Path.IsPathRooted(relativePath))
                return null;

            // Only the platform separator splits segments, and empty segments from doubled
            // separators are dropped.
            string[] segs = relativePath.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            DocFolder currentFolder = parent;

            // Change "parent" to whatever folder you need to create relative paths from.
            //
            foreach (string seg in segs.TakeWhile(p => p == "..")) // ".." navigates up the folder structure
                currentFolder = server.GetParentDocFolder(currentFolder);

            // Only leading .. segments climb; a .. that follows a normal name reaches FindFolders
            // as a literal folder name.
            foreach (string seg in segs.SkipWhile(p => p == "..")) // You start building from here
            {
                DocFolder[] folders = server.FindFolders(currentFolder, seg, true);

                // When no child matches, the segment is created; when several match, the first one
                // wins.
                if (folders == null || folders.Count() < 1)
                    currentFolder = server.CreateFolder(currentFolder, seg);
                else
                    currentFolder = folders.FirstOrDefault();

                // A failed lookup or creation stops the walk and returns null, so callers skip
                // that group instead of uploading into a partial path.
                if (currentFolder == null)
                    return null;
            }

            return currentFolder;
        }

        /// <summary>
        /// Uploads each common config file that exists in sIsoDir to isoFolder under its own name.
        /// Missing files are skipped, and a failure on one file does not stop the rest.
        /// </summary>
        public void AddIsoConfigFiles(DocumentServer srv, DocFolder isoFolder, string sIsoDir)
        {
            foreach (string configFile in Constants.CommonConfigFiles)
            {
                try
                {
                    string localPath = Path.Combine(sIsoDir, configFile);
                    if (File.Exists(localPath))
                    {
                        srv.AddFile(isoFolder, configFile, localPath, string.Empty);
                    }
                }
                catch (System.Exception)
                {
                    // eat error for now
                    continue;
                }
            }
        }
        /// <summary>
        /// Returns the path of every common config file under sIsoDir, all five, whether or not
        /// each file exists.
        /// </summary>
        internal List<string> CollectIsoConfigFiles(string sIsoDir)
        {
            List<string> files = new List<string>();

            foreach (string configFile in Constants.CommonConfigFiles)
            {
                string localPath = Path.Combine(sIsoDir, configFile);
                files.Add(localPath);
            }

            return files;
        }

        /// <summary>
        /// Same pattern as AddIsoConfigFiles, for the five per-style config files of one style
        /// folder.
        /// </summary>
        public void AddIsoTypeConfigFiles(DocumentServer srv, DocFolder isoTypeFolder, string sIsoTypeDir)
        {
            foreach (string configFile in Constants.IsoStyleConfigFiles)
            {
                try
                {
                    string localPath = Path.Combine(sIsoTypeDir, configFile);
                    if (File.Exists(localPath))
                    {
                        srv.AddFile(isoTypeFolder, configFile, localPath, string.Empty);
                    }
                }
                catch (System.Exception)
                {
                    // eat error for now
                    continue;
                }
            }
        }

        /// <summary>
        /// Lists all five style config paths for the folder without checking that they exist.
        /// </summary>
        internal List<string> CollectIsoTypeConfigFiles(string sIsoTypeDir)
        {
            List<string> files = new List<string>();

            foreach (string configFile in Constants.IsoStyleConfigFiles)
            {
                string localPath = Path.Combine(sIsoTypeDir, configFile);
                files.Add(localPath);
            }

            return files;
        }

        /// <summary>
        /// Groups the relative file paths by directory, ignoring case, so each distinct folder is
        /// built once on the server through CreateFolders. Each existing file in a group is then
        /// uploaded under its file name. For example, a\x.dwg and A\y.dwg share one group and one
        /// server folder, keyed by the first spelling seen. A bare file name has an empty directory
        /// key, which CreateFolders turns into isoTypeFolder itself. Null input does nothing.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void AddIsoTypeReferencedFiles(DocumentServer srv, DocFolder isoTypeFolder, string rootDir, IEnumerable<string> relativeDirs)
        {
            if (relativeDirs == null)
                return;

            // Add all referenced files on client-config.isf
            try
            {
                foreach (var parentFolder in relativeDirs.GroupBy(p => Path.GetDirectoryName(p), StringComparer.InvariantCultureIgnoreCase))
                {
                    // Create the folder structure relative to iso config
                    DocFolder folder = CreateFolders(srv, isoTypeFolder, parentFolder.Key);
                    // A folder that cannot be built skips its whole group.
                    if (folder == null)
                        continue;

                    // Copy the files into the folder
                    foreach (var relPath in parentFolder)
                    {
                        // Source files are read from the local style folder combined with the
                        // relative path. Missing ones are skipped without stopping the group, and
                        // a failed upload skips only that file.
                        string absPath = Path.Combine(rootDir, relPath);
                        if (File.Exists(absPath))
                        {
                            try
                            {
                                srv.AddFile(folder, Path.GetFileName(relPath), absPath, string.Empty);
                            }
                            catch (System.Exception)
                            {
                                // eat error for now
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // eat error for now
            }
        }

        /// <summary>
        /// Grouping changes only the order of results, not the set of paths. Entries come out group
        /// by group in first-seen directory order, and GetFullPath resolves any .. segments. There
        /// is no existence check, and an invalid path makes GetFullPath throw out of this method.
        /// </summary>
        internal List<string> CollectIsoTypeReferencedFiles(string rootDir, IEnumerable<string> relativeDirs)
        {
            List<string> files = new List<string>();
            if (relativeDirs == null)
            {
                return files;
            }

            // Add all referenced files on client-config.isf
            foreach (var parentFolder in relativeDirs.GroupBy(p => Path.GetDirectoryName(p), StringComparer.InvariantCultureIgnoreCase))
            {
                // Copy the files into the folder
                foreach (var relPath in parentFolder)
                {
                    string absPath = Path.Combine(rootDir, relPath);
                    absPath =Path.GetFullPath(absPath);
                    files.Add(absPath);
                }
            }

            return files;
        }

        /// <summary>
        /// Uploads the files directly inside rootDir combined with relativeDir to a server folder
        /// built from relativeDir under isoTypeFolder; subfolders are not descended into. The
        /// server folder is created before the local directory is checked, so a missing local PCF
        /// directory still leaves an empty server folder.
        /// </summary>
        public void AddIsoPCFFiles(DocumentServer srv, DocFolder isoTypeFolder, string rootDir, string relativeDir)
        {
			if (string.IsNullOrEmpty(relativeDir))
				return;

            try
            {
                // Create the folder structure relative to iso config
                DocFolder folder = CreateFolders(srv, isoTypeFolder, relativeDir);
                if (folder == null)
                    return;

                string sRoot = Path.Combine(rootDir, relativeDir);
                if (!Directory.Exists(sRoot))
                {
                    return;
                }

                // Copy the files into the folder
                string[] files = Directory.GetFiles(sRoot);
                foreach (var relPath in files)
                {
                    // Directory.GetFiles returns full paths, so relPath is the local source path
                    // and only its file name is used on the server.
                    string localRelPath = Path.GetFileName(relPath);
                    try
                    {
                        srv.AddFile(folder, localRelPath, relPath, string.Empty);
                    }
                    catch (System.Exception)
                    {
                        // eat error for now
                    }
                }
            }
            catch (System.Exception)
            {
                // eat error for now
            }
        }
        
        /// <summary>
        /// Lists the top-level files of the PCF directory as Directory.GetFiles returns them. It
        /// returns an empty list when relativeDir is null or empty or the directory is missing.
        /// </summary>
        internal List<string> CollectIsoPCFFiles(string rootDir, string relativeDir)
        {
            List<string> files = new List<string>();

			if (string.IsNullOrEmpty(relativeDir))
				return files;

			string sRoot = Path.Combine(rootDir, relativeDir);
            if (!Directory.Exists(sRoot))
            {
                return files;
            }

            // Copy the files into the folder
            string[] entries = Directory.GetFiles(sRoot);
            foreach (var relPath in entries)
            {
                files.Add(relPath);
            }
            return files;
        }

        /// <summary>
        /// Creates relativeDir\Drawings under isoTypeFolder on the server and uploads nothing.
        /// Path.Combine throws for a null relativeDir; the catch swallows that, so no folder is
        /// made in that case.
        /// </summary>
        public void AddProdIsoDwgsDir(DocumentServer srv, DocFolder isoTypeFolder, string relativeDir)
        {
            try
            {
                relativeDir = Path.Combine(relativeDir, Constants.DrawingsFolderName);

                // Create the folder structure relative to iso config
                DocFolder folder = CreateFolders(srv, isoTypeFolder, relativeDir); // Create empty folder on Vault
            }
            catch (System.Exception)
            {
                // eat error for now
            }
        }

        /// <summary>
        /// Returns an empty list for any input; the argument is not consulted.
        /// </summary>
        internal List<string> CollectProdIsoDwgsDir(string relativeDir)
        {
            List<string> files = new List<string>();

            // We don't actually need to put any files in here, since we are only creating an empty folder on server
            // (otherwise we might encounter issues since the production iso folders are sometimes in a different root than the "AUTOProd..IsoStyles.." etc).
            return files;
        }

        /// <summary>
        /// Downloads the Isometric tree first, then the project items into the owner's project
        /// folder. bDownloadFiles is passed through only to DownloadProjectItems.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override void DownloadFromDocumentServer(DocumentServer srv, bool bDownloadFiles)
        {
            // This will also call "DownloadAssociatedFilesFromDocumentServer"
            DownloadAssociatedFilesFromDocumentServer(srv);

            // Project specific, download project items
            string sProjDir = this.OwnerPlantProject.ProjectFolderPath;
            DownloadProjectItems(srv, this.ProjectItems, sProjDir, bDownloadFiles);
        }

        /// <summary>
        /// Pulls the server Isometric tree into the local project folder, always taking the latest
        /// version of each file. Files directly under the server Isometric folder land in the local
        /// Isometric folder. For each server subfolder it creates the local style folder and
        /// downloads its files. It then reads the just-downloaded ClientConfig.isf to fetch
        /// referenced files, fetches the PCFs folder, and creates an empty ProdIsos\Drawings.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override void DownloadAssociatedFilesFromDocumentServer(DocumentServer srv)
        {
            string sProjDir = this.OwnerPlantProject.ProjectFolderPath;
            // Add Drawings added into sub-folders
            CreateLocalFolder(sProjDir, Constants.IsometricFolderName);

            // A missing server Isometric folder ends the download after the local Isometric folder
            // has already been created.
            DocFolder vaultIsoFolder = srv.GetDocFolder(Constants.IsometricFolderName);
            if (vaultIsoFolder == null)
                return;

            var files = srv.GetDocItems(vaultIsoFolder);
            foreach (var file in files)
            {
                DocFile docFile = file as DocFile;
                if (docFile != null)
                {
                    string targetPath = Path.Combine(sProjDir, Constants.IsometricFolderName, file.Name);
                    DocVersion version = srv.GetLatestDocumentVersion(docFile);
                    srv.DownloadDocVersion(docFile, version, targetPath);
                }
            }

            bool bNeedUpdate = false;
            var resultFolders = srv.GetDocFolders(vaultIsoFolder);
            // Every server subfolder is treated as a style, with no IsoConfig.xml check of the
            // kind the upload side applies locally.
            foreach (var dir in resultFolders)
            {
                string sIsoTypePath = dir.Name;
                if (string.IsNullOrEmpty(sIsoTypePath))
                    continue;

                string drawingsRootDir = IsometricFolderPath;
                CreateLocalFolder(drawingsRootDir, sIsoTypePath);

                // The project-relative server path Isometric\<style> is looked up again, and a
                // null result skips that style after its empty local folder was created.
                DocFolder vaultIsoTypeFolder = srv.GetDocFolder(Path.Combine(Constants.IsometricFolderName, sIsoTypePath));
                if (vaultIsoTypeFolder == null)
                    continue;

                var configFiles = srv.GetDocItems(vaultIsoTypeFolder);
                foreach (var file in configFiles)
                {
                    DocFile docFile = file as DocFile;
                    if (docFile != null)
                    {
                        string targetPath = Path.Combine(drawingsRootDir, sIsoTypePath, file.Name);
                        DocVersion version = srv.GetLatestDocumentVersion(docFile);
                        srv.DownloadDocVersion(docFile, version, targetPath);
                    }
                }

				// Handle the refereced files
				string sIsometricSourceDir = Path.Combine(drawingsRootDir, sIsoTypePath);
				// Must come after the config file loop, because it reads the ClientConfig.isf just
				// downloaded into this folder; the referenced paths therefore come from the server
				// copy.
				PnPClientIsoSettingsHelper settings = ReadSettingsFromFile(sIsometricSourceDir);
				IEnumerable<string> refDirs = settings.GetReferencedFiles(ref bNeedUpdate); // Ignore errors for now
				DownloadFromDocumentServer(srv, sIsometricSourceDir, refDirs);

				// Add PCF's
				string sPcf = Path.Combine(drawingsRootDir, sIsoTypePath);
				// The local PCFs folder is created even when the server has none. Downloads use
				// the fixed PCFs name under the style folder.
				Project.CreateLocalFolder(sPcf, Constants.PcfsFolderName);
				string pcfServerFolder = Path.Combine(Constants.IsometricFolderName, sIsoTypePath, Constants.PcfsFolderName);
				DocFolder vaultPcfFolder = srv.GetDocFolder(pcfServerFolder);
				if (vaultPcfFolder != null)
				{
					var pcfFiles = srv.GetDocItems(vaultPcfFolder);
					foreach (var file in pcfFiles)
					{
						DocFile docFile = file as DocFile;
						if (docFile != null)
						{
							string targetPath = Path.Combine(sPcf, Constants.PcfsFolderName, file.Name);
							DocVersion version = srv.GetLatestDocumentVersion(docFile);
							srv.DownloadDocVersion(docFile, version, targetPath);
						}
					}
				}

				// ProdIsos and its Drawings child are created empty on every run; no files are
				// downloaded into them.
				Project.CreateLocalFolder(sPcf, Constants.ProductionIsosFolderName);
				Project.CreateLocalFolder(Path.Combine(sPcf, Constants.ProductionIsosFolderName), Constants.DrawingsFolderName);

			}
        }

        /// <summary>
        /// For each non-empty relative path, resolves it against rootDir, maps it to a
        /// project-relative path, and downloads the latest server version to that local path,
        /// creating the local directory first. A path that GetPathRelativeToProject cannot map
        /// yields null and is skipped, as is a path with no file on the server.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void DownloadFromDocumentServer(DocumentServer server, string rootDir, IEnumerable<string> relativePaths)
        {
            foreach (var relPath in relativePaths)
            {
                if (string.IsNullOrEmpty(relPath))
                    continue;

                // For example, rootDir ...\Isometric\Final with relPath ..\Shared\a.dwg becomes
                // ...\Isometric\Shared\a.dwg before being made project-relative for the server
                // lookup.
                string absPath = Path.GetFullPath(Path.Combine(rootDir, relPath));

                // Create folder locally if it doesn't exist
                Tuple<DocFolder, DocFile> docAndFolder = GetDocFolderAndFile(server, GetPathRelativeToProject(absPath));
                if (docAndFolder != null && docAndFolder.Item2 != null)
                {
                    DocFile file = docAndFolder.Item2;

                    string localDir = Path.GetDirectoryName(absPath);
                    if (!String.IsNullOrEmpty(localDir) && !Directory.Exists(localDir))
                    {
                        Directory.CreateDirectory(localDir);
                    }

                    DocVersion version = server.GetLatestDocumentVersion(file);
                    server.DownloadDocVersion(file, version, absPath);
                }
            }
        }

        /// <summary>
        /// Before the base submit, pushes style folders that the server does not have yet. For each
        /// valid local style folder missing at Isometric\&lt;name&gt;, it creates the server folder
        /// and uploads referenced files, config files, PCFs and the production placeholder. Styles
        /// already on the server are left to the base submit. If either the server or the local
        /// Isometric folder is missing, only the base submit runs, and conflicts always come from
        /// the base call.
        /// </summary>
        public override void SubmitProjectItems(DocumentServer srv, string notes, SyncHandler syncHandler, out PnPSyncConflicts conflicts)
        {
            conflicts = null;

            // Create folders first, if it doesn't exist
            string sIsoDirPath = IsometricFolderPath;
            DocFolder serverIsoFolder = srv.GetDocFolder(Constants.IsometricFolderName);
            if (serverIsoFolder == null || !Directory.Exists(sIsoDirPath))
            {
                base.SubmitProjectItems(srv, notes, syncHandler, out conflicts);
                return;
            }

            // Add Drawings into origin subfolders
            //
            foreach (string subIsoFolder in Directory.GetDirectories(sIsoDirPath))
            {
                if (Directory.GetFiles(subIsoFolder, Constants.IsoStyleConfigXml).Length == 0)
                {
                    // Skip invalid Iso Drawing folders
                    //
                    continue;
                }

                string sIsoTypeName = Path.GetFileName(subIsoFolder);

                // The server lookup uses the project-relative path Isometric\<style>.
                string sRelativeFolder = Path.Combine(Constants.IsometricFolderName, sIsoTypeName);
                var vaultIsoTypeFolder = srv.GetDocFolder(sRelativeFolder);
                if (vaultIsoTypeFolder == null)
                {
                    vaultIsoTypeFolder = CreateFolderCheck(srv, serverIsoFolder, sIsoTypeName);
                    if (vaultIsoTypeFolder == null)
                        continue;

                    //
                    // IMPORTANT!!!
                    // This order should never be changed. Config files should be pushed to server side last
                    // because of the way the multi-sync is designed. 
                    //

                    PnPClientIsoSettingsHelper settings = ReadSettingsFromFile(subIsoFolder);

                    bool bNeedUpdate = true; // Ignore errors for now
                    IEnumerable<string> refDirs = settings.GetReferencedFiles(ref bNeedUpdate);

                    AddIsoTypeReferencedFiles(srv, vaultIsoTypeFolder, subIsoFolder, refDirs);

                    AddIsoTypeConfigFiles(srv, vaultIsoTypeFolder, subIsoFolder);

					AddIsoPCFFiles(srv, vaultIsoTypeFolder, subIsoFolder, settings.IsoClientSettings.PCFsOutputDirectory);

					AddProdIsoDwgsDir(srv, vaultIsoTypeFolder, settings.IsoClientSettings.ProdOutputDirectory);
				}
			}

            base.SubmitProjectItems(srv, notes, syncHandler, out conflicts);
        }

        /// <summary>
        /// Adds Isometric changes to the base set: the common config files at the Isometric root;
        /// for each valid local style, its style config files and referenced files; and for server
        /// style folders with no valid local style, their style config files. Nothing at all is
        /// collected without a document service. The Isometric part is skipped when either the
        /// local or the server Isometric folder is missing.
        /// </summary>
        public override void CollectChangedSettingFiles(ChangedFiles changes, CollectChangedSettingFilesSetting setting)
        {
            DocumentServer server = this.OwnerPlantProject.DocumentService;
            if (server == null)
                return;

            base.CollectChangedSettingFiles(changes, setting);

            //
            // IMPORTANT!!! base.CollectChangedFiles must be called first creating of local folder

            string localIsoDir = IsometricFolderPath;
            if (!Directory.Exists(localIsoDir))
            {
                return;
            }

            DocFolder vaultIsoFolder = server.GetDocFolder(Constants.IsometricFolderName);
            if (vaultIsoFolder == null)
            {
                return;
            }

            // GENERAL SETTINGS Folder (ISOSTYLE)
            //
            CollectChangedFiles(server, vaultIsoFolder, Constants.IsometricFolderName, Constants.CommonConfigFiles, changes);

            // LOCAL STYLE Folders (ISOSTYPE)
            //
            bool bNeedUpdate = false; // Ignore errors for now
            // Names of server style folders that also exist locally as valid styles. The final
            // pass handles only server folders outside this set, so each style's config files are
            // compared once.
            HashSet<string> vaultfolders = new HashSet<string>();
            foreach (var subIsoFolder in Directory.GetDirectories(localIsoDir))
            {
                if (Directory.GetFiles(subIsoFolder, Constants.IsoStyleConfigXml).Length == 0)
                {
                    continue;
                }

                // The same relative string serves both as the local path under the project folder
                // and as the server path.
                string vaultTypeFolder = Path.Combine(Constants.IsometricFolderName, Path.GetFileName(subIsoFolder));
                var vaultStyleFolder = server.GetDocFolder(vaultTypeFolder);
                if (vaultStyleFolder != null)
                {
                    vaultfolders.Add(vaultStyleFolder.Name); // Track folders that dont exist locally, but could in vault
                }

                // 1. iso config files
                CollectChangedFiles(server, vaultStyleFolder, vaultTypeFolder, Constants.IsoStyleConfigFiles, changes);

                // 2. common folders (These are ref'ed by the style config files for references)
                PnPClientIsoSettingsHelper settings = ReadSettingsFromFile(subIsoFolder);
                IEnumerable<string> refDirs = settings.GetReferencedFiles(ref bNeedUpdate); // Only update our working values in-memory. Dont save style cnfig (Perform those actions on server-side instead!)
                // Referenced files are compared one at a time, because each may sit in a different
                // folder, possibly outside the style folder.
                CollectChangedFiles(server, subIsoFolder, refDirs, changes);
            }


            // Server style folders with no valid local counterpart are still passed to
            // CollectChangedFiles with the style config list, so they take part in the change
            // calculation.
            DocFolder serverfolder = server.GetDocFolder(Constants.IsometricFolderName);
            if (serverfolder != null)
            {
                // Additional folders on vault
                var serverside = server.GetDocFolders(serverfolder).Where(f => !vaultfolders.Contains(f.Name)).ToArray(); // Don't delete random folders off the vault on release. Only handle the ones we already created
                foreach(var folder in serverside)
                {
                    string vaultTypeFolder = Path.Combine(Constants.IsometricFolderName, folder.Name);
                    CollectChangedFiles(server, folder, vaultTypeFolder, Constants.IsoStyleConfigFiles, changes);
                }

            }
        }

        /// <summary>
        /// Builds two views of the same file names for one folder: names present locally at
        /// relativeFolder under the project folder, and DocFiles present on the server at
        /// relativeFolder\name. Both go to the owner's CollectChangedFiles. A name missing on both
        /// sides appears in neither list. The queries are lazy and run when converted to an array
        /// and a collection.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void CollectChangedFiles(DocumentServer server, DocFolder serverFolder, string relativeFolder, IEnumerable<string> files, ChangedFiles changes)
        {
            var localExists = files.Select(f => new { f, p = Path.Combine(OwnerPlantProject.ProjectFolderPath, relativeFolder, f) }).Where(e => File.Exists(e.p)).Select(e => e.f);
            // Server lookups use the project-relative relativeFolder\name, which mirrors the local
            // path built from the project folder.
            var serverExists = files.Select(f => new { f, df = server.GetDocFile(Path.Combine(relativeFolder, f)) }).Where(e => e.df != null).Select(e => e.df);

            OwnerPlantProject.CollectChangedFiles(serverFolder, serverExists.ToArray(), relativeFolder, localExists.ToStringCollection(), changes);
        }

        /// <summary>
        /// For each referenced path: resolves it under rootDir, maps it to a project-relative path,
        /// looks up its server folder and file, and calls the owner's CollectChangedFiles with
        /// server and local lists of one or zero entries. Empty paths, and paths that cannot be
        /// made project-relative, are skipped.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void CollectChangedFiles(DocumentServer server, string rootDir, IEnumerable<string> relativePaths, ChangedFiles changes)
        {
            // NOTES:
            // OwnerPlantProject.CollectChangedFiles checks if the file exists in the archived non-edited project
            // and if not, then ignores it in the change calculations (by removing from list of serverExists files)
            // As we collect the above files within this function, we will need to ensure the same changes are made.
            foreach (var relPath in relativePaths)
            {
                if (string.IsNullOrEmpty(relPath))
                    continue;

                string absPath = Path.GetFullPath(Path.Combine(rootDir, relPath));
                string plantRelPath = GetPathRelativeToProject(absPath);

                if (String.IsNullOrEmpty(plantRelPath))
                    continue;

                // Does the folder exist on the server?
                Tuple<DocFolder, DocFile> docAndFolder = GetDocFolderAndFile(server, plantRelPath);
                // GetDocFolderAndFile returns null only for a null server or an empty path; a
                // tuple whose items are null still goes on.
                if (docAndFolder == null)
                    continue;

                // passing null for doc indicates the item is new.
                DocFile[] serverExists = docAndFolder.Item2 != null ? new DocFile[] { docAndFolder.Item2 } : new DocFile[0];
                // Holds only the file name, while the folder argument below carries the
                // project-relative directory, matching how the other overload passes names with
                // relativeFolder.
                StringCollection localExists = new StringCollection();

                // Does it exist on the local system?
                if (File.Exists(absPath))
                    localExists.Add(Path.GetFileName(absPath));

                string folder = Path.GetDirectoryName(plantRelPath);
                OwnerPlantProject.CollectChangedFiles(docAndFolder.Item1, serverExists, folder, localExists, changes);
            }
        }

        /// <summary>
        /// Returns null for null or empty input, or when RelativePathTo throws for any reason.
        /// Otherwise it returns whatever FileHelper.RelativePathTo gives for the owner's project
        /// folder.
        /// </summary>
        private string GetPathRelativeToProject(string localPath)
        {
            if (string.IsNullOrEmpty(localPath))
                return null;

            string relPath = null;

            try
            {
                relPath = FileHelper.RelativePathTo(OwnerPlantProject.ProjectFolderPath, localPath);
            }
            catch
            {
            };

            return relPath;
        }

        /// <summary>
        /// Pairs the server folder for the path's directory with the server file for the path
        /// itself. Either item may be null on its own; callers check Item2 for the file and pass
        /// Item1 on unchanged.
        /// </summary>
        private Tuple<DocFolder, DocFile> GetDocFolderAndFile(DocumentServer server, string relFilePath)
        {
            if (server == null || String.IsNullOrEmpty(relFilePath))
                return null;

            Tuple<DocFolder, DocFile> docAndFolder = new Tuple<DocFolder, DocFile>(
                                                        server.GetDocFolder(Path.GetDirectoryName(relFilePath)),
                                                        server.GetDocFile(relFilePath));
            return docAndFolder;
        }

        /// <summary>
        /// Runs the base comparison first. Only when tempPrj is also an IsoProject does it add
        /// style conflicts, then block conflicts, then support file conflicts.
        /// </summary>
        public override void Compare(Project tempPrj, ProjectDiffs diffs)
        {
            base.Compare(tempPrj, diffs);

            IsoProject tempIso = tempPrj as IsoProject;
            if (tempIso == null)
                return;

            CompareStyles(tempIso, diffs);

            base.CompareBlocks(tempIso, diffs);

            CompareSupportFiles(tempIso, diffs);
        }

        /// <summary>
        /// Merges the base content without committing, then merges styles, blocks and support
        /// files, and commits once at the end if bCommit is set, so all categories land in a single
        /// commit. A temp project that is not an IsoProject still gets the base merge and the
        /// commit.
        /// </summary>
        public override void Merge(Project tempPrj, ProjectDiffs diffs, bool bCommit)
        {
            // No commit: We want to wait for the new-style blocks
            base.Merge(tempPrj, diffs, false);

            IsoProject tempIso = tempPrj as IsoProject;
            if (tempIso != null)
            {
                MergeStyles(tempIso, diffs);

                base.MergeBlocks(tempIso, diffs);

                MergeSupportFiles(tempIso, diffs);
            }

            // Commit Now
            //
            if (bCommit)
                base.CommitMerge(diffs);
        }


        /// <summary>
        /// Compares tempPrj's style folders, the incoming side, with this project's. A style is New
        /// when this project lacks the folder or its IsoConfig.xml; otherwise it is Modified only
        /// if at least one config file is new or differs. Each differing file becomes a child
        /// FileConflict keyed by its name. Deleted styles are reported only when IgnoreDeleted is
        /// false. If either folder listing throws, the method stops and keeps the conflicts already
        /// added.
        /// </summary>
        public virtual void CompareStyles(IsoProject tempPrj, ProjectDiffs diffs)
        {
            string tmpIso = tempPrj.IsometricFolderPath;
            string srcIso = this.IsometricFolderPath;

            string[] tmpStyleFolders = null;
            try
            {
                tmpStyleFolders = Directory.GetDirectories(tmpIso);
            }
            catch
            {
                return;
            }

            // Check new or modified Drawings
            //
            foreach (string srcTypeFolder in tmpStyleFolders)
            {
                string sIsoTypeConfigXml = Path.Combine(srcTypeFolder, Constants.IsoStyleConfigXml);
                if (!File.Exists(sIsoTypeConfigXml))
                    continue;

                string sIsoTypeName = new DirectoryInfo(srcTypeFolder).Name;
                string tgtTypeFolder = Path.Combine(srcIso, sIsoTypeName);

                ConflictType confType = ConflictType.Modified;
                // A New style gets a New child for every config file present in the temp folder,
                // since none has a target file.
                if (!Directory.Exists(tgtTypeFolder) ||
                    !File.Exists(Path.Combine(tgtTypeFolder, Constants.IsoStyleConfigXml)))
                {
                    confType = ConflictType.New;
                }

                Dictionary<string, Conflict> childConflicts = new Dictionary<string, Conflict>();
                foreach (var configFile in Constants.IsoStyleConfigFiles)
                {
                    string srcPath = Path.Combine(srcTypeFolder, configFile);
                    if (!File.Exists(srcPath))
                        continue;

                    string tgtPath = Path.Combine(tgtTypeFolder, configFile);
                    if (!File.Exists(tgtPath))
                    {
                        childConflicts.Add(configFile, new FileConflict() { Name = configFile, Type = ConflictType.New, SourceName = srcPath, Category = ConflictCategory.Style });
                    }
                    else if (!Project.CompareFiles(srcPath, tgtPath))
                    {
                        childConflicts.Add(configFile, new FileConflict() { Name = configFile, Type = ConflictType.Modified, SourceName = srcPath, TargetName = tgtPath, Category = ConflictCategory.Style });
                    }
                }

                // For example, a temp style Final with Iso.atr and IsoConfig.xml, where this
                // project's Final has an older Iso.atr, keeps confType Modified with one Modified
                // child for Iso.atr and is added. If nothing differed it would be omitted.
                if (confType == ConflictType.New ||
                    childConflicts.Count > 0)
                {
                    diffs.StyleConflicts.Add(sIsoTypeName, new Conflict() { Name = sIsoTypeName, Type = confType, ChildConflicts = childConflicts, Category = ConflictCategory.Style });
                }
            }

            if (!diffs.IgnoreDeleted)
            {
                // Check deleted Drawings
                //
                string[] archProjectDrawings;
                try
                {
                    // This project's own style list. A style here with no valid counterpart in
                    // temp becomes Deleted, with a Deleted child for each of its existing config
                    // files.
                    archProjectDrawings = Directory.GetDirectories(srcIso);
                }
                catch
                {
                    return;
                }

                // Check removed drawings
                foreach (string srcTypeFolder in archProjectDrawings)
                {
                    string sIsoTypeConfigXml = Path.Combine(srcTypeFolder, Constants.IsoStyleConfigXml);
                    if (!File.Exists(sIsoTypeConfigXml))
                        continue;

                    string sIsoTypeName = new DirectoryInfo(srcTypeFolder).Name;
                    string tgtTypeFolder = Path.Combine(tmpIso, sIsoTypeName);

                    if (!Directory.Exists(tgtTypeFolder) ||
                        !File.Exists(Path.Combine(tgtTypeFolder, Constants.IsoStyleConfigXml)))
                    {
                        Dictionary<string, Conflict> childConflicts = new Dictionary<string, Conflict>();
                        foreach (var configFile in Constants.IsoStyleConfigFiles)
                        {
                            string srcPath = Path.Combine(srcTypeFolder, configFile);
                            if (!File.Exists(srcPath))
                                continue;

                            childConflicts.Add(configFile, new FileConflict() { Name = configFile, Type = ConflictType.Deleted, SourceName = srcPath, Category = ConflictCategory.Style });
                        }

                        diffs.StyleConflicts.Add(sIsoTypeName, new Conflict() { Name = sIsoTypeName, Type = ConflictType.Deleted, ChildConflicts = childConflicts, Category = ConflictCategory.Style });
                    }
                }
            }
        }

        /// <summary>
        /// Applies the selected, unfixed style conflicts to this project's Isometric folder. New or
        /// Modified styles copy each selected child file from the temp style folder and are marked
        /// fixed only when all children are fixed. Deleted styles remove the whole local style
        /// folder recursively. When SomethingSelected finds no selection, the method returns before
        /// writing anything to the log.
        /// </summary>
        public virtual void MergeStyles(IsoProject tempPrj, ProjectDiffs diffs)
        {
            if (!SomethingSelected(diffs.StyleConflicts.Values))
                return;

            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_ISOSTYLES, 2);

            string tempIso = tempPrj.IsometricFolderPath;
            string archIso = this.IsometricFolderPath;


            foreach (Conflict mc in diffs.StyleConflicts.Values)
            {
                if (!mc.Fixed && mc.Selected)
                {
                    string tempStylePath = Path.Combine(tempIso, mc.Name);
                    string archStylePath = Path.Combine(archIso, mc.Name);
                    switch (mc.Type)
                    {
                        case ConflictType.New:
                        case ConflictType.Modified:
                            {
                                // If the temp style folder has vanished, the conflict stays
                                // unfixed and is not logged.
                                if (!Directory.Exists(tempStylePath))
                                    continue;

                                diffs.WriteToLog(mc, 3);

                                if (mc.ChildConflicts == null)
                                {
                                    // With no child list there is nothing to copy, so the style
                                    // counts as fixed.
                                    mc.Fixed = true;
                                    continue;
                                }

                                foreach (Conflict childConflict in mc.ChildConflicts.Values)
                                {
                                    if (childConflict.Fixed || !childConflict.Selected)
                                        continue;

                                    using (diffs.NewLogger(childConflict, 4))
                                    {
                                        string tempPath = Path.Combine(tempStylePath, childConflict.Name);
                                        // A missing temp file leaves the child unfixed, so the
                                        // style stays unfixed as well; continue still disposes the
                                        // logger.
                                        if (!File.Exists(tempPath))
                                            continue;

                                        string archPath = Path.Combine(archStylePath, childConflict.Name);
                                        switch (childConflict.Type)
                                        {
                                            case ConflictType.New:
                                            case ConflictType.Modified:
                                                {
                                                    // Only New and Modified children are acted on, and
                                                    // only a successful CopyFile marks one fixed.
                                                    if (Project.CopyFile(tempPath, archPath))
                                                        childConflict.Fixed = true;
                                                    break;
                                                }
                                        }
                                    }
                                }

                                // Recomputed over all children, including unselected ones, so a
                                // single unselected child keeps the style unfixed. For example,
                                // three children with two copied and one unselected gives false.
                                mc.Fixed = mc.ChildConflicts.Values.All(x => x.Fixed);

                                break;
                            }
                        case ConflictType.Deleted:
                            {
                                using (diffs.NewLogger(mc, 3))
                                {
                                    try
                                    {
                                        // Deletes the style folder and everything under it. Any
                                        // failure leaves the conflict unfixed and raises nothing.
                                        Directory.Delete(archStylePath, true);
                                        mc.Fixed = true;
                                    }
                                    catch
                                    {
                                    }
                                }
                                break;
                            }
                    }
                }
            }

        }

        /// <summary>
        /// Diffs the common config files at the Isometric root of the temp project and this one. A
        /// file missing in temp but present here gives Deleted, unless IgnoreDeleted is set.
        /// Present only in temp gives New. Present in both but different gives Modified. A file
        /// absent on both sides, or equal on both, gives nothing.
        /// </summary>
        public virtual void CompareSupportFiles(IsoProject tempPrj, ProjectDiffs diffs)
        {
            string tempIso = tempPrj.IsometricFolderPath;
            string archIso = this.IsometricFolderPath;

            foreach (var configFile in Constants.CommonConfigFiles)
            {
                // The symbol style drawing is in CommonConfigFiles but is left out of support file
                // diffs, so MergeSupportFiles never copies or deletes it.
                if (configFile == Constants.IsoPss)
                    continue;

                string tempPath = Path.Combine(tempIso, configFile);
                string archPath = Path.Combine(archIso, configFile);

                if (!File.Exists(tempPath))
                {
                    if (!diffs.IgnoreDeleted &&
                        File.Exists(archPath))
                    {
                        // A Deleted conflict carries only TargetName, since there is no temp file,
                        // while a New conflict carries only SourceName.
                        diffs.SupportFileConflicts.Add(configFile, new FileConflict() { Name = configFile, Type = ConflictType.Deleted, TargetName = archPath, Category = ConflictCategory.Style });
                    }
                }
                else if (!File.Exists(archPath))
                {
                    diffs.SupportFileConflicts.Add(configFile, new FileConflict() { Name = configFile, Type = ConflictType.New, SourceName = tempPath, Category = ConflictCategory.Style });
                }
                else if (!Project.CompareFiles(tempPath, archPath))
                {
                    diffs.SupportFileConflicts.Add(configFile, new FileConflict() { Name = configFile, Type = ConflictType.Modified, SourceName = tempPath, TargetName = archPath, Category = ConflictCategory.Style });
                }
            }
        }

        /// <summary>
        /// Applies the selected, unfixed support file conflicts. New and Modified copy the temp
        /// file over this project's file, and Deleted removes this project's file. Each conflict is
        /// marked fixed only when its copy or delete reports success. The method returns without
        /// logging when nothing is selected.
        /// </summary>
        public virtual void MergeSupportFiles(IsoProject tempPrj, ProjectDiffs diffs)
        {
            if (!SomethingSelected(diffs.SupportFileConflicts.Values))
                return;

            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_SUPPORTFILES, 2);

            string tempIso = tempPrj.IsometricFolderPath;
            string archIso = this.IsometricFolderPath;

            foreach (Conflict mc in diffs.SupportFileConflicts.Values)
            {
                if (!mc.Fixed && mc.Selected)
                {
                    using (diffs.NewLogger(mc, 3))
                    {
                        string tempPath = Path.Combine(tempIso, mc.Name);
                        string archPath = Path.Combine(archIso, mc.Name);

                        switch (mc.Type)
                        {
                            case ConflictType.New:
                            case ConflictType.Modified:
                                {
                                    // If the temp file has disappeared since Compare, this
                                    // conflict is skipped and stays unfixed; continue also
                                    // disposes the logger.
                                    if (!File.Exists(tempPath))
                                        continue;

                                    if (Project.CopyFile(tempPath, archPath))
                                        mc.Fixed = true;

                                    break;
                                }
                            case ConflictType.Deleted:
                                {
                                    // Fixed is set only when DeleteFile reports success, so a
                                    // failed delete can be retried on a later merge.
                                    if (Project.DeleteFile(archPath))
                                        mc.Fixed = true;

                                    break;
                                }
                        }
                    }
                }
            }
        }


        #endregion
    }
}
