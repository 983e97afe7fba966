/*
 * Installs a package file by copying it as a .zip into an Add-ons folder under the per-user or
 * shared application-data folder and unpacking it there. ExtractPRIDAVO picks that folder through
 * GetTEAppDataDir, which caches each resolved path in a static field and clears it when a
 * create-and-delete probe fails. It then hands the copy to ExtractZIP and deletes the copy
 * whatever the outcome. ExtractZIP sends entries under the GDAL_PROJ_DATA_DIR prefix to the folder
 * from Program.Get_GDAL_Data_Path, and the rest, minus META-INF entries, to Add-ons. It checks
 * each target with IsInsideFolder and, on any failure, deletes what it already wrote;
 * PRIDAVOProgressBar shows per-entry progress unless silent mode is on.
 */
using Ionic.Zip;
using System;
using System.Linq;
using System.IO;

namespace PRIDAVOInstaller
{
    public class PRIDAVO
    {

        /// <summary>
        /// Returns false when the source is missing, has no extension, or the folder or copy step
        /// fails; otherwise returns ExtractZIP's result.
        /// </summary>
        public static bool ExtractPRIDAVO(string strPRIDAVOPathName, bool bInstallToCommonAppData, bool silentMode = false)
        {
            if (!File.Exists(strPRIDAVOPathName))
                return false;

            if (string.IsNullOrEmpty(Path.GetExtension(strPRIDAVOPathName)))
                return false;

            string strZipFileName = Path.ChangeExtension(strPRIDAVOPathName, ".zip");

            string strDataDir;
            strDataDir = GetTEAppDataDir(bInstallToCommonAppData);
            // When the shared folder came back empty (no folder root, or the write probe failed),
            // retry with the per-user folder.
            if (string.IsNullOrEmpty(strDataDir) & bInstallToCommonAppData)
            {
                // fallback on non-common app data folder
                strDataDir = GetTEAppDataDir(false);
            }
            string strDestinationFolder = strDataDir + @"\Add-ons";
            if (!Directory.Exists(strDestinationFolder))
            {
                try
                {
                    Directory.CreateDirectory(strDestinationFolder);
                }
                catch
                {
                    return false;
                }
            }

            // Only the file name of the .zip path is kept, so the temporary copy sits directly in
            // the Add-ons folder, e.g. C:\x\pkg.pridavo becomes <Add-ons>\pkg.zip.
            strZipFileName = Path.GetFileName(strZipFileName);
            string strTempZipPathName = strDestinationFolder + "\\" + strZipFileName;


            try
            {
                // Overwrite is true so an existing file of that name is replaced instead of
                // failing the install.
                File.Copy(strPRIDAVOPathName, strTempZipPathName, true);
            }
            catch
            {
                return false;
            }
            
          
            // GDAL/PROJ entries are extracted under this folder instead of Add-ons; it is empty
            // when bInstallToCommonAppData is set and the shared folder is not writable.
            string special_gdal_proj_path = Program.Get_GDAL_Data_Path(bInstallToCommonAppData);

            // now extract
            bool bRes;
            try
            {
                bRes = ExtractZIP(strTempZipPathName, strDestinationFolder, special_gdal_proj_path, silentMode);
            }
            finally
            {
                // The copied archive is removed whether extraction succeeds, fails or throws;
                // ExtractZIP has disposed its ZipFile before this runs.
                File.Delete(strTempZipPathName);
            }

            return bRes;
        }


