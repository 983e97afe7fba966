/*
 * Command-line entry point that installs one package or removes the shared add-ons. Main treats
 * the first argument as a package path or as /?, /check or /u, and reads /s, /c, /r and /v only
 * from later arguments. Exit codes are 0 for success, -1 for usage or cancel, 2 for a failed
 * install or uninstall, 3 for an unmet signature requirement and 4 for a missing file.
 * Interactively it builds a confirmation dialog from package and signature details before calling
 * PRIDAVO.ExtractPRIDAVO; silently it can refuse unsigned or unverified packages. An
 * AssemblyResolve handler searches the executable's folder, then a folder found through the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using DrariNor;

namespace PRIDAVOInstaller
{
    class Program
    {
        /// <summary>
        /// Name prefix marking archive entries as GDAL/PROJ data; also the last segment of
        /// GDAL_PROJ_DATA_SUBPATH.
        /// </summary>
        public const string GDAL_PROJ_DATA_DIR = "gdal_proj_data";
        private const string BasePath = "Skyline";
        /// <summary>
        /// Returns the shared root plus BasePath when its data subfolder can be created or written
        /// to, else the per-user root plus BasePath, or empty when bForceCommonDir is set. The data
        /// subfolder is left off because extracted entries carry it in their names.
        /// </summary>
        public static string Get_GDAL_Data_Path(bool bForceCommonDir)
        {
            // GDAL_PROJ_DATA_SUBPATH begins with a separator, giving
            // <root>\<BasePath>\<GDAL_PROJ_DATA_DIR>.
            string strCommonPathPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + GDAL_PROJ_DATA_SUBPATH;
            string strGdalOverrideDir = "";            
            if (!Directory.Exists(strCommonPathPath))
            {
                // Creating the folder serves as the write test: success marks the shared location
                // usable.
                try {         
                    Directory.CreateDirectory(strCommonPathPath);
                    strGdalOverrideDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + BasePath;
                }
                catch (Exception) { }
            }
            else
            {
                try
                {
                    // For an existing folder, writability is tested by writing and deleting a
                    // small file; the override is set only after the write succeeds. A leftover
                    // test file is removed first.
                    string strWriteableTestPath = strCommonPathPath + Path.DirectorySeparatorChar + "test_txt";
                    if (File.Exists(strWriteableTestPath))
                        File.Delete(strWriteableTestPath);

                    File.WriteAllText(strWriteableTestPath, "abc");

                    strGdalOverrideDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + BasePath;

                    File.Delete(strWriteableTestPath);
                }
                catch (Exception) {}
            }

            // Falls back to the per-user root only when the shared one failed and the caller did
            // not force it.
            if ((strGdalOverrideDir == "") && !bForceCommonDir)
            {
                strGdalOverrideDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + BasePath;
            }

            
            return strGdalOverrideDir;            
        }
        static int Main(string[] args)
        {
            // Registered first so later assembly loads that default probing cannot satisfy go
            // through CurrentDomain_AssemblyResolve.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            int return_code = 0;

            string usage = "PRIDAVOInstaller usage:  PRIDAVOInstaller \"path\\filename.pridavo\" <switches>" +
                Environment.NewLine +
                "PRIDAVOInstaller usage:  PRIDAVOInstaller /u" +
                Environment.NewLine + 
                Environment.NewLine +
                "/s : silent mode, no prompts" + Environment.NewLine +
                "/r : require PRIDAVO to be signed to be installed in silent mode (only used in combination with /s)" + Environment.NewLine +
                "/v : require PRIDAVO to be signed & pass all verification checks to be installed in silent mode (only used in combination with /s)" + Environment.NewLine +
                "/c : install to common AppData folder instead of user AppData folder" + Environment.NewLine +
                "/u : delete add-ons folder under common AppData Skyline folder (must be only parameter)" + Environment.NewLine;

            // More than four arguments returns -1 without showing usage.
            if (args.Length < 0 || args.Length > 4)
            {
                return -1;
            }

            // Switches count only from index 1 on, since index 0 is the path or command; ToLower
            // makes matching case-insensitive.
            bool bSilentMode = args.Where((a, i) => i > 0 && a.ToLower() == "/s").Any();    

            // Usage is shown only without /s, e.g. "/? /s" returns -1 with no dialog.
            if (args.Length == 0 || args[0].ToLower() == "/?")
            {
                if (!bSilentMode)
                    MessageBox.Show(usage);

                return -1;
            }


            // /check returns 0 without doing any work.
            bool bCheck = args[0].ToLower() == "/check";
            if (bCheck)
            {
                return_code = 0;
                return return_code;
            }

            //uninstall all pridavo
            bool bUninstall = args[0].ToLower() == "/u";
            // Uninstall always targets the shared folder and ignores other switches; 2 reports a
            // failed delete.
            if (bUninstall)
            {
                if (!PRIDAVO.UninstallCommonAddOns())
                {
                    return_code = 2;
                }
                return return_code;
            }


            //install one pridavo
            string strPathName = args[0];
            bool bCommonInstall = args.Where((a, i) => i > 0 && a.ToLower() == "/c").Any();
            bool bRequireSignature = args.Where((a, i) => i > 0 && a.ToLower() == "/r").Any();
            bool bRequireValidSignature = args.Where((a, i) => i > 0 && a.ToLower() == "/v").Any();

            // A missing package returns 4 before any dialog, in both modes.
            if (!File.Exists(strPathName))
                return 4;

            // Defaults to the file name without extension; a Title property in the package
            // replaces it below.
            string strTitle = Path.GetFileNameWithoutExtension(strPathName);
            if (string.IsNullOrEmpty(strTitle))
                strTitle = strPathName;

            if (!bSilentMode)
            {
                string strDescription = "";
                
                // Package properties become "key: value" lines at the top of the dialog text.
                Dictionary<string, string> pridavoProperties = ZipSigning.ReadPropertiesFromZip(strPathName);
                if (pridavoProperties.Count > 0)
                {
                    foreach (string strKey in pridavoProperties.Keys)
                        strDescription += strKey + ": " + pridavoProperties[strKey] + "\n";
                    strDescription += "\n";
                }

                ZipSigning.NotifyProgress standardNotifyProgress;
                // Creates the shared standardProgressBar on the first report with a range of 100,
                // so prog is taken as a percentage.
                standardNotifyProgress = (msg, prog) => {
                    if (standardProgressBar == null)
                    {
                        standardProgressBar = new PRIDAVOProgressBar(100, msg);
                        standardProgressBar.Show();
                    }

                    standardProgressBar.UpdateProgressBar(prog, msg);
                };

                bool bSkipPackageCheck = false;
                bool bQuickVerify = false;

                // Runs full verification with progress reporting; each nullable result counts as
                // false when absent.
                DrariNorInfo check = new DrariNorInfo(strPathName, standardNotifyProgress);
                check.VerifyEntireFile(bSkipPackageCheck, bQuickVerify);

                bool entireFileValid = check.IsEntireFileValid ?? false;
                bool hasSignature = check.HasSignature ?? false;
                bool hasCert = check.HasCertificate ?? false;
                bool signatureMatchesData = check.SignatureMatchesData ?? false;
                bool isCertTrusted = check.IsCertificateTrusted ?? false;

                // Reports the first missing piece, signature then certificate; only with both
                // present does it add package status, signature status and signature properties.
                if (!hasSignature)
                {
                    strDescription += "No signature found\n";
                } else if (!hasCert)
                {
                    strDescription += "No certificate found\n";
                } else 
                {

                    strDescription += "Package integrity: " + (bSkipPackageCheck ? "Skipped" : check.PackageStatus ?? "Unknown") + "\n\n";

                    strDescription += "Signature status: ";
                    // Status is Failed when the signature does not match the data, or when the
                    // certificate is untrusted on a full check; otherwise Verified, or "Passes
                    // basic checks" on a quick check.
                    if (!signatureMatchesData)
                        strDescription += $"Failed verification ({check.SignatureStatus})\n";
                    else if (!isCertTrusted && !bQuickVerify)
                        strDescription += $"Failed verification ({check.SignatureStatus})\n";
                    else if (bQuickVerify)
                        strDescription += "Passes basic checks\n";
                    else
                        strDescription += "Verified\n";

                    Dictionary<string, string> signatureProperties = check.SignatureProperties;
                    if (signatureProperties.Count > 0) 
                    {
                        foreach (string strKey in signatureProperties.Keys)
                        {
                            // Every signature property except Verify Status is listed, indented
                            // under the status line.
                            if (!strKey.Equals("Verify Status", StringComparison.OrdinalIgnoreCase))
                                strDescription += "    " + strKey + ": " + signatureProperties[strKey] + "\n";
                        }
                    }
                }

                if (pridavoProperties.ContainsKey("Title"))
                    strTitle = pridavoProperties["Title"];

                byte[] signature = null;
                ZipSigning.VerifyArchiveSignature(strPathName, out signature);
                ZipSigning.CertificateFromSignatureBytes(signature);

                // The dialog receives the certificate and overall validity flag; any answer but
                // Yes returns -1 before anything is copied.
                UACPopup uacPopup = new UACPopup(strTitle, strPathName, strDescription, check.Certificate, entireFileValid);
                // Closes the progress form opened by the verification callback before the modal
                // dialog appears.
                standardProgressBar.Close();
                if (uacPopup.ShowDialog() != DialogResult.Yes)
                    return -1;
            }
            else
            {
                // Silent mode without /r or /v installs with no signature check. /v takes
                // precedence and needs full verification to pass; /r only needs a certificate in
                // the archive. Either failure returns 3.
                if (bRequireValidSignature)
                {
                    bool bSkipPackageCheck = false;
                    bool bQuickVerify = false;

                    DrariNorInfo check = new DrariNorInfo(strPathName, null);
                    if (!check.VerifyEntireFile(bSkipPackageCheck, bQuickVerify))
                        return 3;
                }
                else if (bRequireSignature)
                {
                    X509Certificate2 crt = null;
                    ZipSigning.VerifyArchiveCert(strPathName, out crt);
                    if (crt == null)
                        return 3;
                }
            }
            // bCommonInstall selects the shared folder; silent mode also suppresses the extraction
            // progress bar.
            if (PRIDAVO.ExtractPRIDAVO(strPathName, bCommonInstall, bSilentMode))
            {
                // If a process with the checked name is running, the message says changes apply
                // after it restarts; otherwise it confirms the install by title.
                if (!bSilentMode)
                    MessageBox.Show(IsTerraExplorerRunning() ? "Changes will only take effect after closing and reopening TerraExplorer" : strTitle + " has been installed.");
            }
            else
                return_code = 2;

            return return_code;

        }

        public static bool IsTerraExplorerRunning()
        {
            // Matches by process name only, so any running process with that name counts.
            return System.Diagnostics.Process.GetProcessesByName("TerraExplorer").Length > 0;
        }

        #region "PRIDAVOCreator Assembly Resolver"
        private static string GetTerraExplorerProInstallDirectory()
        {
            object oProDir;

            // first time TerraExplorer run, 4.2 and above the registry is changed to user setting
            oProDir = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Skyline\\TerraExplorer Globals", "ProDir", null);
            if (oProDir != null)
            {
                return (string)oProDir;
            }

            // get instalation dir (older versions / first-time run wiht admin privileges
            oProDir = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Skyline\\TerraExplorer Globals", "ProDir", "");
            return (string)oProDir;
        }

        /// <summary>
        /// Tries &lt;trypath&gt;\&lt;simple name&gt;.dll, then .exe, the simple name being the text
        /// before the first comma; returns null for a null path, no file, or any error, including a
        /// name without a comma.
        /// </summary>
        private static Assembly TryLoadFrom(string trypath, string assemblyName)
        {
            if (null == trypath) { return null; }
            try
            {
                if (!trypath.EndsWith("\\")) { trypath += "\\"; }
                string s = trypath + assemblyName.Substring(0, assemblyName.IndexOf(",")) + ".dll";
                if (System.IO.File.Exists(s))
                {
                    return Assembly.LoadFrom(s);
                }
                s = trypath + assemblyName.Substring(0, assemblyName.IndexOf(",")) + ".exe";
                if (System.IO.File.Exists(s))
                {
                    return Assembly.LoadFrom(s);
                }

            }
            catch (Exception) { }

            // return null if anything fails....
            return null;

        }

        /// <summary>
        /// mscorlib is loaded by simple name and the installer's own resources assembly is declined
        /// with null; anything else is tried in the executable's folder, then in the plugin
        /// subfolder of the registered install path. Both paths are cached in static fields.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The length check keeps Substring from throwing on names shorter than eight
            // characters.
            if (args.Name.Length >= 8 && args.Name.Substring(0, 8) == "mscorlib")
            {
                return Assembly.Load(args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll");
            }

            // do not resolv for the own resource assembly....
            if (args.Name.StartsWith("PRIDAVOInstaller.resources"))
            {
                return null;
            }

            if (thisPath == "")
            {
                thisPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            // first try to load the assembly from path of this executable
            Assembly assAssemblyName = TryLoadFrom(thisPath, args.Name);
            if (assAssemblyName != null) { return assAssemblyName; }

            // second then try to load the assemblies from the TerraExplorer path
            if (theTerraExplorerPath == "")
            {
                theTerraExplorerPath = GetTerraExplorerProInstallDirectory();
                // Computed only while the install path is empty, so an empty registry result is
                // looked up again on each resolve.
                pridavoCreatorAssemblyPath = theTerraExplorerPath + "Tools\\PRIDAVOCreator\\DotNetPlugin";
            }
            if (String.IsNullOrEmpty(theTerraExplorerPath)) { return null; }

            assAssemblyName = TryLoadFrom(pridavoCreatorAssemblyPath, args.Name);
            return assAssemblyName;
        }
        #endregion

        /// <summary>
        /// Static readonly initialisers run before static members are used, so Get_GDAL_Data_Path
        /// can read this though it is declared below.
        /// </summary>
        private static readonly string GDAL_PROJ_DATA_SUBPATH = Path.DirectorySeparatorChar + BasePath + Path.DirectorySeparatorChar + GDAL_PROJ_DATA_DIR;

        /// <summary>
        /// Created by the verification progress callback in Main and closed before the confirmation
        /// dialog.
        /// </summary>
        private static PRIDAVOProgressBar standardProgressBar = null;

        // used for assembly resolver
        private static string thisPath = "";
        /// <summary>
        /// Empty means the registry has not been read yet or gave no path.
        /// </summary>
        private static string theTerraExplorerPath = "";
        private static string pridavoCreatorAssemblyPath = "";
    }                                              
}
