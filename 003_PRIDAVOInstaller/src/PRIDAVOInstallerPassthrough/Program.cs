using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace PRIDAVOInstallerPassthrough
{
    class Program
    {
        static void Main(string[] args)
        {
            const string TERRAEXPLORER_EXE = "TerraExplorer.exe";
            const string PRIDAVOINSTALLER_PATH = @"Tools\PRIDAVOCreator\DotNetPlugin\PRIDAVOInstaller.exe";
            const string PRIDAVOINSTALLERCOMPAT_PATH = @"Tools\PRIDAVOCreator\DotNetPlugin\PRIDAVOInstallerCompat\PRIDAVOInstaller.exe";

            // directory of this executable, used as the base for launching
            var TerraExplorerDir = Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location);

            // ensure TerraExplorer.exe exists in target, or fail to launch
            if (!File.Exists(Path.Combine(TerraExplorerDir, TERRAEXPLORER_EXE)))
            {
                Environment.Exit(1);
            }

            // build full path to target executables
            string PRIDAVOInstallerPath = Path.Combine(TerraExplorerDir, PRIDAVOINSTALLER_PATH);
            string PRIDAVOInstallerCompatPath = Path.Combine(TerraExplorerDir, PRIDAVOINSTALLERCOMPAT_PATH);


            bool useNew = false;
            // if new installer exists, run its check to decide whether to use it
            if (File.Exists(PRIDAVOInstallerPath))
            {
                string[] checkArgs = { "/check" };
                if (CallExeWithArgs(PRIDAVOInstallerPath, checkArgs) == 0)
                {
                    useNew = true;
                }
            }

            if (useNew)
                Environment.ExitCode = CallExeWithArgs(PRIDAVOInstallerPath, args);
            else
            {
                // ensure compat exists, or fail to launch
                if (!File.Exists(PRIDAVOInstallerCompatPath))
                {
                    Environment.Exit(1);
                }
                Environment.ExitCode = CallExeWithArgs(PRIDAVOInstallerCompatPath, args);
            }
        }

        static int CallExeWithArgs(string exePath, string[] args, bool waitForExit = true, bool rethrowException = false)
        {
            string argString = string.Empty;
            for (int i = 0; i < args.Length; ++i)
            {
                // add space before arg if not at front
                if (i > 0)
                {
                    argString += " ";
                }
                if (args[i].Contains(" "))
                {
                    argString += "\"" + args[i] + "\"";
                }
                else
                {
                    argString += args[i];
                }
            }
            // Mono takes the started program's base folder from this path, where '\' is no separator
            exePath = exePath.Replace('\\', Path.DirectorySeparatorChar);
            try
            {
                var exe = Process.Start(exePath, argString);
                if (!waitForExit)
                    return 0;
                exe.WaitForExit();
                return exe.ExitCode;
            }
            catch (Exception e)
            {
                if (rethrowException)
                    throw e;
                return 1;
            }
        }
    }
}
