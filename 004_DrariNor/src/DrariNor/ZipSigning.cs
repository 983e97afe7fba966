/*
 * Signs zip packages and checks their signatures. Signing runs in CreateSignedZip and
 * SignApk.SignPackage, with SignPRIDAVO swapping the signed copy in for the original. Checking
 * works in two layers. VerifyArchiveSignature checks a detached CMS signature stored in the zip
 * comment footer against the archive bytes before it. VerifySignedZip then parses
 * META-INF/MANIFEST.MF and META-INF/CERT.SF, rehashes every listed entry with SHA-1, and rejects
 * any entry the manifest does not list. Most checks return a status string, and only
 * VerifiedStatus means success. Separate helpers read and write a META-INF/properties.xml
 * key/value list and report certificate details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ionic.Zip;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Xml.Serialization;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;

namespace DrariNor
{
    public class ZipSigning
    {
        /// <summary>
        /// Write-only stream that feeds every written byte into a hash. It can be handed to a
        /// StreamWriter so text is hashed as it is encoded, without building a buffer for the whole
        /// text.
        /// </summary>
        private class DigestOutputStream : Stream
        {
            private string hashType;
            private HashAlgorithm hash;
            private byte[] hashBuffer;
            public DigestOutputStream(string hashType)
            {
                this.hashType = hashType;
                // The algorithm is chosen by name, such as "SHA1" as passed by ValidateCertSF.
                hash = HashAlgorithm.Create(hashType);
                // Used only as an empty input block for TransformFinalBlock; its contents are
                // never hashed.
                hashBuffer = new byte[512];
            }
            public override void Write(byte[] buffer, int offset, int count)
            {
                // No output buffer is passed, so the bytes only advance the hash state.
                hash.TransformBlock(buffer, offset, count, null, 0);
            }
            public override void WriteByte(byte value)
            {
                hash.TransformBlock(new byte[] { value }, 0, 1, null, 0);
            }
            /// <summary>
            /// Finalizes the hash and then replaces the algorithm with a fresh instance. Each read
            /// therefore returns the digest of only the bytes written since the previous read,
            /// which lets ValidateCertSF hash each manifest section separately.
            /// </summary>
            public byte[] Hash
            {
                get
                {
                    hash.TransformFinalBlock(hashBuffer, 0, 0);
                    var ret = hash.Hash;
                    hash.Dispose();
                    hash = HashAlgorithm.Create(hashType);
                    return ret;
                }
            }
            public override bool CanRead
            {
                get { return false; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return true; }
            }

            public override void Flush()
            {
            }

            /// <summary>
            /// Length, Position, Read, Seek and SetLength all throw, so callers may only write and
            /// flush.
            /// </summary>
            public override long Length
            {
                get { throw new NotImplementedException(); }
            }

            public override long Position
            {
                get
                {
                    throw new NotImplementedException();
                }
                set
                {
                    throw new NotImplementedException();
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotImplementedException();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotImplementedException();
            }

            public override void SetLength(long value)
            {
                throw new NotImplementedException();
            }
            /// <summary>
            /// Disposes the current hash instance, including one recreated by the last Hash read.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                hash.Dispose();
            }
        }

        /// <summary>
        /// Serialized by XmlSerializer as List&lt;Property&gt; into META-INF/properties.xml; the
        /// fields are public so the serializer writes them.
        /// </summary>
        [Serializable]
        public struct Property
        {
            public string key;
            public string value;
        }
        /// <summary>
        /// Passed to CspParameters as the provider type when the signing key comes from a named CSP
        /// key container.
        /// </summary>
        public const int CSPProviderType_RSA = 1;

        /// <summary>
        /// Native Windows message box, used only when DebugMessage is asked to show one.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        static extern int MessageBox(IntPtr h, string m, string c, int type);
        private static void DebugMessage(string msg, bool onConsole, bool onMessageBox)
        {
            if (onConsole)
            {
                Console.WriteLine(msg);
            }
            if (onMessageBox)
            {
                MessageBox(IntPtr.Zero, msg, "Info", 0);
            }
        }
        /// <summary>
        /// Public logging entry point. It writes to the console by default and shows a message box
        /// only when asked.
        /// </summary>
        public static void ZipSigningLogger(string message, bool onConsole = true, bool onMessageBox = false)
        {
            DebugMessage(message, onConsole, onMessageBox);
        }
        // Sign an existing package and replace it with the signed version.
        public static bool SignPRIDAVO(string pridavoFilePath, string certFilePath, string certPassword, string cspProviderName = null, string cspKeyContainerName = null, string signatureDigestAlgorithm = null, string timeStampURL = null, string timeStampDigestAlgorithm = null, bool isVerbose = false)
        {
            // The signed copy is written beside the input as "<name>_signed.zip" and then moved
            // over the original path.
            string inFile = pridavoFilePath;
            string baseName = Path.GetFileNameWithoutExtension(pridavoFilePath);
            string workPath = new FileInfo(inFile).Directory.FullName;
            string signedFile = Path.Combine(workPath, baseName + "_signed.zip");

            try
            {
                // Loads the certificate, and any private key it holds, from a password-protected
                // file.
                X509Certificate2 signingCert = new X509Certificate2(certFilePath, certPassword);
                RSACryptoServiceProvider cspRsaPrivKey = null;
                // A CSP key is used only when both provider and container names are given;
                // otherwise null is passed as the private key to CreateSignedZip.
                if (cspProviderName != null && cspKeyContainerName != null)
                {
                    CspParameters cspParameters = new CspParameters(CSPProviderType_RSA, cspProviderName, cspKeyContainerName);
                    // UseExistingKey makes construction fail if the container does not exist,
                    // instead of creating a new key.
                    cspParameters.Flags = CspProviderFlags.UseExistingKey;
                    cspRsaPrivKey = new RSACryptoServiceProvider(cspParameters);
                }
                CreateSignedZip(signingCert, inFile, signedFile, cspRsaPrivKey, signatureDigestAlgorithm, timeStampURL, timeStampDigestAlgorithm);
                // The original file is deleted only after a signed copy is confirmed on disk.
                if (!File.Exists(signedFile))
                    throw new FileNotFoundException("Signed Zip file was not created.");
                // delete the zip file and move in this modified version of the package
                if (File.Exists(inFile))
                {
                    File.Delete(inFile);
                }

                File.Move(signedFile, inFile);
            }

            catch (Exception e)
            {
                // Any failure, from loading the certificate through the final move, is logged and
                // reported as false rather than thrown.
                ZipSigningLogger("ZipSigning exception: " + e.Message, true, false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns an empty dictionary when the archive has no properties entry.
        /// </summary>
        public static Dictionary<string, string> ReadPropertiesFromZip(string file)
        {
            var dict = new Dictionary<string, string>();

            using (var zip = new ZipFile(file))
            {
                var entry = zip["META-INF/properties.xml"];
                if (entry != null)
                {
                    var serializer = new XmlSerializer(typeof(List<Property>));
                    MemoryStream memStream = new MemoryStream();
                    entry.Extract(memStream);
                    memStream.Seek(0, SeekOrigin.Begin);
                    // The XML is read back as the same List<Property> shape that
                    // AddPropertiesFileToZip writes.
                    foreach (var nvp in (List<Property>)serializer.Deserialize(memStream))
                    {
                        // Dictionary.Add throws if the file lists the same key twice.
                        dict.Add(nvp.key, nvp.value);
                    }
                }
            }
            return dict;
        }
        /// <summary>
        /// Replaces any existing properties entry with the given dictionary, saving the archive in
        /// place.
        /// </summary>
        public static void AddPropertiesFileToZip(string file, Dictionary<string, string> props)
        {
            var myProps = new List<Property>();
            foreach (var propkey in props.Keys)
            {
                var p = new Property();
                p.key = propkey;
                p.value = props[propkey];
                myProps.Add(p);
            }
            var serializer = new XmlSerializer(typeof(List<Property>));
            MemoryStream newMemStream = new MemoryStream();
            serializer.Serialize(newMemStream, myProps);
            var entryName = "META-INF/properties.xml";
            using (var zip = new ZipFile(file))
            {
                // The old entry is removed first because adding a second entry with the same name
                // would fail.
                if (zip.ContainsEntry(entryName)) zip.RemoveEntry(entryName);
                zip.AddEntry(entryName, newMemStream);
                // The stream was left at its end by Serialize; it is read only when Save runs, so
                // rewinding it here, before Save, makes the whole XML go into the entry.
                newMemStream.Seek(0, SeekOrigin.Begin);
                zip.Save();
            }
        }

        public const string VerifiedStatus = "Verified";

        /// <summary>
        /// Returns certificate details only when the archive signature verifies and its signer
        /// certificate can be read; otherwise the dictionary is empty.
        /// </summary>
        public static Dictionary<string, string> ReadSignaturePropertiesFromZip(string file)
        {
            var props = new Dictionary<string, string>();
            byte[] sigBytes;
            string verifyResult = VerifyArchiveSignature(file, out sigBytes);
            var cert = CertificateFromSignatureBytes(sigBytes);
            if (verifyResult == VerifiedStatus && cert != null)
            {
                props.Add("Subject", cert.Subject); 
                props.Add("Issuer", cert.Issuer);
                props.Add("Valid From", cert.NotBefore.ToShortDateString());
                props.Add("Valid To", cert.NotAfter.ToShortDateString());
                DateTime tsTime;
                var validWithTimestamp = TryGetTimeStampTimeFromSignatureBytes(sigBytes, out tsTime);
                // Without a valid timestamp the chain is checked as of the current time. A valid
                // timestamp makes the check use the signing time, so a certificate that has since
                // expired can still pass.
                var dateToUse = DateTime.Now;
                if (validWithTimestamp && tsTime != default(DateTime))
                {
                    props.Add("Timestamped", tsTime.ToShortDateString());
                    dateToUse = tsTime;
                }
                var verifyCertResult = VerifyCertificateAtDateTime(cert, dateToUse);
                if (verifyCertResult.Equals(VerifiedStatus))
                {
                    props.Add("Verify Status", true.ToString());
                }
                else
                {
                    props.Add("Verify Status", false.ToString());
                }
            }
            return props;
        }
        /// <summary>
        /// Convenience overload that signs with the certificate's own key, default digest and no
        /// timestamp.
        /// </summary>
        public static void CreateSignedZip(X509Certificate2 cert, string inputFile, string outputFile)
        {
            CreateSignedZip(cert, inputFile, outputFile, null, null, null, null);
        }
        /// <summary>
        /// Both streams stay open while SignApk.SignPackage reads the input and writes the signed
        /// archive.
        /// </summary>
        public static void CreateSignedZip(X509Certificate2 cert, string inputFile, string outputFile, AsymmetricAlgorithm privateKey = null, string digestAlgorithmOid = null, string timeStampURL = null, string timeStampDigestAlgorithm = null)
        {
            using (var inFileStream = File.Open(inputFile, FileMode.Open))
            using (var outFileStream = File.Open(outputFile, FileMode.OpenOrCreate))
            {
                SignApk.SignApk.SignPackage(inFileStream, cert, outFileStream, true, privateKey, digestAlgorithmOid, timeStampURL, timeStampDigestAlgorithm);
                // OpenOrCreate keeps an existing file's old length. Truncating at the final write
                // position drops any leftover bytes if the new archive is shorter, such as 800
                // bytes written over an old 1000-byte file.
                outFileStream.SetLength(outFileStream.Position);
            }
        }
        /// <summary>
        /// Returns true and the generation time only when the signature holds a timestamp token
        /// that SignApk.ValidateTimeStampToken accepts; every other path returns false with
        /// default(DateTime).
        /// </summary>
        public static bool TryGetTimeStampTimeFromSignatureBytes(byte[] signatureBytes, out DateTime timeStampTime)
        {
            if (signatureBytes == null || signatureBytes.Length == 0)
            {
                timeStampTime = default(DateTime);
                return false;
            }

            // Decoding first through SignedCms rejects unreadable bytes before BouncyCastle parses
            // them.
            var cert = CertificateFromSignatureBytes(signatureBytes);
            if (cert == null)
            {
                timeStampTime = default(DateTime);
                return false;
            }
            CmsSignedData cms = new CmsSignedData(signatureBytes);
            var signerInfos = cms.GetSignerInfos();
            // Only the first signer and, below, its first timestamp token are considered.
            var sigInfo = signerInfos.First();
            var tsTokens = TspUtil.GetSignatureTimestamps(sigInfo);
            if (tsTokens.Count > 0)
            {
                var tsToken = tsTokens.First();
                var tsTokenInfo = tsToken.TimeStampInfo;
                try
                {
                    // Any exception from validation is treated as an invalid timestamp.
                    SignApk.SignApk.ValidateTimeStampToken(tsToken);
                }
                catch
                {
                    timeStampTime = default(DateTime);
                    return false;
                }
                timeStampTime = tsTokenInfo.GenTime;
                return true;
            }
            timeStampTime = default(DateTime);
            return false;
        }

        /// <summary>
        /// Returns VerifiedStatus when a chain builds at the given time, and an empty string
        /// otherwise.
        /// </summary>
        public static string VerifyCertificateAtDateTime(X509Certificate2 cert, DateTime date)
        {
            X509Chain chain = new X509Chain();
            // Revocation is checked online for every certificate except the root, with a
            // one-second limit on each download.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromMilliseconds(1000);
            // Validity periods are judged at this time, which ReadSignaturePropertiesFromZip sets
            // to the timestamp when one is present.
            chain.ChainPolicy.VerificationTime = date;

            var result = chain.Build(cert);
            if (result)
            {
                return VerifiedStatus;
            }
            return "";
        }
        /// <summary>
        /// Returns the certificate of the first signer in a CMS blob, or null when the bytes are
        /// empty or fail to decode.
        /// </summary>
        public static X509Certificate2 CertificateFromSignatureBytes(byte[] signatureBytes)
        {
            if (signatureBytes == null || signatureBytes.Length == 0)
                return null;

            try
            {
                var cms = new SignedCms();
                cms.Decode(signatureBytes);
                return cms.SignerInfos[0].Certificate;
            }
            catch
            {
                return null;
            }

        }

        // Verify digital signature only.
        public static string VerifyArchiveCert(string file, out X509Certificate2 outcert)
        {
            byte[] sigBytes;
            // first check out the signature slightly manually to get the verification

            var result = VerifyArchiveSignature(file, out sigBytes);
            // VerifyArchiveSignature hands back signature bytes only when it returns
            // VerifiedStatus, so outcert is set only on success and the failure message passes
            // through unchanged.
            if (sigBytes == null || sigBytes.Length == 0)
            {
                outcert = null;
                return result;
            }

            // Read the certificate out of the sig bytes
            var cert = CertificateFromSignatureBytes(sigBytes);

            if (cert == null)
            {
                outcert = null;
                return "Certificate not found in PRIDAVO";
            }
            outcert = cert;
            return result;
        }

        // Verify digital signature only.
        public static string VerifyArchiveSignature(string file, out byte[] outSigBytes)
        {
            // Reads the signature block from the end of the archive and checks it against every
            // byte before the zip comment, independent of the zip entries.
            BinaryReader binReader = new BinaryReader(File.Open(file, FileMode.Open));

            int fileLen = (int)binReader.BaseStream.Length;

            // read the signature start offset from the archive comment footer
            binReader.BaseStream.Seek(fileLen - 6, SeekOrigin.Begin);
            // The 16-bit value six bytes before the end of the file is the distance from the end
            // of the file back to the signature.
            short commentPos = binReader.ReadInt16();

            // Example: a 1000-byte file holding 300 at offset 994 gives commentStart 700 and a
            // 294-byte signature, which runs up to the last six footer bytes.
            int commentStart = fileLen - commentPos;
            int sigStart = commentPos - 6;
            // A value of 6 or less means there is no room for signature bytes, which is treated as
            // an unsigned archive.
            if (sigStart <= 0)
            {
                binReader.Close();
                outSigBytes = null;
                return "No signature data found";
            }

            // get the signature
            binReader.BaseStream.Seek(commentStart, SeekOrigin.Begin);
            byte[] sigBytes;
            X509Certificate2 cert;
            // Check that signature exists, and  read the certificate out of the sig bytes

            try
            {
                // A certificate read fails closed: the reader is closed and the same not-found
                // message is returned.
                sigBytes = new byte[sigStart];
                binReader.BaseStream.Read(sigBytes, 0, sigStart);
                cert = CertificateFromSignatureBytes(sigBytes);
                if (cert == null)
                {
                    binReader.Close();
                    outSigBytes = null;
                    return "Certificate not found in PRIDAVO";
                }
            }
            catch
            {
                binReader.Close();
                outSigBytes = null;
                return "Certificate not found in PRIDAVO";
            }


            binReader.BaseStream.Seek(0, SeekOrigin.Begin);
            // The signed content is the file from its start up to 20 bytes before commentStart; in
            // the example above that is the first 680 bytes.
            int signedDataLen = commentStart - 20;
            byte[] signedData = new byte[signedDataLen];
            binReader.BaseStream.Read(signedData, 0, signedDataLen);
            binReader.Close();

            ContentInfo cinfo = new ContentInfo(signedData);
            // The detached flag tells SignedCms that the content is supplied here rather than
            // embedded in the signature.
            SignedCms scms = new SignedCms(cinfo, true);
            scms.Decode(sigBytes);
            // Placeholder so that a missing message-digest attribute cannot match a real hash
            // below.
            byte[] messageDigest = new byte[1];
            // The signed message-digest attribute is matched by friendly name or by its OID text,
            // since friendly names depend on the platform.
            foreach (var attrib in scms.SignerInfos[0].SignedAttributes)
            {
                switch (attrib.Oid.FriendlyName)
                {
                    case "Message Digest":
                    case "1.2.840.113549.1.9.4":
                        messageDigest = ((Pkcs9MessageDigest)attrib.Values[0]).MessageDigest;
                        break;
                }
            }
            // The file is rehashed with the algorithm the signer declared, chosen by a substring
            // of the algorithm's friendly name.
            var alg = scms.SignerInfos[0].DigestAlgorithm.FriendlyName;
            byte[] fileHash;
            if (alg.Contains("sha1"))
            {
                SHA1 sha1 = new SHA1CryptoServiceProvider();
                fileHash = sha1.ComputeHash(signedData);
            }
            else
            if (alg.Contains("sha256"))
            {
                SHA256 sha256 = new SHA256CryptoServiceProvider();
                fileHash = sha256.ComputeHash(signedData);
            }
            else
            if (alg.Contains("sha384"))
            {
                SHA384 sha384 = new SHA384CryptoServiceProvider();
                fileHash = sha384.ComputeHash(signedData);
            }
            else
            if (alg.Contains("sha512"))
            {
                SHA512 sha512 = new SHA512CryptoServiceProvider();
                fileHash = sha512.ComputeHash(signedData);
            }
            else
            if (alg.Contains("md5"))
            {
                MD5 md5 = new MD5CryptoServiceProvider();
                fileHash = md5.ComputeHash(signedData);
            }
            else
            {
                outSigBytes = null;
                return "Unable to determine signature digest algorithm";
            }
            // Both digests are compared as Base64 text, so equal byte arrays give equal strings.
            string md64 = Convert.ToBase64String(messageDigest);
            string fh64 = Convert.ToBase64String(fileHash);
            if (md64 != fh64)
            {
                outSigBytes = null;
                return "File hash check doesn't match";
            }
            // check the signature itself
            try
            {
                // Passing true checks only the signature math over the signed attributes;
                // certificate chain trust is left to VerifyCertificateAtDateTime.
                scms.CheckSignature(true/*verifySignatureOnly*/);
            }
            catch (CryptographicException cex)
            {
                outSigBytes = null;
                return cex.Message;
            }

            // Signature bytes are returned only on this success path; callers rely on null meaning
            // failure.
            outSigBytes = sigBytes;
            return VerifiedStatus;
        }
        /// <summary>
        /// Checks CERT.SF against the manifest. The whole-manifest digest must match first, and
        /// then each manifest entry's rebuilt section must hash to the digest CERT.SF records under
        /// that entry name.
        /// </summary>
        private static string ValidateCertSF(Dictionary<string, string> certSF, Dictionary<string, string> manifestMF, string manifestHash, NotifyProgress fnProgress)
        {

            string manifest64Sha1 = certSF["SHA1-Digest-Manifest"];
            if (manifest64Sha1 != manifestHash)
            {
                return "Manifest failed hash check";
            }
            // Use SHA1 hasher instead to avoid allocating buffers for the whole file thereby avoiding OutOfMemory exceptions.
            DigestOutputStream digOutput = new DigestOutputStream("SHA1");
            // UTF-8 encoding writes the section text into the digest stream, and Flush after each
            // section pushes it through before the hash is read.
            StreamWriter manifestStreamWriter = new StreamWriter(digOutput, new UTF8Encoding());
            // Example: four manifest entries give a step of 25, reporting 0, 25, 50 and 75 and
            // then 100 at the end; the value is capped at 100 against rounding overshoot.
            double stepSize = 100.0 / manifestMF.Count();
            var progressValue = 0.0;
            foreach (var item in manifestMF)
            {
                fnProgress?.Invoke("Validate certificate", (int)progressValue);
                progressValue += stepSize;
                if (progressValue > 100.0) progressValue = 100.0;
                // Rebuilds the section as "Name: <entry>", then "SHA1-Digest: <digest>", then a
                // blank line, each ending in CRLF, and hashes exactly those bytes.
                manifestStreamWriter.Write("Name: " + item.Key + "\r\n");
                manifestStreamWriter.Write("SHA1-Digest: " + item.Value + "\r\n");
                manifestStreamWriter.Write("\r\n");
                manifestStreamWriter.Flush();
                // Reading Hash resets the digest, so this value covers only the section just
                // written.
                var hash64Sha1 = Convert.ToBase64String(digOutput.Hash);
                // An entry missing from CERT.SF fails in the same way as a wrong digest.
                if (!certSF.ContainsKey(item.Key) || hash64Sha1 != certSF[item.Key])
                {
                    return "Item " + item.Key + " failed hash check in CERT.SF";
                }
            }
            fnProgress?.Invoke("Validate certificate", 100);
            return VerifiedStatus;
        }

        /// <summary>
        /// Progress callback taking a stage name and a percentage from 0 to 100; every caller here
        /// accepts null and then skips reporting.
        /// </summary>
        public delegate void NotifyProgress(string stageName, int progressPercent);

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first status other than
        /// VerifiedStatus. The order is archive signature, presence of the manifest, CERT.SF and
        /// CERT.RSA, CERT.SF digests, per-entry hashes and finally extra entries.
        /// </summary>
        public static string VerifySignedZip(string file, NotifyProgress fnProgress = null)
        {
            // Registers the code-page encoding provider so that legacy code-page encodings can be
            // resolved later in this run.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // One SHA-1 instance is reused for the manifest digest and later for every entry in
            // ValidateManifestHashes.
            SHA1 sha1 = new SHA1CryptoServiceProvider();
            X509Certificate2 cert = null;
            fnProgress?.Invoke("Verify Archive Cert", 0);
            // The cert returned here is not used further; only the status decides whether to
            // continue.
            string result = VerifyArchiveCert(file, out cert);
            fnProgress?.Invoke("Verify Archive Cert", 100);

            if (result != VerifiedStatus)
            {
                return result;
            }

            fnProgress?.Invoke("Quickly validate manifest", 0);
            using (ZipFile zip = new ZipFile(file))
            {
                ZipEntry entry = zip["META-INF/MANIFEST.MF"];
                if (entry == null) return "Missing manifest";
                MemoryStream memStream = new MemoryStream();
                entry.Extract(memStream);
                memStream.Seek(0, SeekOrigin.Begin);
                // Base64 SHA-1 of the raw manifest bytes, compared later with CERT.SF's
                // SHA1-Digest-Manifest value.
                byte[] hash = sha1.ComputeHash(memStream);
                var manifestHash = Convert.ToBase64String(hash);
                fnProgress?.Invoke("Quickly validate manifest", 10);
                entry = zip["META-INF/CERT.SF"];
                if (entry == null) return "No CERT.SF file found";
                var certSF = new MemoryStream();
                entry.Extract(certSF);
                certSF.Seek(0, SeekOrigin.Begin);
                fnProgress?.Invoke("Quickly validate manifest", 20);
                // The CERT.SF stream was rewound above because extraction leaves it positioned at
                // its end.
                var certSFDictionary = ParseCertSFStream(certSF);

                entry = zip["META-INF/CERT.RSA"];
                if (entry == null) return "No certificate found";
                var certRSA = new MemoryStream();
                entry.Extract(certRSA);
                fnProgress?.Invoke("Quickly validate manifest", 30);
                certRSA.Seek(0, SeekOrigin.Begin);
                // CERT.RSA must decode as CMS with a readable signer certificate; its signature is
                // not otherwise checked here.
                var cerBytes = certRSA.ToArray();
                X509Certificate2 certCheck;
                try
                {
                    certCheck = CertificateFromSignatureBytes(cerBytes);
                }
                catch
                {
                    return "Error reading certificate";
                }
                if (certCheck == null)
                    return "Error reading certificate";
                // The manifest is extracted a second time into a fresh stream for parsing, because
                // the first stream was consumed by hashing.
                entry = zip["META-INF/MANIFEST.MF"];
                if (entry == null) return "Missing manifest";
                MemoryStream manifestMF = new MemoryStream();
                entry.Extract(manifestMF);
                fnProgress?.Invoke("Quickly validate manifest", 40);
                manifestMF.Seek(0, SeekOrigin.Begin);
                var manifestDictionary = ParseManifestStream(manifestMF);

                // CERT.SF is checked before entry contents, so a tampered manifest is rejected
                // before any entry is hashed.
                result = ValidateCertSF(certSFDictionary, manifestDictionary, manifestHash, fnProgress);
                if (result != VerifiedStatus)
                    return result;
                result = ValidateManifestHashes(manifestDictionary, zip, sha1, fnProgress);
                if (result != VerifiedStatus)
                    return result;
                // Must run after ValidateManifestHashes, because it adds the three META-INF names
                // with empty digests to the same dictionary, and hashing those would then fail.
                result = ValidateNoExtraFilesArePresent(manifestDictionary, zip, fnProgress);
                if (result != VerifiedStatus)
                    return result;
            }
            fnProgress?.Invoke("Quickly validate manifest", 100);
            return VerifiedStatus;
        }
        /// <summary>
        /// Fails on the first non-directory entry whose name is not a manifest key, so files added
        /// after signing are caught.
        /// </summary>
        private static string ValidateNoExtraFilesArePresent(Dictionary<string, string> manifestDictionary, ZipFile zip, NotifyProgress fnProgress)
        {
            // The manifest will not contain itself or its signature file so we need to add them so it doesn't accuse them of tampering
            manifestDictionary.Add("META-INF/MANIFEST.MF", "");
            // Add throws if the manifest already lists one of these names.
            manifestDictionary.Add("META-INF/CERT.SF", "");
            manifestDictionary.Add("META-INF/CERT.RSA", "");
            // Progress steps over every zip entry, directories included, although directories are
            // skipped below.
            double stepSize = 100.0 / zip.Count();
            var progressValue = 0.0;
            foreach (var item in zip)
            {
                fnProgress?.Invoke("Validate accurate manifest", (int)progressValue);
                progressValue += stepSize;
                if (progressValue > 100.0) progressValue = 100.0;
                if (item.IsDirectory) continue;

                if (!manifestDictionary.ContainsKey(item.FileName))
                {
                    return "Extra file found: " + item.FileName;
                }
            }
            fnProgress?.Invoke("Validate accurate manifest", 100);
            return VerifiedStatus;
        }
        /// <summary>
        /// Hashes each entry the manifest lists and compares it with the recorded Base64 SHA-1
        /// digest. A listed entry that is absent from the zip is reported as a failed hash check.
        /// </summary>
        private static string ValidateManifestHashes(Dictionary<string, string> manifestDictionary, ZipFile zip, SHA1 sha1, NotifyProgress fnProgress)
        {
            MemoryStream memStream = null;
            ZipEntry infile;
            // The step is sized by the number of manifest entries; the final report sends the
            // accumulated value, normally capped at 100.
            double stepSize = 100.0 / manifestDictionary.Keys.Count();
            var progressValue = 0.0;
            foreach (var entry in manifestDictionary.Keys)
            {
                fnProgress?.Invoke("Validate files", (int)progressValue);
                progressValue += stepSize;
                if (progressValue > 100.0) progressValue = 100.0;
                memStream = new MemoryStream();
                // Entries are looked up by the exact name as parsed, including any continuation
                // lines joined onto it.
                infile = zip[entry];
                if (infile == null) return "Manifest item " + entry + " failed hash check";
                infile.Extract(memStream);
                memStream.Seek(0, SeekOrigin.Begin);
                // The whole entry is extracted into memory before hashing, so memory use grows
                // with the largest entry.
                var hashBytes = sha1.ComputeHash(memStream);
                var hash64 = Convert.ToBase64String(hashBytes);
                var sigHash = manifestDictionary[entry];
                if (hash64 != sigHash)
                {
                    return "Manifest item " + entry + " failed hash check";
                }
            }
            fnProgress?.Invoke("Validate files", (int)progressValue);
            return VerifiedStatus;

        }
        /// <summary>
        /// Maps entry names to Base64 digests from CERT.SF text. The whole-manifest digest is also
        /// stored, under the key "SHA1-Digest-Manifest".
        /// </summary>
        private static Dictionary<string, string> ParseCertSFStream(Stream input)
        {
            var reader = new StreamReader(input);
            var dict = new Dictionary<string, string>();
            string line = reader.ReadLine();
            var currentManifest = "";
            var currentSHA = "";
            bool haveKey = false;
            // Each pass handles the line read on the previous pass and reads the next at the end.
            while (!reader.EndOfStream)
            {
                // Tested before the plain "SHA1" prefix, which this line also matches, so the
                // manifest digest is not taken as an entry digest.
                if (line.StartsWith("SHA1-Digest-Manifest"))
                {
                    var parts = line.Split(new string[] { ": " }, StringSplitOptions.None);
                    currentManifest = parts[0];
                    currentSHA = parts[1];
                    dict.Add(currentManifest, currentSHA);
                    haveKey = false;
                }
                else if (line.StartsWith("Name"))
                {
                    // Text after the first ": " becomes the current name, and haveKey allows
                    // continuation lines to extend it.
                    var parts = line.Split(new string[] { ": " }, StringSplitOptions.None);
                    currentManifest = parts[1];
                    haveKey = true;
                }
                else if (line.StartsWith("SHA1"))
                {
                    // The digest is recorded under the most recent name; a repeated name makes
                    // Dictionary.Add throw.
                    var parts = line.Split(new string[] { ": " }, StringSplitOptions.None);
                    currentSHA = parts[1];
                    dict.Add(currentManifest, currentSHA);
                    haveKey = false;
                }
                else if (haveKey && line[0] == ' ')
                {
                    // long file name spilling onto multiple lines
                    currentManifest += line.Substring(1);
                }
                else
                    haveKey = false;
                // Any other line, such as a blank separator, ends name continuation so a later
                // indented line is not glued onto the name.
                line = reader.ReadLine();
            }
            return dict;
        }

        /// <summary>
        /// Same line rules as ParseCertSFStream, except the whole-manifest digest line is not
        /// stored, so the result holds only per-entry digests. The verifiers use those keys as the
        /// list of expected entries.
        /// </summary>
        private static Dictionary<string, string> ParseManifestStream(Stream input)
        {
            var reader = new StreamReader(input);
            var dict = new Dictionary<string, string>();
            string line = reader.ReadLine();
            var currentManifest = "";
            var currentSHA = "";
            var haveKey = false;
            while (!reader.EndOfStream)
            {
                if (line.StartsWith("SHA1-Digest-Manifest"))
                {
                    var parts = line.Split(new string[] { ": " }, StringSplitOptions.None);
                    // The key is set but nothing is added, and the next Name line replaces it.
                    currentManifest = parts[0];
                    haveKey = false;
                }
                else if (line.StartsWith("Name"))
                {
                    var parts = line.Split(new string[] { ": " }, StringSplitOptions.None);
                    currentManifest = parts[1];
                    haveKey = true;
                }
                else if (line.StartsWith("SHA1"))
                {
                    var parts = line.Split(new string[] { ": " }, StringSplitOptions.None);
                    currentSHA = parts[1];
                    // Example: "Name: a/b.txt" followed by "SHA1-Digest: xyz=" adds "a/b.txt" with
                    // the digest "xyz=".
                    dict.Add(currentManifest, currentSHA);
                    haveKey = false;
                }
                else if (haveKey && line[0] == ' ')
                {
                    // long file name spilling onto multiple lines
                    currentManifest += line.Substring(1);
                }
                else
                {
                    haveKey = false;
                }
                line = reader.ReadLine();
            }
            return dict;
        }
    }
}
