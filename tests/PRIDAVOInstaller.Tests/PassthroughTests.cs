using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class PassthroughTests
{
    internal static int Run(string exe, string args)
    {
        using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    static string CopyPassthrough(string dir)
    {
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "PRIDAVOInstallerPassthrough.exe");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PRIDAVOInstallerPassthrough.exe"), exe);
        return exe;
    }

    [Fact]
    public void ExitsOneWithoutTheHostExecutable()
    {
        var exe = CopyPassthrough(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        Assert.Equal(1, Run(exe, "/check"));
    }
}
