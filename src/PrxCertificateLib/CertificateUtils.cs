using CERTENROLLLib;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace PrxCertificateLib
{
	/// <summary>
	/// The certificates of the local machine's personal store ("My").
	/// </summary>
	public class CertificateUtils
	{
		public enum ProviderType
		{
			Microsoft_RSA_SChannel
		}

		// Microsoft's CSP-name attribute of a PKCS#12 key bag.
		private static readonly DerObjectIdentifier CspNameAttribute = new DerObjectIdentifier("1.3.6.1.4.1.311.17.1");

		private static readonly Dictionary<ProviderType, string> ProviderNames = new Dictionary<ProviderType, string>
		{
			{ ProviderType.Microsoft_RSA_SChannel, "Microsoft RSA SChannel Cryptographic Provider" }
		};

		/// <summary>
		/// The certificates whose DNS name is the FQDN (case aside) or a wildcard that covers it.
		/// </summary>
		public List<CertificateInfo> FindMatchingCertificates(string fqdn)
		{
			List<CertificateInfo> matches = new List<CertificateInfo>();
			int firstDot = fqdn.IndexOf('.');
			string parentDomain = (firstDot < 0) ? null : fqdn.Substring(firstDot + 1);
			foreach (X509Certificate2 certificate in GetCertificates())
			{
				string dnsName = certificate.GetNameInfo(X509NameType.DnsName, false);
				if (string.Equals(dnsName, fqdn, StringComparison.OrdinalIgnoreCase))
				{
					matches.Add(new CertificateInfo(certificate, true));
				}
				else if (parentDomain != null && string.Equals(dnsName, "*." + parentDomain, StringComparison.OrdinalIgnoreCase))
				{
					matches.Add(new CertificateInfo(certificate, false));
				}
			}
			return matches;
		}

		/// <summary>
		/// Returns null when the store holds no certificate with that thumbprint.
		/// </summary>
		public CertificateInfo GetCertificateInfo(string thumbprint)
		{
			X509Certificate2 certificate = FindCertificate(thumbprint);
			return (certificate == null) ? null : new CertificateInfo(certificate, false);
		}

		/// <summary>
		/// Creates a self-signed server-authentication certificate, adds it with its private key
		/// to the store (and to the trusted roots when asked), and returns its thumbprint.
		/// </summary>
		public string CreateSelfSignedCertificate(CX500DistinguishedName subject, List<string> dnsNames, string friendlyName, bool addToTrustedRoots, ProviderType providerType, int keyLength, int validityDays)
		{
			SecureRandom random = new SecureRandom();
			RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();
			keyPairGenerator.Init(new KeyGenerationParameters(random, keyLength));
			AsymmetricCipherKeyPair keyPair = keyPairGenerator.GenerateKeyPair();

			X509Name name = X509Name.GetInstance(Asn1Object.FromByteArray(Convert.FromBase64String(subject.get_EncodedName(EncodingType.XCN_CRYPT_STRING_BASE64))));
			X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
			generator.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
			generator.SetSubjectDN(name);
			generator.SetIssuerDN(name);
			generator.SetNotBefore(DateTime.UtcNow);
			generator.SetNotAfter(DateTime.UtcNow.AddDays(validityDays));
			generator.SetPublicKey(keyPair.Public);
			generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(dnsNames.Select((string dnsName) => new GeneralName(GeneralName.DnsName, dnsName)).ToArray()));
			generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
			Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));

			// Under Mono the setters X509Certificate2.PrivateKey and FriendlyName throw, so the key
			// and the friendly name (the entry's alias) come in through a PKCS#12 import.
			Pkcs12Store pkcs12Store = new Pkcs12StoreBuilder().Build();
			Dictionary<DerObjectIdentifier, Asn1Encodable> keyAttributes = new Dictionary<DerObjectIdentifier, Asn1Encodable>
			{
				{ CspNameAttribute, new DerBmpString(ProviderNames[providerType]) }
			};
			pkcs12Store.SetKeyEntry(friendlyName, new AsymmetricKeyEntry(keyPair.Private, keyAttributes), new X509CertificateEntry[] { new X509CertificateEntry(certificate) });
			string password = Guid.NewGuid().ToString();
			X509Certificate2 storeCertificate;
			using (MemoryStream pfx = new MemoryStream())
			{
				pkcs12Store.Save(pfx, password.ToCharArray(), random);
				storeCertificate = new X509Certificate2(pfx.ToArray(), password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
			}
			AddToStore(StoreName.My, storeCertificate);
			if (addToTrustedRoots)
			{
				AddToStore(StoreName.Root, storeCertificate);
			}
			return storeCertificate.Thumbprint;
		}

		/// <summary>
		/// Gives the account read access to the certificate's private-key file in the machine key
		/// store. Windows only.
		/// </summary>
		public void SetPrivateKeyAccessRightReadForTheUser(string thumbprint, string account)
		{
			X509Certificate2 certificate = FindCertificate(thumbprint);
			string keyContainer = ((RSACryptoServiceProvider)certificate.PrivateKey).CspKeyContainerInfo.UniqueKeyContainerName;
			string keyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft\\Crypto\\RSA\\MachineKeys", keyContainer);
			FileSecurity fileSecurity = File.GetAccessControl(keyFile);
			fileSecurity.AddAccessRule(new FileSystemAccessRule(new NTAccount(account), FileSystemRights.Read, AccessControlType.Allow));
			File.SetAccessControl(keyFile, fileSecurity);
		}

		private static X509Certificate2Collection GetCertificates()
		{
			X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadOnly);
			try
			{
				// A copy: Mono's Close empties the collection that Certificates handed out.
				return new X509Certificate2Collection(store.Certificates);
			}
			finally
			{
				store.Close();
			}
		}

		private static X509Certificate2 FindCertificate(string thumbprint)
		{
			return GetCertificates().Cast<X509Certificate2>().FirstOrDefault((X509Certificate2 certificate) => string.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
		}

		private static void AddToStore(StoreName storeName, X509Certificate2 certificate)
		{
			X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadWrite);
			try
			{
				store.Add(certificate);
			}
			finally
			{
				store.Close();
			}
		}
	}
}
