/*
 * Tests PRIDAVOInstaller mostly by starting its executable, or the passthrough executable, as a
 * separate process with HOME set to a fresh folder. The tests then check exit codes and the files
 * that appear. Program.Main and Get_GDAL_Data_Path are reached by reflection and run inside the
 * test process. The tests assert the exit codes 0, 1, 2, 3, 4 and -1 for the cases below. One
 * TestCerts instance signs most packages, and it counts as trusted only where a test calls Trust
 * for the folder in use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class InstallerTests
{
    /// <summary>
    /// The test output folder. The tests copy every file in it, so it holds the installer, its
    /// libraries and the passthrough program.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly TestCerts Certs = new TestCerts();
    /// <summary>
    /// Main is private, so it is found through reflection and runs inside the test process, not as
    /// a child process.
    /// </summary>
    static readonly MethodInfo Main = typeof(PRIDAVOInstaller.PRIDAVO).Assembly.GetType("PRIDAVOInstaller.Program")
        .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

    // Starts a program as a user would, with HOME at the given folder.
    internal static int Run(string exe, string args, string home)
    {
        var info = new ProcessStartInfo(exe, args) { UseShellExecute = false };
        info.EnvironmentVariables["HOME"] = home;
        // MONO_IOMAP=all makes Mono map path case and backslashes, so paths the installer builds
        // in Windows form still resolve.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var process = Process.Start(info))
        {
            // Waits with no time limit; a run that hangs also hangs the test.
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    static int Install(string args, string home)
    {
        return Run(Path.Combine(Bin, "PRIDAVOInstaller.exe"), args, home);
    }

    static string[] Find(string folder, string name)
    {
        // Searches recursively and returns an empty array for a folder that does not exist, so the
        // Empty and Single checks work either way.
        return Directory.Exists(folder) ? Directory.GetFiles(folder, name, SearchOption.AllDirectories) : new string[0];
    }

    // The folder the installer extracts gdal_proj_data entries under (the common one when it is writable).
    static string GdalFolder(bool common)
    {
        var program = typeof(PRIDAVOInstaller.PRIDAVO).Assembly.GetType("PRIDAVOInstaller.Program");
        // Calls the installer's public static Get_GDAL_Data_Path, passing the flag that chooses
        // the common folder.
        return (string)program.GetMethod("Get_GDAL_Data_Path").Invoke(null, new object[] { common });
    }

    [Fact]
    public void SilentInstallLaysOutPluginAndGdalFilesWithoutMetaInf()
    {
        // A fresh name keeps files left behind by earlier runs from matching the Single check
        // below.
        var gdalName = Guid.NewGuid().ToString("N") + ".db";
        var home = TestCerts.NewFolder();
        var package = TestCerts.Package(Certs, null, "plugin.txt", "plug-in", "gdal_proj_data/" + gdalName, "proj");

        Assert.Equal(0, Install(package + " /s", home));

        var plugin = Assert.Single(Find(home, "plugin.txt"));
        Assert.Equal("Add-ons", Path.GetFileName(Path.GetDirectoryName(plugin)));
        // Nothing from META-INF, and no properties.xml, may be extracted among the installed
        // files.
        Assert.Empty(Find(home, "*.SF").Concat(Find(home, "properties.xml")));
        Assert.Equal("proj", File.ReadAllText(Assert.Single(Find(Path.Combine(GdalFolder(false), "gdal_proj_data"), gdalName))));

        // An extraction that fails is no success.
        File.Delete(plugin);
        // A folder now sits where plugin.txt has to be written, so extracting that entry fails and
        // the exit code is 2, not 0.
        Directory.CreateDirectory(plugin);
        Assert.Equal(2, Install(package + " /s", home));
    }

    [Fact]
    public void LibraryMissingBesideTheInstallerIsLoadedFromTheHostsPluginFolder()
    {
        var root = TestCerts.NewFolder();
        var installer = Directory.CreateDirectory(Path.Combine(root, "installer")).FullName;
        var plugin = Directory.CreateDirectory(Path.Combine(root, "host", "Tools", "PRIDAVOCreator", "DotNetPlugin")).FullName;
        foreach (var file in Directory.GetFiles(Bin))
            File.Copy(file, Path.Combine(installer, Path.GetFileName(file)));
        // DotNetZip.dll is no longer beside the installer. It now lies, renamed to .exe, in the
        // host's Tools/PRIDAVOCreator/DotNetPlugin folder, so the installer must find it through
        // the ProDir value.
        File.Move(Path.Combine(installer, "DotNetZip.dll"), Path.Combine(plugin, "DotNetZip.exe"));
        // Mono's registry: the host folder as ProDir under the HKEY_CURRENT_USER key that the installer reads.
        var home = TestCerts.NewFolder();
        // Program.cs holds the key in an ordinary C# string with escaped backslashes. The pattern
        // \\\\ therefore matches two backslash characters in the source, and the Replace call
        // turns each such pair into one slash.
        var subKey = Regex.Match(File.ReadAllText(Path.Combine(Bin, "../../../../../003_PRIDAVOInstaller/src/PRIDAVOInstaller/Program.cs")), @"HKEY_CURRENT_USER\\\\([^""]*)").Groups[1].Value;
        var key = Directory.CreateDirectory(Path.Combine(home, ".mono/registry/CurrentUser", subKey.ToLowerInvariant().Replace(@"\\", "/")));
        File.WriteAllText(Path.Combine(key.FullName, "values.xml"),
            "<values>\n<value name=\"ProDir\"\ntype=\"string\">" + Path.Combine(root, "host") + "/</value>\n</values>\n");

        Assert.Equal(0, Run(Path.Combine(installer, "PRIDAVOInstaller.exe"), TestCerts.Package(Certs, null, "plugin.txt", "x") + " /s", home));
        Assert.Single(Find(home, "plugin.txt"));
    }

    [Fact]
    public void EntryEscapingTheFolderIsRefusedAndExtractedFilesAreRemoved()
    {
        var home = TestCerts.NewFolder();
        var escapeName = Guid.NewGuid().ToString("N") + ".txt";
        // The unsigned package holds plugin.txt and an entry whose name climbs two folders up. The
        // exit code is not checked here. Only the results count: nothing may land outside, and the
        // plugin.txt written before the refusal must be gone again.
        var package = TestCerts.Package(null, null, "plugin.txt", "plug-in", "../../" + escapeName, "out");

        Install(package + " /s", home);

        Assert.Empty(Find(home, "plugin.txt"));
        Assert.Empty(Find(home, escapeName));
    }

    [Fact]
    public void SignatureSwitchesRefuseWhatDoesNotHold()
    {
        var home = TestCerts.NewFolder();
        // /r refuses an unsigned package, and /v refuses a signature from an untrusted root. Both
        // give 3 and extract nothing.
        Assert.Equal(3, Install(TestCerts.Package(null, null, "plugin.txt", "x") + " /s /r", home));
        Assert.Equal(3, Install(TestCerts.Package(new TestCerts("Untrusted Root"), null, "plugin.txt", "x") + " /s /v", home));
        Assert.Empty(Find(home, "plugin.txt"));

        // The child's HOME is home, so its configuration folder is home/.config. Trusting the root
        // there lets the /v install that follows succeed.
        Certs.Trust(Path.Combine(home, ".config"));
        Assert.Equal(0, Install(TestCerts.Package(Certs, null, "plugin.txt", "x") + " /s /v", home));
        Assert.Single(Find(home, "plugin.txt"));
    }

    [Fact]
    public void CheckMissingPackageAndUninstall()
    {
        var home = TestCerts.NewFolder();
        // /check succeeds even with no package.
        Assert.Equal(0, Install("/check", home));
        // "/?" makes Main answer -1.
        Assert.Equal(-1, (int)Main.Invoke(null, new object[] { new[] { "/?", "/s" } }));
        // A package that does not exist gives 4.
        Assert.Equal(4, Install(Path.Combine(home, "missing.zip") + " /s", home));

        var pluginName = Guid.NewGuid().ToString("N") + ".txt";
        // With /c, the files go under the common data folder that GdalFolder(true) names, not
        // under HOME.
        Assert.Equal(0, Install(TestCerts.Package(Certs, null, pluginName, "x") + " /s /c", home));
        var installed = Assert.Single(Find(GdalFolder(true), pluginName));

        Assert.Equal(0, Install("/u", home));
        // /u removes the whole folder that held the installed file.
        Assert.False(Directory.Exists(Path.GetDirectoryName(installed)));
    }

    [Fact]
    public void PassthroughForwardsArgumentsAndExitCode()
    {
        // The space in "host dir", and the quoted package path below, check that the passthrough
        // forwards paths containing spaces intact.
        var root = Path.Combine(TestCerts.NewFolder(), "host dir");
        var plugin = Directory.CreateDirectory(Path.Combine(root, "Tools", "PRIDAVOCreator", "DotNetPlugin")).FullName;
        foreach (var file in Directory.GetFiles(Bin))
            File.Copy(file, Path.Combine(file.EndsWith("Passthrough.exe") ? root : plugin, Path.GetFileName(file)));
        var passthrough = Path.Combine(root, "PRIDAVOInstallerPassthrough.exe");
        var home = TestCerts.NewFolder();
        var package = Path.Combine(root, "my package.zip");
        File.Copy(TestCerts.Package(Certs, null, "plugin.txt", "x"), package);

        // While the host program the passthrough looks for is missing, the call gives 1.
        Assert.Equal(1, Run(passthrough, "\"" + package + "\" /s", home));
        // The name of that host program is read from the _EXE constant in the passthrough's
        // source, and an empty file with that name is enough for the calls that follow.
        var hostExe = Regex.Match(File.ReadAllText(Path.Combine(Bin, "../../../../../003_PRIDAVOInstaller/src/PRIDAVOInstallerPassthrough/Program.cs")), @"_EXE = ""(.*)""").Groups[1].Value;
        File.WriteAllText(Path.Combine(root, hostExe), "");
        // From here on, the installer's own exit codes reach the caller: 4 for a missing package
        // and 0 for a successful install.
        Assert.Equal(4, Run(passthrough, "missing.zip /s", home));
        Assert.Equal(0, Run(passthrough, "\"" + package + "\" /s", home));
        Assert.Single(Find(home, "plugin.txt"));

        // Without the installer, the one in PRIDAVOInstallerCompat gets the call; without both, 1.
        var compat = Directory.CreateDirectory(Path.Combine(plugin, "PRIDAVOInstallerCompat")).FullName;
        foreach (var file in Directory.GetFiles(plugin))
            File.Move(file, Path.Combine(compat, Path.GetFileName(file)));
        // Once every file has moved into PRIDAVOInstallerCompat, the calls are still answered by
        // the installer found there.
        Assert.Equal(4, Run(passthrough, "missing.zip /s", home));
        Assert.Equal(0, Run(passthrough, "/check", home));
        File.Delete(Path.Combine(compat, "PRIDAVOInstaller.exe"));
        Assert.Equal(1, Run(passthrough, "/check", home));
    }

    [Fact]
    public void InteractiveInstallShowsThePackageAndExtractsOnYes()
    {
        // Mono takes the user's application data folder and certificate stores from XDG_CONFIG_HOME.
        var config = TestCerts.NewFolder();
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            Certs.Trust(config);
            var package = TestCerts.Package(Certs, null, "plugin.txt", "plug-in");
            var shown = new List<string>();

            // Pressing No makes Main return -1 and extract nothing.
            Assert.Equal(-1, Interactive(package, "buttonNo", shown));
            Assert.Empty(Find(config, "plugin.txt"));

            Assert.Equal(0, Interactive(package, "buttonYes", shown));
            // Both runs showed the same popup text, so the distinct texts reduce to one.
            var popup = Assert.Single(shown.Distinct());
            Assert.Contains("Test package", popup);
            Assert.Contains("Signature status: Verified", popup);
            Assert.Equal("Add-ons", Path.GetFileName(Path.GetDirectoryName(Assert.Single(Find(config, "plugin.txt")))));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        }
    }

    // Runs the installer's Main on an STA thread, presses the button of the confirmation popup
    // (adding its texts to shown) and closes the message box that follows; returns Main's answer.
    static int Interactive(string package, string button, List<string> shown)
    {
        // Main keeps its progress bar in a static field, as it runs once in a process.
        Main.DeclaringType.GetField("standardProgressBar", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        // Holds either Main's return value or the exception it threw, so that the test thread can
        // return the value or throw the exception again.
        object result = null;
        var thread = new Thread(() =>
        {
            // A Windows Forms timer fires on this thread's message loop, which keeps running while
            // Main shows its popups modally. Every 100 ms it looks over all visible forms.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                    {
                        if (form is PRIDAVOInstaller.UACPopup)
                        {
                            // The text of every top-level control on the popup is recorded before
                            // the named button is pressed.
                            shown.Add(string.Join("\n", form.Controls.Cast<Control>().Select(c => c.Text)));
                            ((Button)form.Controls[button]).PerformClick();
                        }
                        else if (form.GetType().Name == "MessageBoxForm")
                            form.Close();
                    }
                };
                timer.Start();
                try
                {
                    // With only the package path and no /s, Main runs interactively and shows its
                    // confirmation popup.
                    result = Main.Invoke(null, new object[] { new[] { package } });
                }
                catch (Exception e)
                {
                    // An exception is caught here so that the test thread can throw it again after
                    // Join; otherwise it would surface on this thread instead of failing the test.
                    result = e;
                }
            }
        });
        // Windows Forms needs a single-threaded apartment for its forms and message loop.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (result is Exception failure)
            throw failure;
        return (int)result;
    }
}
