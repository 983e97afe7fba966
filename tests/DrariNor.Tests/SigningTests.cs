using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DrariNor;
using Xunit;

public class SigningTests
{
    static readonly TestCerts Trusted = new TestCerts();

    static SigningTests()
    {
        // Mono reads its certificate stores under the user's configuration folder.
        var home = TestCerts.NewFolder();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Trusted.Trust(home);
    }

    static string Package(TestCerts certs, string timeStampURL = null)
    {
        return TestCerts.Package(certs, timeStampURL, "plugin.txt", "plug-in", "data/values.txt", "1 2 3");
    }

    [Fact]
    public void SignedPackageVerifiesAndASecondCallAnswersFromTheCache()
    {
        var progress = new List<int>();
        var info = new DrariNorInfo(Package(Trusted), (stage, percent) => { if (stage == "Verify Entire File") progress.Add(percent); });

        Assert.True(info.VerifyEntireFile());
        Assert.Equal("Verified", info.PackageStatus);
        Assert.Equal("CN=Test Publisher", info.SignatureProperties["Subject"]);
        Assert.Equal("CN=Test Root", info.SignatureProperties["Issuer"]);
        Assert.Equal("True", info.SignatureProperties["Verify Status"]);
        Assert.False(info.HasTimeStamp);
        Assert.Equal(new[] { 0, 33, 66, 100 }, progress);

        Assert.True(info.VerifyEntireFile());
        Assert.Equal(4, progress.Count);
    }

    [Fact]
    public void PropertiesAndSignaturePropertiesAreReadBack()
    {
        var package = Package(Trusted);
        Assert.Equal("Test package", ZipSigning.ReadPropertiesFromZip(package)["Title"]);
        var signature = ZipSigning.ReadSignaturePropertiesFromZip(package);
        Assert.Equal("CN=Test Publisher", signature["Subject"]);
        Assert.Equal("True", signature["Verify Status"]);
        Assert.Equal("Verified", ZipSigning.VerifyArchiveCert(package, out var cert));
        Assert.Equal("CN=Test Publisher", cert.Subject);
    }

    [Fact]
    public void TimeStampIsReadBackFromTheSignature()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        var server = TimeStampServer.Start(url);
        try
        {
            var info = new DrariNorInfo(Package(Trusted, url));
            Assert.True(info.VerifyEntireFile());
            Assert.True(info.HasTimeStamp);
            Assert.Equal(DateTime.Now.ToShortDateString(), info.SignatureProperties["Timestamped"]);
            Assert.True(Math.Abs((DateTime.UtcNow - info.TimeStampDate.Value).TotalMinutes) < 5);
        }
        finally
        {
            server.Close();
        }
    }

    [Fact]
    public void FailuresAreReported()
    {
        var info = new DrariNorInfo(Package(null));
        Assert.False(info.VerifyEntireFile());
        Assert.False(info.HasSignature);
        Assert.Equal("Certificate not found in PRIDAVO", info.EntireFileStatus);

        var changed = Package(Trusted);
        var bytes = File.ReadAllBytes(changed);
        bytes[40] ^= 0xFF;
        File.WriteAllBytes(changed, bytes);
        Assert.Equal("File hash check doesn't match", ZipSigning.VerifyArchiveSignature(changed, out var sigBytes));
        Assert.Null(sigBytes);

        info = new DrariNorInfo(Package(new TestCerts("Untrusted Root")));
        Assert.False(info.VerifyEntireFile());
        Assert.True(info.SignatureMatchesData);
        Assert.False(info.IsCertificateTrusted);
        Assert.Equal("Certificate can not be validated", info.EntireFileStatus);
        Assert.Equal("False", info.SignatureProperties["Verify Status"]);
    }
}