        static bool ExtractZIP(string strSrcZip, string strDestinationFolder, string special_gdal_proj_data_folder, bool silentMode = false)
        {
            // Changes the process-wide current directory, so relative paths, including the "."
            // IsInsideFolder uses for an empty base, resolve to Add-ons; it stays changed after
            // return.
            Directory.SetCurrentDirectory(strDestinationFolder);
            using (ZipFile zip = new ZipFile(strSrcZip))
            {

                // Entries are split by name prefix: names starting with GDAL_PROJ_DATA_DIR are
                // assets, all others except those containing META-INF are plugin files. Both are
                // lazy queries, so each Count() and foreach re-enumerates zip.Entries.
                var asset_files = zip.Entries.Where(e => e.FileName.StartsWith(Program.GDAL_PROJ_DATA_DIR));
                var plugin_files = zip.Entries.Where(e => !e.FileName.Contains("META-INF") && !e.FileName.StartsWith(Program.GDAL_PROJ_DATA_DIR));

                // Records each written entry so the catch block can delete exactly those files.
                System.Collections.Generic.List<ZipEntry> extracted = new System.Collections.Generic.List<ZipEntry>();
                PRIDAVOProgressBar progressBar = null;
                try
                {
                    // The bar's maximum is the combined count and counter starts at 1, so the
                    // first update already shows a share, e.g. entry 1 of 4 gives 25%.
                    int totalFilesCount = plugin_files.Count() + asset_files.Count();
                    int counter = 1;

                    if (!silentMode)
                    {
                        progressBar = new PRIDAVOProgressBar(totalFilesCount, "");
                        progressBar.Show();
                    }

                    foreach (var ze in plugin_files)
                    {
                        if (!silentMode)
                        {
                            progressBar.UpdateProgressBar(counter, "Extract: " + ze.FileName);
                        }

                        // Rejects names that resolve outside the target, such as ../x.dll; the
                        // exception goes to the catch below, which rolls back.
                        if (!IsInsideFolder(strDestinationFolder, ze.FileName))
                            throw new IOException("Entry path is outside the target folder: " + ze.FileName);

                        // Existing files are overwritten without prompting, so installing the same
                        // package again replaces its files.
                        ze.Extract(strDestinationFolder, ExtractExistingFileAction.OverwriteSilently);
                        extracted.Add(ze);
                        counter++;
                    }

                    foreach (var ze in asset_files)
                    {
                        if (!silentMode)
                        {
                            progressBar.UpdateProgressBar(counter, "Extract: " + ze.FileName);
                        }

                        if (!IsInsideFolder(special_gdal_proj_data_folder, ze.FileName))
                            throw new IOException("Entry path is outside the target folder: " + ze.FileName);

                        // Asset entries keep their full name, prefix included, so they land in a
                        // GDAL_PROJ_DATA_DIR subfolder of the chosen data folder.
                        ze.Extract(special_gdal_proj_data_folder, ExtractExistingFileAction.OverwriteSilently);
                        extracted.Add(ze);                        
                        counter++;
                    }

                    if (!silentMode)
                    {
                        progressBar.Close();
                    }
                }
                catch (Exception)
                {
                    // The bar is null in silent mode or when the failure came before it was
                    // created, hence the null-conditional call.
                    progressBar?.Close();
                    foreach (var ze in extracted)
                    {
                        // Each recorded entry is mapped back to its folder with the same prefix
                        // rule used above, then its file is deleted; directories created along the
                        // way remain.
                        string strFolder = ze.FileName.StartsWith(Program.GDAL_PROJ_DATA_DIR) ? special_gdal_proj_data_folder : strDestinationFolder;
                        if (File.Exists(strFolder + "\\" + ze.FileName))
                            File.Delete(strFolder + "\\" + ze.FileName);
                    }
                    // Any exception, from a rejected path or a write error, reaches the caller
                    // only as false.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Normalises the base to an absolute path ending in exactly one separator, resolves the
        /// entry against it, and accepts it only if the result starts with that base, ignoring
        /// case. The trailing separator keeps a sibling such as C:\Add-ons2 from matching
        /// C:\Add-ons. An empty base means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string entryName)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullTarget = Path.GetFullPath(Path.Combine(fullBase, entryName));
            return fullTarget.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recursively deletes the Add-ons tree under the shared data folder; any failure,
        /// including a missing folder, is written to the console and returns false.
        /// </summary>
        public static bool UninstallCommonAddOns()
        {
            string strDirectoryToDelete = GetTEAppDataDir(true) + @"\Add-ons";
            try
            {
                Directory.Delete(strDirectoryToDelete, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Delete file " + strDirectoryToDelete + " failed. Reason: " + ex.Message);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Per-process caches for the per-user and shared folders; empty means not yet resolved or
        /// unusable, so a failed probe is retried on the next call.
        /// </summary>
        private static string strAppDataDir = "";
        private static string strCommonAppDataDir = "";
        /// <summary>
        /// Builds the data folder path under the chosen application-data root, creating it if
        /// needed, and keeps it only if a test subfolder can be created and deleted inside it;
        /// otherwise returns empty.
        /// </summary>
        private static string GetTEAppDataDir(bool bCommon)
        {
            // && binds tighter than ||, so this reads (per-user and its cache empty) or (shared
            // and its cache empty).
            if (!bCommon && string.IsNullOrEmpty(strAppDataDir) || bCommon && string.IsNullOrEmpty(strCommonAppDataDir))
            {
                string strAppDataDirPath = Environment.GetFolderPath(bCommon ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData);
                // An empty root from GetFolderPath is returned as is, leaving the cache empty.
                if (string.IsNullOrEmpty(strAppDataDirPath))
                    return strAppDataDirPath;

                string strNewDir;
                if (bCommon)
                    strNewDir = strCommonAppDataDir = strAppDataDirPath + @"\Skyline\TerraExplorer";
                else
                    strNewDir = strAppDataDir = strAppDataDirPath + @"\Skyline\TerraExplorer";

                if (!Directory.Exists(strNewDir))
                {
                    Directory.CreateDirectory(strAppDataDirPath + @"\Skyline");
                    Directory.CreateDirectory(strNewDir);
                }
                try
                {
                    // try a test dir delete to see if user is admin
                    Directory.CreateDirectory(strNewDir + @"\_Test_");
                    Directory.Delete(strNewDir + @"\_Test_");
                }
                catch
                {
                    // if error then not admin
                    if (bCommon)
                        strCommonAppDataDir = "";
                    else
                        strAppDataDir = "";
                }

            }
            if (bCommon)
                return strCommonAppDataDir;
            else
                return strAppDataDir;
        }
    }


    public partial class PRIDAVOProgressBar : System.Windows.Forms.Form
    {
        /// <summary>
        /// _maxValue is the count that maps to 100%; the label is set after InitializeComponent,
        /// which assigns placeholder text.
        /// </summary>
        public PRIDAVOProgressBar(int maxValue, string labelText = "")
        {
            _maxValue = maxValue;
            _labelText = labelText;
            InitializeComponent();
            label1.Text = _labelText;
        }
        /// <summary>
        /// Updates the label and bar only when their values change, and pumps the message loop only
        /// then, so the form repaints while long work runs on the UI thread.
        /// </summary>
        public void UpdateProgressBar(int counter, string labelText = "")
        {
            bool repaintRequired = false;
            if (_labelText != labelText)
            {
                _labelText = labelText;
                label1.Text = _labelText;
                repaintRequired = true;
            }

            // Truncated percentage of _maxValue, e.g. counter 2 of 3 gives 66; the bar keeps its
            // default 0 to 100 range, so counter must stay between 0 and _maxValue.
            int currentValue = (int)((double)counter / _maxValue * 100.0);
            if (currentValue != progressBar1.Value)
            {
                progressBar1.Value = currentValue;
                // Refresh repaints the bar first so the percentage text drawn next is not painted
                // over; text drawn through CreateGraphics is lost on the bar's next repaint.
                progressBar1.Refresh();
                using (var graphics = progressBar1.CreateGraphics())
                using (var font = new System.Drawing.Font("Arial", 8.25f, System.Drawing.FontStyle.Regular))
                    graphics.DrawString(currentValue.ToString() + "%", font,
                        System.Drawing.Brushes.Black,
                        new System.Drawing.PointF(progressBar1.Width / 2 - 10, progressBar1.Height / 2 - 7));
                repaintRequired = true;
            }

            if (repaintRequired)
                System.Windows.Forms.Application.DoEvents();
        }
        /// <summary>
        /// Re-applies the label and resets the bar to zero when the form loads.
        /// </summary>
        private void PRIDAVOProgressBar_Load(object sender, EventArgs e)
        {
            label1.Text = _labelText;
            progressBar1.Value = 0;
        }
    }
}
