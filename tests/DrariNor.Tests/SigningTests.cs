/*
 * Tests package signing and verification from end to end. Each test builds a small signed zip with
 * TestCerts.Package and checks what DrariNorInfo and ZipSigning report for it: a verified
 * signature, a cached second answer, a time stamp, and the messages for a missing certificate, an
 * untrusted root, changed bytes and changed entries. The static constructor points XDG_CONFIG_HOME
 * at a fresh folder and trusts the Trusted root there before any test runs. All tests therefore
 * share that one trust store, while packages signed by other roots stay untrusted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using DrariNor;
using Ionic.Zip;
using Org.BouncyCastle.Cms;
using Xunit;

public class SigningTests
{
    /// <summary>
    /// The static constructor trusts this root, so packages it signs should verify; packages signed
    /// by a TestCerts("Untrusted Root") stay unvalidated.
    /// </summary>
    static readonly TestCerts Trusted = new TestCerts();

    static SigningTests()
    {
        // Mono reads its certificate stores under the user's configuration folder.
        var home = TestCerts.NewFolder();
        // This is set for the whole test process before Trust writes into the folder, so every
        // DrariNorInfo and ZipSigning call in these tests reads the same store.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Trusted.Trust(home);
    }

    static string Package(TestCerts certs, string timeStampURL = null)
    {
        // Every package holds the same two entries, plugin.txt and data/values.txt. A null
        // timeStampURL gives a signature with no time stamp, which is why the first test expects
        // HasTimeStamp to be false.
        return TestCerts.Package(certs, timeStampURL, "plugin.txt", "plug-in", "data/values.txt", "1 2 3");
    }

    [Fact]
    public void SignedPackageVerifiesAndASecondCallAnswersFromTheCache()
    {
        var progress = new List<int>();
        // Only percentages reported for the "Verify Entire File" stage are kept, so other stages
        // do not disturb the count checked later.
        var info = new DrariNorInfo(Package(Trusted), (stage, percent) => { if (stage == "Verify Entire File") progress.Add(percent); });

        Assert.True(info.VerifyEntireFile());
        Assert.Equal("Verified", info.PackageStatus);
        Assert.Equal("CN=Test Publisher", info.SignatureProperties["Subject"]);
        Assert.Equal("CN=Test Root", info.SignatureProperties["Issuer"]);
        Assert.Equal("True", info.SignatureProperties["Verify Status"]);
        Assert.False(info.HasTimeStamp);
        // A full verification reports four steps, 0, 33, 66 and 100, so the list holds four
        // entries after the first call.
        Assert.Equal(new[] { 0, 33, 66, 100 }, progress);

        Assert.True(info.VerifyEntireFile());
        // The count is still 4 after the second call, which shows that it reported no progress and
        // gave its answer from the cached result.
        Assert.Equal(4, progress.Count);

        // Signing again over a larger output left from an earlier signing gives a package that verifies.
        var package = Package(Trusted);
        // 1 << 20 is 1,048,576 zero bytes, far more than the two-entry package. The result can
        // only verify if the new signing replaces this file completely, rather than writing over
        // its start and leaving the old tail behind.
        File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(package), "package_signed.zip"), new byte[1 << 20]);
        // The signing key is read from signer.pfx in the package's folder, protected by
        // TestCerts.Password.
        Assert.True(ZipSigning.SignPRIDAVO(package, Path.Combine(Path.GetDirectoryName(package), "signer.pfx"), TestCerts.Password));
        Assert.True(new DrariNorInfo(package).VerifyEntireFile());
    }

    [Fact]
    public void PropertiesAndSignaturePropertiesAreReadBack()
    {
        var package = Package(Trusted);
        Assert.Equal("Test package", ZipSigning.ReadPropertiesFromZip(package)["Title"]);
        var signature = ZipSigning.ReadSignaturePropertiesFromZip(package);
        Assert.Equal("CN=Test Publisher", signature["Subject"]);
        Assert.Equal("True", signature["Verify Status"]);
        // VerifyArchiveCert gives its status as text and hands back the signer certificate through
        // the out parameter.
        Assert.Equal("Verified", ZipSigning.VerifyArchiveCert(package, out var cert));
        Assert.Equal("CN=Test Publisher", cert.Subject);
    }

    [Fact]
    public void TimeStampIsReadBackFromTheSignature()
    {
        // Binding port 0 lets the system choose a free loopback port. The probe is stopped
        // straight away so that the time-stamp server can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        var server = TimeStampServer.Start(url);
        try
        {
            // With a URL, the package's signature asks the local server for a time-stamp token.
            var info = new DrariNorInfo(Package(Trusted, url));
            Assert.True(info.VerifyEntireFile());
            Assert.True(info.HasTimeStamp);
            // The property holds only the short date of the time stamp, so the comparison is made
            // against today's UTC date.
            Assert.Equal(DateTime.UtcNow.ToShortDateString(), info.SignatureProperties["Timestamped"]);
            Assert.True(Math.Abs((DateTime.UtcNow - info.TimeStampDate.Value).TotalMinutes) < 5);
        }
        finally
        {
            // Closing the listener frees the port again, even if an assertion above fails.
            server.Close();
        }
    }

    [Fact]
    public void FailuresAreReported()
    {
        // Package(null) gives a package with no certificate, so there is no signature to verify at
        // all.
        var info = new DrariNorInfo(Package(null));
        Assert.False(info.VerifyEntireFile());
        Assert.False(info.HasSignature);
        Assert.Equal("Certificate not found in PRIDAVO", info.EntireFileStatus);

        var changed = Package(Trusted);
        var bytes = File.ReadAllBytes(changed);
        // Flipping every bit of one byte near the start of the file changes the file's hash. The
        // stored signature then no longer matches it.
        bytes[40] ^= 0xFF;
        File.WriteAllBytes(changed, bytes);
        Assert.Equal("File hash check doesn't match", ZipSigning.VerifyArchiveSignature(changed, out var sigBytes));
        // When the hash check fails, no signature bytes are handed back.
        Assert.Null(sigBytes);

        // This signature is valid for the data, but its root is not in the trusted store. The data
        // check therefore passes while the certificate check fails.
        info = new DrariNorInfo(Package(new TestCerts("Untrusted Root")));
        Assert.False(info.VerifyEntireFile());
        Assert.True(info.SignatureMatchesData);
        Assert.False(info.IsCertificateTrusted);
        Assert.Equal("Certificate can not be validated", info.EntireFileStatus);
        Assert.Equal("False", info.SignatureProperties["Verify Status"]);
    }

    [Fact]
    public void SignatureFileIsSignedAndChangedEntriesAreFound()
    {
        var package = Package(Trusted);
        using (var zip = ZipFile.Read(package))
        {
            // CERT.RSA is read as a detached CMS signature over the bytes of CERT.SF. It must have
            // exactly one signer, and that signer's certificate must be in the block and must
            // verify it.
            var sf = Extract(zip, "META-INF/CERT.SF");
            var signed = new CmsSignedData(new CmsProcessableByteArray(sf), Extract(zip, "META-INF/CERT.RSA"));
            var signer = signed.GetSignerInfos().GetSigners().Single();
            Assert.True(signer.Verify(signed.GetCertificates().EnumerateMatches(signer.SignerID).Single()));
        }

        // Each change is made on a copy that is then signed again as a whole file. Only the
        // entry-level checks can then fail, and each kind of change gives its own message.
        Assert.Equal("Manifest item plugin.txt failed hash check", VerifyChanged(package, zip => zip.UpdateEntry("plugin.txt", "changed")));
        Assert.Equal("Extra file found: extra.txt", VerifyChanged(package, zip => zip.AddEntry("extra.txt", "extra")));
        // Adding a CRLF to the manifest changes its hash while every listed entry stays the same.
        // Only the manifest's own hash check fails.
        Assert.Equal("Manifest failed hash check", VerifyChanged(package,
            zip => zip.UpdateEntry("META-INF/MANIFEST.MF", Extract(zip, "META-INF/MANIFEST.MF").Concat(new byte[] { 13, 10 }).ToArray())));
    }

    /// <summary>
    /// Copies the whole named entry into memory and returns its bytes.
    /// </summary>
    static byte[] Extract(ZipFile zip, string name)
    {
        var data = new MemoryStream();
        zip[name].Extract(data);
        return data.ToArray();
    }

    // Changes a copy of a signed package, signs the whole copy again and verifies its entries.
    static string VerifyChanged(string package, Action<ZipFile> change)
    {
        var copy = Path.Combine(TestCerts.NewFolder(), "changed.zip");
        using (var zip = ZipFile.Read(package))
        {
            change(zip);
            // The old package's zip comment is dropped, so the saved copy reaches SignWholeFile
            // without it.
            zip.Comment = null;
            zip.Save(copy);
        }
        // The bytes are read in full before File.Create truncates the same path, because the
        // signed output is written over the copy.
        var bytes = File.ReadAllBytes(copy);
        using (var output = File.Create(copy))
            SignApk.SignApk.SignWholeFile(bytes, new X509Certificate2(Path.Combine(Path.GetDirectoryName(package), "signer.pfx"), TestCerts.Password), output);
        return ZipSigning.VerifySignedZip(copy);
    }
}
