/*
 * Holds the verification state of one signed archive and runs its checks in a fixed order:
 * signature against data, then package contents, then certificate trust. Each nullable field stays
 * null until its stage runs, and later calls skip stages that already have a result. A status
 * string equal to "Verified" means success, and any other string is a failure reason that is
 * copied into EntireFileStatus. Progress goes to the optional callback at 0, 33, 66 and 100.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ionic.Zip;
using System.Security.Cryptography.Pkcs;

namespace DrariNor
{
	using static ZipSigning;

    public class DrariNorInfo
	{
		/// <summary>
		/// Stays null until a status is recorded, and is true only for the exact text "Verified".
		/// </summary>
		public bool? IsEntireFileValid => EntireFileStatus?.Equals(VerifiedStatus);
		public string EntireFileStatus = null;
		public bool? IsPackageUnmodified => PackageStatus?.Equals(VerifiedStatus);
		public string PackageStatus = null;

		public string FilePath;

		public Dictionary<string, string> SignatureProperties = new Dictionary<string, string>();

		public byte[] SignatureBytes = null;
		public bool? HasSignature = null;
		public bool? SignatureMatchesData = null;
		public string SignatureStatus = null;

		public X509Certificate2 Certificate = null;
		public bool? HasCertificate = null;

		public bool? IsCertificateTrusted = null;

		public bool? HasTimeStamp = null;
		public DateTime? TimeStampDate = null;
		public bool? IsTimeStampValid = null;

		NotifyProgress NotifyProgress = null;

		public DrariNorInfo(string filePath, NotifyProgress notifyProgress = null)
		{
			FilePath = filePath;
			NotifyProgress = notifyProgress;
		}

		public bool VerifyEntireFile(bool skipPackageCheck = false, bool skipCertificateValidation = false)
		{
			// Returns the cached result, success or failure, without rechecking, so the skip flags
			// have no effect on later calls.
			if (IsEntireFileValid != null) return (bool)IsEntireFileValid;

			NotifyProgress?.Invoke("Verify Entire File", 0);

			// The signature stage runs at most once for each instance.
			if (HasSignature == null)
			{
				var sigStatus = VerifyArchiveSignature(FilePath, out byte[] signatureBytes);
				if (sigStatus.Equals(VerifiedStatus))
				{
					SignatureBytes = signatureBytes;

					HasSignature = true;
					SignatureMatchesData = true;
					SignatureStatus = sigStatus;

					HasCertificate = true;
					// The certificate is read from the signature bytes only after the signature
					// has matched the data.
					Certificate = CertificateFromSignatureBytes(SignatureBytes);
				}
				else
				{
					SignatureBytes = signatureBytes;

					HasSignature = false;
					SignatureMatchesData = false;
					SignatureStatus = sigStatus;

					HasCertificate = false;
					Certificate = null;
					EntireFileStatus = sigStatus;

					// Uses the indexer rather than Add, so an existing entry is overwritten
					// instead of throwing.
					SignatureProperties["Verify Status"] = false.ToString();
					return false;
				}
			}

			NotifyProgress?.Invoke("Verify Entire File", 33);

			// If skipPackageCheck is set, PackageStatus stays null, and the file can still end up
			// "Verified".
			if (IsPackageUnmodified == null && !skipPackageCheck)
			{
				PackageStatus = VerifySignedZip(FilePath, NotifyProgress);
				if (!PackageStatus.Equals(VerifiedStatus))
				{
					EntireFileStatus = PackageStatus;
					return false;
				}
			}

			NotifyProgress?.Invoke("Verify Entire File", 66);

			// Depends on the signature fields set above, so it must run after the signature stage.
			if (IsCertificateTrusted == null && !skipCertificateValidation)
			{
				var csStatus = ValidateCertificateChain();
				if (csStatus.Equals(VerifiedStatus))
				{
					IsCertificateTrusted = true;
					SignatureStatus = csStatus;
				}
				else
				{
					IsCertificateTrusted = false;
					SignatureStatus = csStatus;
					EntireFileStatus = csStatus;
					return false;
				}
			}

			NotifyProgress?.Invoke("Verify Entire File", 100);

			EntireFileStatus = VerifiedStatus;
			return true;
		}

		private string ValidateCertificateChain()
		{
			if (HasSignature == null || HasCertificate == null) return "No signature/certificate data prepared";

			if (HasSignature == false) return "No signature found";
			if (SignatureMatchesData == false) return "Signature does not match data";
			if (HasCertificate == false) return "No certificate found";

			NotifyProgress?.Invoke("Validate Certificate", 10);

			// Add throws on a duplicate key, so this method relies on the caching in
			// VerifyEntireFile to run at most once per instance.
			SignatureProperties.Add("Subject", Certificate.Subject);
			SignatureProperties.Add("Issuer", Certificate.Issuer);
			SignatureProperties.Add("Valid From", Certificate.NotBefore.ToShortDateString());
			SignatureProperties.Add("Valid To", Certificate.NotAfter.ToShortDateString());

			NotifyProgress?.Invoke("Validate Certificate", 30);

			bool timeStampPresent = TryGetTimeStampTimeFromSignatureBytes(SignatureBytes, out DateTime signatureTime);

			NotifyProgress?.Invoke("Validate Certificate", 60);

			// Without a timestamp, the certificate is checked at the current local time, so one
			// that has since expired fails even if the file was signed while it was valid.
			var time = DateTime.Now;
			// A timestamp equal to DateTime.MinValue is treated as absent.
			if (timeStampPresent && signatureTime != DateTime.MinValue)
			{
				time = signatureTime;
				HasTimeStamp = true;
				IsTimeStampValid = true;
				TimeStampDate = signatureTime;
				SignatureProperties.Add("Timestamped", signatureTime.ToShortDateString());
			}
			else
			{
				HasTimeStamp = false;
			}

			var verifyStatus = ZipSigning.VerifyCertificateAtDateTime(Certificate, time);

			NotifyProgress?.Invoke("Validate Certificate", 100);

			if (verifyStatus.Equals(VerifiedStatus))
			{
				SignatureProperties.Add("Verify Status", true.ToString());
				return VerifiedStatus;
			}
			else
			{
				SignatureProperties.Add("Verify Status", false.ToString());
				// A null or empty status is replaced by a generic message so that callers always
				// get readable text.
				return String.IsNullOrEmpty(verifyStatus) ? "Certificate can not be validated" : verifyStatus;
			}
		}
	}
}
