/*
 * Signs a zip package: META-INF/MANIFEST.MF holds the SHA-1 digest of every file entry,
 * META-INF/CERT.SF the digests of the manifest and of each of its sections, META-INF/CERT.RSA
 * the PKCS#7 signature of CERT.SF. With signWholeFile, a detached CMS signature of the archive
 * up to its end-of-central-directory record is written as the zip comment, followed by a 6-byte
 * footer: the signature's offset from the end (Int16), 0xFF 0xFF, the comment size (Int16).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using CmsAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using CmsAttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace SignApk
{
	public class SignApk
	{
		const string ManifestName = "META-INF/MANIFEST.MF";
		const string SignatureName = "META-INF/CERT.SF";
		const string SignatureBlockName = "META-INF/CERT.RSA";

		public static void SignPackage(Stream input, X509Certificate2 cert, Stream output, bool signWholeFile,
			AsymmetricAlgorithm privateKey, string digestAlgorithmOid, string timeStampURL, string timeStampDigestAlgorithm)
		{
			var generator = Generator(cert, privateKey, digestAlgorithmOid);

			var zipped = new MemoryStream();
			using (var inZip = new ZipFile(input) { IsStreamOwner = false })
			using (var outZip = new ZipOutputStream(zipped) { IsStreamOwner = false, UseZip64 = UseZip64.Off })
			{
				var manifest = new SortedDictionary<string, Attributes>(StringComparer.Ordinal);
				foreach (ZipEntry entry in inZip)
				{
					if (entry.Name == ManifestName || entry.Name == SignatureName || entry.Name == SignatureBlockName)
						continue;
					var copy = new MemoryStream();
					inZip.GetInputStream(entry).CopyTo(copy);
					var data = copy.ToArray();
					if (entry.IsFile)
						manifest[entry.Name] = new Attributes { { "SHA1-Digest", Base64Sha1(data) } };
					PutEntry(outZip, entry.Name, data, entry.DateTime);
				}

				var mf = new StringBuilder("Manifest-Version: 1.0\r\nCreated-By: SignApk\r\n\r\n");
				var sections = new StringBuilder();
				foreach (var section in manifest)
				{
					var text = new StringBuilder("Name: " + section.Key + "\r\n");
					foreach (var attribute in section.Value)
						text.Append(attribute.Key + ": " + attribute.Value + "\r\n");
					text.Append("\r\n");
					mf.Append(text);
					sections.Append("Name: " + section.Key + "\r\nSHA1-Digest: " + Base64Sha1(Encoding.UTF8.GetBytes(text.ToString())) + "\r\n\r\n");
				}
				var mfBytes = Encoding.UTF8.GetBytes(mf.ToString());
				var sfBytes = Encoding.UTF8.GetBytes("Signature-Version: 1.0\r\nCreated-By: SignApk\r\nSHA1-Digest-Manifest: "
					+ Base64Sha1(mfBytes) + "\r\n\r\n" + sections);
				PutEntry(outZip, ManifestName, mfBytes, DateTime.Now);
				PutEntry(outZip, SignatureName, sfBytes, DateTime.Now);
				PutEntry(outZip, SignatureBlockName, generator.Generate(new CmsProcessableByteArray(sfBytes), false).GetEncoded(), DateTime.Now);
			}

			var bytes = zipped.ToArray();
			if (signWholeFile)
				WriteSignedWholeFile(bytes, generator, output, timeStampURL, timeStampDigestAlgorithm);
			else
				output.Write(bytes, 0, bytes.Length);
		}

		// Writes a zip archive that has no comment yet with the whole-file signature, as SignPackage does.
		public static void SignWholeFile(byte[] bytes, X509Certificate2 cert, Stream output)
		{
			WriteSignedWholeFile(bytes, Generator(cert, null, null), output, null, null);
		}

		static CmsSignedDataGenerator Generator(X509Certificate2 cert, AsymmetricAlgorithm privateKey, string digestAlgorithmOid)
		{
			var signerCert = DotNetUtilities.FromX509Certificate(cert);
			var generator = new CmsSignedDataGenerator();
			generator.AddSigner(DotNetUtilities.GetKeyPair(privateKey ?? cert.PrivateKey).Private,
				signerCert, digestAlgorithmOid ?? CmsSignedGenerator.DigestSha256);
			generator.AddCertificate(signerCert);
			return generator;
		}

		static void WriteSignedWholeFile(byte[] bytes, CmsSignedDataGenerator generator, Stream output, string timeStampURL, string timeStampDigestAlgorithm)
		{
			// The archive has no comment yet, so the comment starts at its end.
			var signed = generator.Generate(new CmsProcessableByteArray(new MemoryStream(bytes, 0, bytes.Length - 20).ToArray()), false);
			if (timeStampURL != null)
			{
				var signer = AddTimeStamp(signed.GetSignerInfos().First(), timeStampURL, timeStampDigestAlgorithm);
				signed = CmsSignedData.ReplaceSigners(signed, new SignerInformationStore(signer));
			}
			var signature = signed.GetEncoded();
			var commentSize = (short)(signature.Length + 6);
			bytes[bytes.Length - 2] = (byte)commentSize;
			bytes[bytes.Length - 1] = (byte)(commentSize >> 8);
			var writer = new BinaryWriter(output);
			writer.Write(bytes);
			writer.Write(signature);
			writer.Write(commentSize);
			writer.Write((byte)0xFF);
			writer.Write((byte)0xFF);
			writer.Write(commentSize);
			writer.Flush();
		}

		static SignerInformation AddTimeStamp(SignerInformation signer, string timeStampURL, string timeStampDigestAlgorithm)
		{
			var digestOid = DigestUtilities.GetObjectIdentifier(timeStampDigestAlgorithm ?? "SHA-256");
			var requestGenerator = new TimeStampRequestGenerator();
			requestGenerator.SetCertReq(true);
			var request = requestGenerator.Generate(digestOid.Id, DigestUtilities.CalculateDigest(digestOid, signer.GetSignature()),
				BigInteger.ValueOf(DateTime.UtcNow.Ticks));

			var http = (HttpWebRequest)WebRequest.Create(timeStampURL);
			http.Method = "POST";
			http.ContentType = "application/timestamp-query";
			var body = request.GetEncoded();
			using (var requestStream = http.GetRequestStream())
				requestStream.Write(body, 0, body.Length);
			var answer = new MemoryStream();
			using (var response = http.GetResponse())
				response.GetResponseStream().CopyTo(answer);

			var timeStamp = new TimeStampResponse(answer.ToArray());
			timeStamp.Validate(request);
			if (timeStamp.TimeStampToken == null)
				throw new TspException("Time-stamp refused: " + timeStamp.GetStatusString());
			var attribute = new CmsAttribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken,
				new DerSet(Asn1Object.FromByteArray(timeStamp.TimeStampToken.GetEncoded())));
			return SignerInformation.ReplaceUnsignedAttributes(signer, new CmsAttributeTable(new Asn1EncodableVector(attribute)));
		}

		// Throws unless the token is signed by the time-stamping certificate that it carries.
		public static void ValidateTimeStampToken(TimeStampToken token)
		{
			foreach (var tsaCert in token.GetCertificates().EnumerateMatches(token.SignerID))
			{
				token.Validate(tsaCert);
				return;
			}
			throw new TspValidationException("No time-stamping certificate in the token");
		}

		static void PutEntry(ZipOutputStream zip, string name, byte[] data, DateTime time)
		{
			zip.PutNextEntry(new ZipEntry(name) { DateTime = time });
			zip.Write(data, 0, data.Length);
		}

		static string Base64Sha1(byte[] data)
		{
			using (var sha1 = SHA1.Create())
				return Convert.ToBase64String(sha1.ComputeHash(data));
		}
	}
}
