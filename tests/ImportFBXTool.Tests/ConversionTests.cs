/*
 * Runs the ImportFBXTool program as a separate process with /noui and checks its exit code, the
 * output paths it prints on stdout, the JSON status lines it writes to stderr, and the files it
 * writes. Each test uses a new temporary folder both for its models and as HOME. Registry values
 * and host settings therefore come only from what that test writes there. One test instead builds
 * MainForm inside the test process and presses its Convert button.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

public class ConversionTests
{
    // The program runs from its own build folder, where its converter and native stand-ins lie.
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "../../../../../001_ImportFBXTool/src/ImportFBXTool/bin/Debug/net48/ImportFBXTool.exe"));

    /// <summary>
    /// The fake model holds the bytes 0, 1, 2, and so on, wrapping after 255 because of the byte
    /// cast; the default is 1000 bytes.
    /// </summary>
    static string Model(string folder, string name, int size = 1000)
    {
        var path = Path.Combine(folder, name + ".fbx");
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
        return path;
    }

    /// <summary>
    /// Holds one finished run, with stdout and stderr split into non-empty lines.
    /// </summary>
    class Run
    {
        public int ExitCode;
        public string[] Out, Err;
    }

    /// <summary>
    /// The program always gets /noui in front of the given arguments.
    /// </summary>
    static Run NoUI(string home, string args)
    {
        var info = new ProcessStartInfo(Exe, "/noui " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        info.EnvironmentVariables["HOME"] = home;
        // With XDG_CONFIG_HOME removed, the configuration folder falls back to home/.config by the
        // XDG default, which is where RunningHostGivesUnitsAndProjection writes its settings.
        info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        using (var process = Process.Start(info))
        {
            // Stdout is read in the background while stderr is read here. Neither pipe can then
            // fill up and block the program while the test waits on the other one.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return new Run { ExitCode = process.ExitCode, Out = Lines(output.Result), Err = Lines(errors) };
        }
    }

    [Fact]
    public void NoUIConvertsEveryModelWithTheDefaultProjectionAndUnits()
    {
        var folder = TestFolder();
        // The two paths are joined by a space without quotes, which works because the temporary
        // folder names are GUIDs.
        var run = NoUI(folder, Model(folder, "one") + " " + Model(folder, "two"));

        Assert.Equal(0, run.ExitCode);
        // Each output is written beside its input with a .3dml extension, and its path is printed
        // as one line, in the order of the inputs.
        Assert.Equal(new[] { Path.Combine(folder, "one.3dml"), Path.Combine(folder, "two.3dml") }, run.Out);
        Assert.Contains("\"Context\":\"All conversions completed successfully\"", run.Err.Last());
        var header = File.ReadAllText(Path.Combine(folder, "one.3dml"));
        Assert.Contains("Altitude: 0 Meter", header);
        Assert.Contains("AUTHORITY[\"EPSG\",\"4326\"]]", header);
    }

    [Fact]
    public void NoUIReportsAnInputThatCannotBeRead()
    {
        var folder = TestFolder();
        var run = NoUI(folder, Model(folder, "one") + " " + Path.Combine(folder, "missing.fbx"));

        // If one input cannot be read, the run fails as a whole. A line with "Type":4 names the
        // missing file, and no output path is printed, not even for the model that exists.
        Assert.NotEqual(0, run.ExitCode);
        Assert.Contains(run.Err, line => line.Contains("\"Type\":4") && line.Contains("missing.fbx"));
        Assert.Empty(run.Out);
    }

    [Fact]
    public void RegistryFlagAddsTheO3dmlStep()
    {
        var folder = TestFolder();
        // Mono's registry: the binary value EnableConvertToO3dml = { 1 } under the HKEY_CURRENT_USER key that FBXModel reads.
        var subKey = Regex.Match(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Exe), "../../../FBXModel.cs")), @"HKEY_CURRENT_USER\\([^""]*)").Groups[1].Value;
        // Mono keeps a key as folders under .mono/registry/CurrentUser, with the path in lower
        // case and backslashes turned into slashes.
        var key = Directory.CreateDirectory(Path.Combine(folder, ".mono/registry/CurrentUser", subKey.ToLowerInvariant().Replace('\\', '/')));
        // AQ== is the Base64 form of the single byte 1 named above.
        File.WriteAllText(Path.Combine(key.FullName, "values.xml"),
            "<values>\n<value name=\"EnableConvertToO3dml\"\ntype=\"bytearray\">AQ==</value>\n</values>\n");

        var run = NoUI(folder, Model(folder, "one"));

        Assert.Equal(0, run.ExitCode);
        // With the flag set, only the .o3dml path is printed, and the intermediate .3dml file does
        // not remain.
        Assert.Equal(new[] { Path.Combine(folder, "one.o3dml") }, run.Out);
        Assert.False(File.Exists(Path.Combine(folder, "one.3dml")));
        Assert.Contains(run.Err, line => line.Contains("\"Progress\":90.0,\"Context\":\"Converting to o3DML\""));
        Assert.Contains(run.Err, line => line.Contains("\"Type\":3"));
        // The converter in the build folder writes text that names the .3dml file it started from.
        Assert.StartsWith("o3dml from one.3dml", File.ReadAllText(Path.Combine(folder, "one.o3dml")));
    }

    [Fact]
    public void RunningHostGivesUnitsAndProjection()
    {
        var folder = TestFolder();
        var settings = Directory.CreateDirectory(Path.Combine(folder, ".config", "SGWorld"));
        // The settings give AltitudeAndDistance=1 and a WKT of PROJCS["Host"], which the header
        // below must show in place of the defaults.
        File.WriteAllText(Path.Combine(settings.FullName, "settings.txt"), "AltitudeAndDistance=1\nWellKnownText=PROJCS[\"Host\"]\n");

        Assert.Equal(0, NoUI(folder, Model(folder, "one")).ExitCode);

        var header = File.ReadAllText(Path.Combine(folder, "one.3dml"));
        Assert.Contains("Altitude: 0 Foot", header);
        Assert.Contains("WKT: PROJCS[\"Host\"]", header);
    }

    [Fact]
    public void WindowConvertsItsModelsThroughTheProcessingForm()
    {
        var folder = TestFolder();
        // The Shown handler clicks Convert and then closes the form, so Application.Run returns.
        // The checks below expect both models to be converted by that point.
        var form = new ImportFBXTool.MainForm(null, new[] { Model(folder, "one"), Model(folder, "two") });
        form.Shown += (s, e) =>
        {
            form.btnConvert.PerformClick();
            form.Close();
        };
        Application.Run(form);

        Assert.Equal(2, form.Models.Count);
        Assert.All(form.Models, model => Assert.True(model.ConversionSucceded && File.Exists(model.OutputPath)));
    }

    static string[] Lines(string text)
    {
        // Splits only on '\n' and drops empty lines, so a trailing newline adds no empty entry.
        return text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    static string TestFolder()
    {
        // A GUID name gives each call a new, empty folder.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }
}
