using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class InstallerTests
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly TestCerts Certs = new TestCerts();

    // Starts a program as a user would, with HOME at the given folder.
    internal static int Run(string exe, string args, string home)
    {
        var info = new ProcessStartInfo(exe, args) { UseShellExecute = false };
        info.EnvironmentVariables["HOME"] = home;
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var process = Process.Start(info))
        {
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
        return Directory.Exists(folder) ? Directory.GetFiles(folder, name, SearchOption.AllDirectories) : new string[0];
    }

    // The folder the installer extracts gdal_proj_data entries under (the common one when it is writable).
    static string GdalFolder(bool common)
    {
        var program = typeof(PRIDAVOInstaller.PRIDAVO).Assembly.GetType("PRIDAVOInstaller.Program");
        return (string)program.GetMethod("Get_GDAL_Data_Path").Invoke(null, new object[] { common });
    }

    [Fact]
    public void SilentInstallLaysOutPluginAndGdalFilesWithoutMetaInf()
    {
        var gdalName = Guid.NewGuid().ToString("N") + ".db";
        var home = TestCerts.NewFolder();
        var package = TestCerts.Package(Certs, null, "plugin.txt", "plug-in", "gdal_proj_data/" + gdalName, "proj");

        Assert.Equal(0, Install(package + " /s", home));

        var plugin = Assert.Single(Find(home, "plugin.txt"));
        Assert.Equal("Add-ons", Path.GetFileName(Path.GetDirectoryName(plugin)));
        Assert.Empty(Find(home, "*.SF").Concat(Find(home, "properties.xml")));
        Assert.Equal("proj", File.ReadAllText(Assert.Single(Find(Path.Combine(GdalFolder(false), "gdal_proj_data"), gdalName))));
    }

    [Fact]
    public void EntryEscapingTheFolderIsRefusedAndExtractedFilesAreRemoved()
    {
        var home = TestCerts.NewFolder();
        var escapeName = Guid.NewGuid().ToString("N") + ".txt";
        var package = TestCerts.Package(null, null, "plugin.txt", "plug-in", "../../" + escapeName, "out");

        Install(package + " /s", home);

        Assert.Empty(Find(home, "plugin.txt"));
        Assert.Empty(Find(home, escapeName));
    }

    [Fact]
    public void SignatureSwitchesRefuseWhatDoesNotHold()
    {
        var home = TestCerts.NewFolder();
        Assert.Equal(3, Install(TestCerts.Package(null, null, "plugin.txt", "x") + " /s /r", home));
        Assert.Equal(3, Install(TestCerts.Package(new TestCerts("Untrusted Root"), null, "plugin.txt", "x") + " /s /v", home));
        Assert.Empty(Find(home, "plugin.txt"));

        Certs.Trust(Path.Combine(home, ".config"));
        Assert.Equal(0, Install(TestCerts.Package(Certs, null, "plugin.txt", "x") + " /s /v", home));
        Assert.Single(Find(home, "plugin.txt"));
    }

    [Fact]
    public void CheckMissingPackageAndUninstall()
    {
        var home = TestCerts.NewFolder();
        Assert.Equal(0, Install("/check", home));
        Assert.Equal(4, Install(Path.Combine(home, "missing.zip") + " /s", home));

        var pluginName = Guid.NewGuid().ToString("N") + ".txt";
        Assert.Equal(0, Install(TestCerts.Package(Certs, null, pluginName, "x") + " /s /c", home));
        var installed = Assert.Single(Find(GdalFolder(true), pluginName));

        Assert.Equal(0, Install("/u", home));
        Assert.False(Directory.Exists(Path.GetDirectoryName(installed)));
    }

    [Fact]
    public void PassthroughForwardsArgumentsAndExitCode()
    {
        var root = Path.Combine(TestCerts.NewFolder(), "host dir");
        var plugin = Directory.CreateDirectory(Path.Combine(root, "Tools", "PRIDAVOCreator", "DotNetPlugin")).FullName;
        foreach (var file in Directory.GetFiles(Bin))
            File.Copy(file, Path.Combine(file.EndsWith("Passthrough.exe") ? root : plugin, Path.GetFileName(file)));
        var passthrough = Path.Combine(root, "PRIDAVOInstallerPassthrough.exe");
        var home = TestCerts.NewFolder();
        var package = Path.Combine(root, "my package.zip");
        File.Copy(TestCerts.Package(Certs, null, "plugin.txt", "x"), package);

        Assert.Equal(1, Run(passthrough, "\"" + package + "\" /s", home));
        File.WriteAllText(Path.Combine(root, "TerraExplorer.exe"), "");
        Assert.Equal(4, Run(passthrough, "missing.zip /s", home));
        Assert.Equal(0, Run(passthrough, "\"" + package + "\" /s", home));
        Assert.Single(Find(home, "plugin.txt"));
    }

    [Fact]
    public void PopupButtonsGiveTheResultsMainChecks()
    {
        foreach (var button in new[] { "buttonYes", "buttonNo" })
        {
            using (var popup = new PRIDAVOInstaller.UACPopup("Title", "package.zip", "Title: x\n", null, false))
            {
                popup.Shown += (s, e) => ((Button)popup.Controls[button]).PerformClick();
                Assert.Equal(button == "buttonYes" ? DialogResult.Yes : DialogResult.No, popup.ShowDialog());
            }
        }
    }
}
