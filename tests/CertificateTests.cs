/*
 * Tests how CommonHelper creates or reuses the machine's common certificate in the LocalMachine My
 * store, records its hash in the registry, writes it to a farm database and grants access to it.
 * Each instance makes a random FQDN under .example.test, so certificates from one test never match
 * another's name. Dispose removes every store certificate whose subject contains that suffix and
 * deletes the stored hash, so each test starts with neither. Tests read results back from the
 * store, from the registry through CommonProductConfiguration, and from the dialogs and log lines
 * of TestMsi.
 */
using Microsoft.Win32;
using ProxyDbHelper;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace ProxyHelperManaged.Tests
{
	public class CertificateTests : IDisposable
	{
		private TestMsi msi = new TestMsi();

		private string fqdn = "cert-" + Guid.NewGuid().ToString("N") + ".example.test";

		public void Dispose()
		{
			X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadWrite);
			foreach (X509Certificate2 certificate in store.Certificates.Cast<X509Certificate2>().Where((X509Certificate2 c) => c.Subject.Contains(".example.test")).ToArray())
			{
				store.Remove(certificate);
			}
			store.Close();
			DeleteStoredHash();
		}

		/// <summary>
		/// Also used by IISTests. A missing key makes the call a no-op through the null check, and
		/// DeleteValue with false does not throw when the value is absent.
		/// </summary>
		internal static void DeleteStoredHash()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CommonHelper.REGKEY_SOFTWARE_PROXYV10_HKLM + "\\" + CommonHelper.PROXYV10_COMMON_REG_PATH, true))
			{
				key?.DeleteValue(CommonHelper.REG_NAM_CERTIFICATE_HASH, false);
			}
		}

		private string StoredThumbprint()
		{
			// Reads the stored hash and renders it through the helper, which gives lowercase hex;
			// X509Certificate2.Thumbprint is uppercase, so callers compare without regard to case.
			return new CommonHelper(msi).ByteArrayToThumbPrintString(new CommonProductConfiguration(openForWrite: false).CertificateHash);
		}

		private static X509Certificate2[] CertificatesFor(string commonName)
		{
			X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadOnly);
			// Matches on the whole simple (CN) name, so a name containing a comma matches only if
			// it was kept whole.
			X509Certificate2[] certificates = store.Certificates.Cast<X509Certificate2>().Where((X509Certificate2 c) => c.GetNameInfo(X509NameType.SimpleName, false) == commonName).ToArray();
			store.Close();
			return certificates;
		}

		[Fact]
		public void CreateOrRegisterCommonCertificateCreatesOnceThenReuses()
		{
			// Without a stored hash the first call has nothing to reuse and must create a
			// certificate.
			DeleteStoredHash();
			CommonHelper helper = new CommonHelper(msi);
			helper.CreateOrRegisterCommonCertificate(fqdn, "Test certificate");
			X509Certificate2 certificate = Assert.Single(CertificatesFor(fqdn));
			Assert.Equal(certificate.Thumbprint, StoredThumbprint(), StringComparer.OrdinalIgnoreCase);

			// The second call finds the stored hash. After the hash is deleted, the third call
			// must find the existing certificate by name in the store instead of making a second
			// one, which the single match and the log line confirm.
			helper.CreateOrRegisterCommonCertificate(fqdn, "Test certificate");
			DeleteStoredHash();
			helper.CreateOrRegisterCommonCertificate(fqdn, "Test certificate");
			Assert.Single(CertificatesFor(fqdn));
			Assert.Equal(certificate.Thumbprint, StoredThumbprint(), StringComparer.OrdinalIgnoreCase);
			Assert.Contains("Found best exact matching certificate: " + certificate.Thumbprint, msi.LogLines);
		}

		[Fact]
		public void CommandLineHashNotInStoreGivesNewCertificateWithWholeCommaName()
		{
			// Forty hex digits is a well-formed thumbprint length (20 bytes), but no certificate
			// in the store has this one.
			string missingHash = new string('0', 40);
			string commaFqdn = "a," + fqdn;
			new CommonHelper(msi).CreateOrRegisterCommonCertificate(commaFqdn, "Test certificate", missingHash);
			X509Certificate2 certificate = Assert.Single(CertificatesFor(commaFqdn));
			Assert.Equal(certificate.Thumbprint, StoredThumbprint(), StringComparer.OrdinalIgnoreCase);
		}

		[Fact]
		public void SetGatewaySSLCertificate()
		{
			PrxDbConnectionInfo db = FarmDb.Create();
			CommonHelper helper = new CommonHelper(msi);
			helper.CreateOrRegisterCommonCertificate(fqdn, "Test certificate");
			helper.SetGatewaySSLCertificate(db);
			// The gateway table gets the certificate's raw DER bytes and its common name, and no
			// dialog is shown.
			Assert.Equal(CertificatesFor(fqdn)[0].RawData, FarmDb.Sql(db, "SELECT RawData FROM GatewayCertificate"));
			Assert.Equal(fqdn, FarmDb.Sql(db, "SELECT CommonName FROM GatewayCertificate"));
			Assert.Empty(msi.Dialogs);
		}

		[Fact]
		public void SetGatewaySSLCertificatePermissions()
		{
			// With no stored hash the call only logs that fact. Once a hash is stored whose
			// certificate is not in the store, it shows exactly one dialog naming that hash.
			DeleteStoredHash();
			CommonHelper helper = new CommonHelper(msi);
			helper.SetGatewaySSLCertificatePermissions("DOMAIN\\svc");
			Assert.Contains("No common certificate hash defined", msi.LogLines);
			Assert.Empty(msi.Dialogs);

			string missingHash = new string('0', 40);
			new CommonProductConfiguration(openForWrite: true).CertificateHash = helper.ThumbprintStringToByteArray(missingHash);
			helper.SetGatewaySSLCertificatePermissions("DOMAIN\\svc");
			Assert.Contains(missingHash, Assert.Single(msi.Dialogs));
		}
	}
}
