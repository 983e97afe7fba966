/*
 * Stand-in for an outside RFC 3161 time-stamping server: answers time-stamp queries posted to
 * a loopback URL with tokens signed by its own key and certificate, made at start.
 * Usage: TimeStampServer.exe http://127.0.0.1:PORT/
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

public static class TimeStampServer
{
    static void Main(string[] args)
    {
        Start(args[0]);
        Console.WriteLine("Time-stamping at " + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string url)
    {
        var keys = new RsaKeyPairGenerator();
        keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        var key = keys.GenerateKeyPair();
        var name = new X509Name("CN=Test Time-Stamping Authority");
        var certGenerator = new X509V3CertificateGenerator();
        certGenerator.SetSerialNumber(BigInteger.One);
        certGenerator.SetIssuerDN(name);
        certGenerator.SetSubjectDN(name);
        certGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certGenerator.SetNotAfter(DateTime.UtcNow.AddYears(1));
        certGenerator.SetPublicKey(key.Public);
        certGenerator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
        // The certificate is self-signed and is made anew with a fresh key at each start, so
        // unlike a public time-stamping authority's it chains to no root a client already trusts,
        // and it changes with every run.
        var cert = certGenerator.Generate(new Asn1SignatureFactory("SHA256WithRSA", key.Private));

        var tokens = new TimeStampTokenGenerator(key.Private, cert, TspAlgorithms.Sha256, "1.2.3.4");
        tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { cert }));
        var responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);

        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        long serial = 0;
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var request = new TimeStampRequest(body.ToArray());
                var answer = responses.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow).GetEncoded();
                context.Response.ContentType = "application/timestamp-reply";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return listener;
    }
}
