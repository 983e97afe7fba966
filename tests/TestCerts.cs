// Test certificates made in code: a root (with its CRL, so that Mono's online revocation check
// passes) and a signing certificate under it, saved as a legacy-encrypted PFX that Mono reads.
using System;
using System.Collections.Generic;
using System.IO;
using DrariNor;
using Ionic.Zip;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

/// <summary>
/// Acts as a small certificate authority for tests: the root key pair, the self-signed root and its
/// revocation list are made once per instance, and every signing certificate, PFX and trust file
/// comes from them.
/// </summary>
public class TestCerts
{
    /// <summary>
    /// The same password both protects the PFX and is given to the signing call in Package.
    /// </summary>
    public const string Password = "test";
    static readonly SecureRandom Random = new SecureRandom();
    /// <summary>
    /// Field initializers run before the constructor, so the root key already exists when the
    /// constructor signs with it.
    /// </summary>
    readonly AsymmetricCipherKeyPair rootKey = NewKey();
    readonly X509Certificate root;
    readonly X509Crl crl;

    public TestCerts(string name = "Test Root")
    {
        // Issuer and subject are the same name, which makes the root self-signed.
        var g = Generator(name, name, rootKey.Public);
        g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
        g.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
        // The subject key identifier lets the authority key identifiers in the CRL and in signing
        // certificates point back at this root.
        g.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(rootKey.Public));
        root = g.Generate(Signer());
        var crlGenerator = new X509V2CrlGenerator();
        crlGenerator.SetIssuerDN(root.SubjectDN);
        // The CRL is valid from a day ago to a year ahead and lists no revoked certificate.
        crlGenerator.SetThisUpdate(DateTime.UtcNow.AddDays(-1));
        crlGenerator.SetNextUpdate(DateTime.UtcNow.AddYears(1));
        crlGenerator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(root));
        crl = crlGenerator.Generate(Signer());
    }

    // Writes a PFX of a new signing certificate under this root and returns its path.
    public string SigningPfx(string folder)
    {
        var key = NewKey();
        // The root's subject name already starts with "CN=", so Generator uses it unchanged and
        // the issuer matches the root exactly.
        var g = Generator(root.SubjectDN.ToString(), "Test Publisher", key.Public);
        g.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(root));
        var cert = g.Generate(Signer());
        var store = new Pkcs12StoreBuilder().Build();
        // The store holds the private key with the signing certificate only, not the root.
        store.SetKeyEntry("signer", new AsymmetricKeyEntry(key.Private), new[] { new X509CertificateEntry(cert) });
        // The file name is fixed, so a second call on the same folder overwrites the earlier PFX.
        var path = Path.Combine(folder, "signer.pfx");
        using (var file = File.Create(path))
            store.Save(file, Password.ToCharArray(), Random);
        return path;
    }

    // Makes Mono trust the root for a user whose configuration folder is configHome.
    public void Trust(string configHome)
    {
        var trust = Directory.CreateDirectory(Path.Combine(configHome, ".mono", "certs", "Trust")).FullName;
        // Both files are written DER-encoded.
        File.WriteAllBytes(Path.Combine(trust, "testroot.cer"), root.GetEncoded());
        File.WriteAllBytes(Path.Combine(trust, "testroot.crl"), crl.GetEncoded());
    }

    // A package in a new folder holding the given entries (name, then text), signed by this
    // root's signing certificate unless certs is null.
    public static string Package(TestCerts certs, string timeStampURL, params string[] entries)
    {
        var folder = NewFolder();
        var package = Path.Combine(folder, "package.zip");
        using (var zip = new ZipFile())
        {
            // Entries alternate name and text; an odd count leaves the last name without text and
            // throws.
            for (int i = 0; i < entries.Length; i += 2)
                zip.AddEntry(entries[i], entries[i + 1]);
            // The archive is saved and closed before the properties file is added and the package
            // is signed, since both steps work on the file at its path.
            zip.Save(package);
        }
        ZipSigning.AddPropertiesFileToZip(package, new Dictionary<string, string> { { "Title", "Test package" } });
        // With no certs the package stays unsigned; a failed signing throws instead of returning a
        // path.
        if (certs != null && !ZipSigning.SignPRIDAVO(package, certs.SigningPfx(folder), Password, timeStampURL: timeStampURL))
            throw new InvalidOperationException("Signing failed");
        return package;
    }

    public static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }

    static AsymmetricCipherKeyPair NewKey()
    {
        var keys = new RsaKeyPairGenerator();
        // 2048-bit RSA; a new pair is made for every instance and for every PFX.
        keys.Init(new KeyGenerationParameters(Random, 2048));
        return keys.GenerateKeyPair();
    }

    static X509V3CertificateGenerator Generator(string issuer, string subject, AsymmetricKeyParameter publicKey)
    {
        var g = new X509V3CertificateGenerator();
        // The serial comes from the current tick count, so certificates made at different moments
        // get different serials.
        g.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
        // A bare name gets "CN=" in front; a name already in that form is kept as it is.
        g.SetIssuerDN(new X509Name(issuer.StartsWith("CN=") ? issuer : "CN=" + issuer));
        g.SetSubjectDN(new X509Name("CN=" + subject));
        g.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        g.SetNotAfter(DateTime.UtcNow.AddYears(1));
        g.SetPublicKey(publicKey);
        return g;
    }

    Asn1SignatureFactory Signer()
    {
        // Every certificate and the CRL are signed with the root's private key using SHA-256 with
        // RSA.
        return new Asn1SignatureFactory("SHA256WithRSA", rootKey.Private);
    }
}
