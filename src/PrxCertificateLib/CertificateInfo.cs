using System;
using System.Security.Cryptography.X509Certificates;

namespace PrxCertificateLib
{
	/// <summary>
	/// What the installer needs to know of a certificate in the store.
	/// </summary>
	public class CertificateInfo
	{
		// Windows' X509_ASN_ENCODING | PKCS_7_ASN_ENCODING
		private const uint X509AndPkcs7AsnEncoding = 0x10001;

		public CertificateInfo(X509Certificate2 Certificate, bool matchingFQDN)
		{
			Thumbprint = Certificate.Thumbprint;
			CommonName = Certificate.GetNameInfo(X509NameType.SimpleName, false);
			FriendlyName = Certificate.FriendlyName;
			NotBefore = Certificate.NotBefore;
			ExpirationDate = Certificate.NotAfter;
			MatchingFQDN = matchingFQDN;
			RawData = Certificate.RawData;
			EncodingType = X509AndPkcs7AsnEncoding;
		}

		public string Thumbprint { get; private set; }

		public string CommonName { get; private set; }

		public string FriendlyName { get; private set; }

		public DateTime NotBefore { get; private set; }

		public DateTime ExpirationDate { get; private set; }

		/// <summary>
		/// True when the certificate names the FQDN itself, false when a wildcard covers it.
		/// </summary>
		public bool MatchingFQDN { get; private set; }

		public byte[] RawData { get; private set; }

		public uint EncodingType { get; private set; }
	}
}
