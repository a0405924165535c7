/*
 * Runs the installer's custom steps for the product family. These steps cover the shared TLS
 * certificate, IIS site and app pool setup, farm database checks and records, and registry lookups
 * of existing sites. Each public method is one step. It reports back through the IMsi session by
 * logging, by setting installer properties that later conditions read, and by showing error
 * dialogs whose OK or Cancel answer decides whether the step returns or rethrows. A certificate
 * thumbprint is passed between steps through CommonProductConfiguration:
 * CreateOrRegisterCommonCertificate stores it, and UpdateWebSiteToHttps and the two Gateway
 * certificate steps read it back. UpdateFQDNEntry writes the site roots to the farm database, and
 * the ping methods later read them back.
 */
using CERTENROLLLib;
using Microsoft.Win32;
using PrxCertificateLib;
using ProxyDbHelper;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Text;

namespace ProxyHelperManaged
{
	/// <summary>
	/// Holds no state between calls except the installer session. Each database step builds a new
	/// FarmDbInfo from the connection info it is given, and each IIS step builds a new IISCfg for
	/// the given version string.
	/// </summary>
	public class CommonHelper
	{
		/// <summary>
		/// Installer session used for logging, reading and setting installer properties,
		/// diagnostics and error dialogs.
		/// </summary>
		private IMsi msi;

		private InstallUtil util;

		/// <summary>
		/// The PRODUCT_* values are compared against the CURRENTPRODUCT installer property or a
		/// CurrentProduct argument to choose product-specific settings.
		/// </summary>
		public static string PRODUCT_HOST = "Host";

		public static string PRODUCT_MASTER = "Master";

		public static string PRODUCT_GATEWAY = "Gateway";

		public static string PRODUCT_SDK = "SDK";

		public static string PRODUCT_SDKRUNTIME = "SDKRuntime";

		public static string PRODUCT_WEBCONSOLE = "Web Console";

		public static string PRODUCT_PIM = "PIM";

		public static string PRODUCT_ADMINTOOLS = "Admin Tools";

		public static string PRODUCT_DEPLOYMENTTOOL = "Deployment Tool";

		public static string REG_NAM_CERTIFICATE_HASH = "CertificateHash";

		public static string REG_NAM_SQLINSTANCE = "SQLInstance";

		public static string REG_NAM_SQLDATABASE = "SQLDatabase";

		public static string REG_NAM_PROGRAMDIR = "ProgramDir";

		public static string REG_NAM_SECURESITE_NAME = "SecureSiteName";

		public static string REG_NAM_SECURESITE_PORT = "SecureSitePort";

		public static string REG_NAM_SECURESITE_APPPOOL = "SecureSiteAppPool";

		/// <summary>
		/// Relative to HKEY_LOCAL_MACHINE. The site lookups below append a product subkey to this
		/// path, separated by a backslash.
		/// </summary>
		public static string REGKEY_SOFTWARE_PROXYV10_HKLM = "Software\\Proxy Networks, Inc.\\Proxy v10";

		public static string REGKEY_SOFTWARE_PROXYCOMMON_HKLM = "Software\\Proxy Networks, Inc.\\Proxy";

		/// <summary>
		/// Subkey read by FindExistingWebConsoleWebSite.
		/// </summary>
		public static string PROXYV10_WC_REG_PATH = "Proxy Web";

		/// <summary>
		/// Subkey read by FindExistingIdentityManagerWebSite.
		/// </summary>
		public static string PROXYV10_PIM_REG_PATH = "Proxy Identity Manager";

		public static string PROXYV10_GWS_REG_PATH = "Proxy Gateway";

		public static string PROXYV10_BUNDLE_REG_PATH = "Proxy Bundle";

		public static string PROXYV10_COMMON_REG_PATH = "Proxy Common";

		public CommonHelper(IMsi Msi)
		{
			util = new InstallUtil();
			msi = Msi;
		}

		/// <summary>
		/// Picks a certificate in a fixed priority order and saves its thumbprint to the common
		/// configuration. The order is: the explicit CertificateHashString, then the hash already
		/// stored in configuration, then the exact FQDN match in the store with the latest
		/// expiration, and finally a new self-signed certificate. Any failure shows a dialog and
		/// rethrows, so the installation aborts.
		/// </summary>
		public void CreateOrRegisterCommonCertificate(string SelfSignedFQDN, string SelfSignedFriendlyName, string CertificateHashString = "", bool AddToTrustedRoots = false)
		{
			try
			{
				string thumbprint = "";
				CommonProductConfiguration commonProductConfiguration = new CommonProductConfiguration(openForWrite: false);
				CertificateUtils certificateUtils = new CertificateUtils();
				if (CertificateHashString != "")
				{
					msi.Log("Using command line certificate hash {0}", CertificateHashString);
					thumbprint = CertificateHashString;
				}
				// Reaches the stored hash only when no hash was passed. A null stored hash
				// converts to "", so the search below still runs.
				if (thumbprint == "")
				{
					// A failure to read the stored hash is swallowed on purpose, so the
					// certificate store search becomes the fallback.
					try
					{
						thumbprint = ByteArrayToThumbPrintString(commonProductConfiguration.CertificateHash);
						msi.Log("Found certificate in common configuration: {0}", thumbprint);
					}
					catch (Exception)
					{
					}
				}

				if (thumbprint == "") {
					List<CertificateInfo> matchingCertificates = certificateUtils.FindMatchingCertificates(SelfSignedFQDN);
					if (matchingCertificates != null && matchingCertificates.Count > 0)
					{
						// Keeps only certificates whose name matched the FQDN exactly; partial
						// matches are never used.
						List<CertificateInfo> exactMatches = matchingCertificates.FindAll((CertificateInfo cert) => cert.MatchingFQDN);
						if (exactMatches.Count > 0)
						{
							// The comparison is reversed (b against a), so the sort is descending
							// and index 0 holds the certificate that expires last.
							exactMatches.Sort((CertificateInfo a, CertificateInfo b) => b.ExpirationDate.CompareTo(a.ExpirationDate));
							foreach (CertificateInfo exactMatch in exactMatches)
							{
								msi.Log("exact match: {0} {1} {2}", exactMatch.CommonName, exactMatch.FriendlyName, exactMatch.ExpirationDate);
							}
							thumbprint = exactMatches[0].Thumbprint;
							msi.Log("Found best exact matching certificate: {0}", thumbprint);
						}
					}
				}

				// ensure the selected certificate still exists
				if (thumbprint != "" && certificateUtils.GetCertificateInfo(thumbprint) == null)
				{
					msi.Log("The certificate with thumbprint {0} does not exist in the local machine certificate store. A new one will be generated.", thumbprint);
					thumbprint = "";
				}

				// create a new certificate if necessary
				if (thumbprint == "") {
					msi.Log("Generating certificate for {0}", SelfSignedFQDN);
					// The FQDN is escaped as a distinguished-name value before it is wrapped as
					// CN=, so characters such as commas do not split the subject.
					string subjectName = string.Format("CN={0}", HelperUtils.EscapeRDNValue(SelfSignedFQDN));
					CX500DistinguishedName distinguishedName = new CX500DistinguishedName();
					distinguishedName.Encode(subjectName, X500NameFlags.XCN_CERT_X500_NAME_STR);
					// Creates an RSA key of 2048 bits with the SChannel provider, valid for 365
					// days. The FQDN is the only entry in the name list. AddToTrustedRoots
					// controls whether the certificate is also trusted as a root.
					thumbprint = certificateUtils.CreateSelfSignedCertificate(distinguishedName, new List<string>
					{
						SelfSignedFQDN
					}, SelfSignedFriendlyName, AddToTrustedRoots, CertificateUtils.ProviderType.Microsoft_RSA_SChannel, 2048, 365);
				}

				msi.Log("Saving certificate hash {0}", thumbprint);
				// The hex thumbprint is stored as raw bytes. For example, "ab01" is stored as two
				// bytes, 171 and 1.
				commonProductConfiguration.CertificateHash = ThumbprintStringToByteArray(thumbprint);
			}
			catch(Exception ex)
			{
				msi.ShowErrorDialog(MessageBoxFlags.MB_OK, "Certificate processing error:\r\n\r\n{0}\r\nThe installation will abort.", ex.Message.Replace('\n', ' '));
				throw ex;
			}
		}

		/// <summary>
		/// Binds the stored common certificate to the named IIS site on each listed port. Ports is
		/// a comma-separated list, so "443,8443" becomes [443, 8443]; an empty entry such as the
		/// trailing one in "443," throws FormatException.
		/// </summary>
		public void UpdateWebSiteToHttps(string WebSiteName, string Ports, string IISVersion)
		{
			try
			{
				msi.Log("Creating IIS configuration object {0}", IISVersion);
				IISCfg iisCfg = IISCfg.CreateInstance(msi, IISVersion);
				msi.Log("Opening common configuration");
				byte[] certificateHash = new CommonProductConfiguration(openForWrite: true).CertificateHash;
				List<long> portList = new List<long>();
				foreach (string port in Ports.Split(','))
				{
					portList.Add(long.Parse(port));
				}
				iisCfg.ConfigureWebSiteAsSSL(WebSiteName, certificateHash, portList);
			}
			catch (Exception ex)
			{
				msi.Log(ex);
				// A result of 1 (OK) lets the installation continue without HTTPS on this site.
				// Any other answer rethrows and aborts.
				if (msi.ShowErrorDialog(MessageBoxFlags.MB_OKCANCEL, "Error while configuring the {0} website. Click OK to continue, or CANCEL to abort the installation", WebSiteName) == 1)
				{
					return;
				}
				throw ex;
			}
		}

		/// <summary>
		/// Grants the given service account read access to the private key of the common
		/// certificate. Errors are reported in a dialog and logged but never rethrown, so the
		/// installation goes on.
		/// </summary>
		public void SetGatewaySSLCertificatePermissions(string GatewayServiceUserAccount)
		{
			try
			{
				msi.Log("Getting common config");
				CommonProductConfiguration commonProductConfiguration = new CommonProductConfiguration(openForWrite: true);
				CertificateUtils certificateUtils = new CertificateUtils();
				if (commonProductConfiguration.CertificateHash != null)
				{
					msi.Log("Getting certificate info");
					string thumbPrint = ByteArrayToThumbPrintString(commonProductConfiguration.CertificateHash);
					// Permissions are set only when the thumbprint still resolves in the local
					// machine store. A missing certificate becomes an exception that the catch
					// below turns into a dialog.
					if (certificateUtils.GetCertificateInfo(thumbPrint) != null)
					{
						certificateUtils.SetPrivateKeyAccessRightReadForTheUser(thumbPrint, GatewayServiceUserAccount);
					}
					else if (certificateUtils.GetCertificateInfo(thumbPrint) == null)
					{
						throw new Exception(string.Format("The certificate with thumbprint {0} does not exist in the local machine certificate store. The SSL protocol will not be setup correctly.", thumbPrint));
					}
				}
				else
				{
					msi.Log("No common certificate hash defined");
				}
			}
			catch (Exception ex)
			{
				msi.ReportDiagnostic("Exception", string.Format("{0}", ex.ToString()));
				msi.ShowErrorDialog(MessageBoxFlags.MB_OK, string.Format("Error while attempting to set permissions on the Gateway SSL certificate: {0}", ex.Message));
				msi.Log(ex);
			}
		}

		/// <summary>
		/// Copies the common certificate into the farm database as the Gateway certificate. The
		/// copy includes its raw encoded bytes, encoding type, common name, hash and validity
		/// window. Errors are shown and logged, not rethrown.
		/// </summary>
		public void SetGatewaySSLCertificate(PrxDbConnectionInfo DbConnectionInfo)
		{
			try
			{
				msi.Log("Getting common config");
				CommonProductConfiguration commonProductConfiguration = new CommonProductConfiguration(openForWrite: true);
				CertificateUtils certificateUtils = new CertificateUtils();
				byte[] certificateHash = commonProductConfiguration.CertificateHash;
				if (certificateHash != null)
				{
					msi.Log("Getting certificate info");
					string thumbPrint = ByteArrayToThumbPrintString(commonProductConfiguration.CertificateHash);
					CertificateInfo certificateInfo = certificateUtils.GetCertificateInfo(thumbPrint);
					if (certificateInfo != null)
					{
						// The stored byte hash, not the hex string, is passed, so the database key
						// matches the configuration value byte for byte.
						new FarmDbInfo(DbConnectionInfo).SetGatewayCertificate(certificateInfo.RawData, (int)certificateInfo.EncodingType, certificateInfo.CommonName, certificateHash, certificateInfo.NotBefore, certificateInfo.ExpirationDate);
					}
					else if (certificateUtils.GetCertificateInfo(thumbPrint) == null)
					{
						throw new Exception(string.Format("The certificate with thumbprint {0} does not exist in the local machine certificate store. The SSL protocol will not be setup correctly.", thumbPrint));
					}
				}
				else
				{
					msi.Log("No common certificate hash defined");
				}
			}
			catch (Exception ex)
			{
				msi.ReportDiagnostic("Exception", string.Format("{0}", ex.ToString()));
				msi.ShowErrorDialog(MessageBoxFlags.MB_OK, string.Format("Error while attempting to set the Gateway SSL certificate: {0}", ex.Message));
				msi.Log(ex);
			}
		}

		/// <summary>
		/// Sets the SSL protocol port and enabled flag for the Gateway in the farm database.
		/// </summary>
		public void ConfigureGatewaySSLProtocol(long Port, bool Enable, PrxDbConnectionInfo DbConnectionInfo)
		{
			try
			{
				msi.Log("ConfigureGatewaySSLProtocol: {0}", Port);
				FarmDbInfo db = new FarmDbInfo(DbConnectionInfo);
				// A Port of 0 means the stored port is left unchanged. The enabled flag is written
				// in every case.
				if (Port != 0) {
					msi.Log("ConfigureGatewaySSLProtocol: configuring port");
					db.SetGatewayProtocolPort("SSL", Port);
				}

				msi.Log("ConfigureGatewaySSLProtocol: configuring protocol");
				db.EnableGatewayProtocol("SSL", Enable);
			}
			catch (Exception ex)
			{
				msi.ReportDiagnostic("Exception", string.Format("{0}", ex.ToString()));
				msi.ShowErrorDialog(MessageBoxFlags.MB_OK, string.Format("Error while attempting to configure the SSL protocol: {0}", ex.Message));
				msi.Log(ex);
			}
		}

		/// <summary>
		/// Converts hash bytes to lower-case hex, two digits per byte, so {0xAB, 0x01} gives
		/// "ab01". Null and empty arrays both give "", which callers treat as "no certificate".
		/// </summary>
		public string ByteArrayToThumbPrintString(byte[] Value)
		{
			if (Value == null)
			{
				return "";
			}
			StringBuilder stringBuilder = new StringBuilder();
			foreach (byte byteValue in Value)
			{
				stringBuilder.AppendFormat("{0:x2}", byteValue);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Inverse of ByteArrayToThumbPrintString. Each pair of hex characters becomes one byte,
		/// and either letter case parses. An odd-length string throws, because the last Substring
		/// asks for two characters where only one remains. Separators such as spaces cause a parse
		/// failure.
		/// </summary>
		public byte[] ThumbprintStringToByteArray(string Thumbprint)
		{
			byte[] bytes = new byte[Thumbprint.Length / 2];
			for (int i = 0; i < Thumbprint.Length; i += 2)
			{
				bytes[i / 2] = byte.Parse(Thumbprint.Substring(i, 2), NumberStyles.HexNumber);
			}
			return bytes;
		}

		/// <summary>
		/// Publishes the result as VALID_DB_NAME: "1" when the name passes, and an empty value
		/// otherwise. An exception is also treated as invalid, so an installer condition on the
		/// property never sees a stale "1".
		/// </summary>
		public void ValidateDatabaseName(string DbName)
		{
			try
			{
				if (Util.ValidateDatabaseName(DbName, false))
				{
					msi.SetProperty("VALID_DB_NAME", "1");
				}
				else
				{
					msi.SetProperty("VALID_DB_NAME", "");
				}
			}
			catch (Exception ex)
			{
				msi.Log("Exception: {0}", ex.Message);
				msi.SetProperty("VALID_DB_NAME", "");
			}
		}

		/// <summary>
		/// Sets PROXY_FARM_DB_VALID to the database's SchemaVersion when the database is usable for
		/// this component, and to "" otherwise. The reason goes into GenericErrorMessage.
		/// </summary>
		public void ValidateFarmDatabase(PrxDbConnectionInfo DbConnectionInfo, string ComponentType)
		{
			string curValue = "";
			FarmDbInfo db = null;
			try
			{
				db = new FarmDbInfo(DbConnectionInfo);
				curValue = db.GetConfigItem("SchemaVersion");
			}
			catch(Exception ex)
			{
				// When the connection or read fails, the method returns before PROXY_FARM_DB_VALID
				// is written, so that property keeps whatever value it had.
				msi.ReportDiagnostic("Exception", string.Format("{0}", ex.ToString()));
				msi.ShowErrorDialog(MessageBoxFlags.MB_OK, string.Format("Error while attempting to validate the Gateway database: {0}", ex.Message));
				msi.Log("Failed to retrieve farm database version: {0}", ex.Message);
				msi.SetProperty("GenericErrorMessage", string.Format("Database validation error: {0} ({1})", ex.Message, ex.HResult));

				return;
			}
			try
			{
				// An empty SchemaVersion means the database was reached but is not a farm
				// database.
				if (curValue == "")
				{
					msi.SetProperty("GenericErrorMessage", msi.GetProperty("PROXY_EMSG_INVALID_DATABASE"));
				}
				else if (IsComponentInstanceAlreadyInstalled(db, ComponentType))
				{
					msi.SetProperty("GenericErrorMessage", msi.GetProperty("PROXY_EMSG_FOUND_ANOTHER_INSTANCE", raw: true));
					// Clearing the version marks the database invalid even though it has a schema,
					// because another instance of this component is already registered in it.
					curValue = "";
				}
			}
			catch (Exception ex2)
			{
				msi.ReportDiagnostic("Exception", string.Format("{0}", ex2.ToString()));
				msi.SetProperty("GenericErrorMessage", string.Format("{0} (encountered error : {1})", msi.GetProperty("PROXY_EMSG_INVALID_DATABASE"), ex2.Message));
				curValue = "";
			}
			msi.Log("Farm database version: {0}", curValue);
			msi.SetProperty("PROXY_FARM_DB_VALID", curValue);
		}

		/// <summary>
		/// Uninstall-time check. Unlike the install check it never blocks silently. Every problem
		/// shows an OK/Cancel dialog: Cancel (2) throws OperationCanceledException to stop the
		/// removal, and OK returns without setting PROXY_FARM_DB_VALID.
		/// </summary>
		public void ValidateFarmDatabaseOnUninstall(PrxDbConnectionInfo DbConnectionInfo)
		{
			string schemaVersion = "";
			try
			{
				schemaVersion = new FarmDbInfo(DbConnectionInfo).GetConfigItem("SchemaVersion");
			}
			catch (Exception ex)
			{
				msi.ReportDiagnostic("Exception", string.Format("{0}", ex.ToString()));
				msi.Log(ex);
				if (msi.ShowErrorDialog(MessageBoxFlags.MB_OKCANCEL, string.Format("Error while attempting to validate the Gateway database: {0}\r\n\r\nThis can happen if the current user does not have proper rights to the database.\r\n\r\nClick OK to continue removing the software, leaving the product entry in the Gateway database.\r\n\r\nClick Cancel to abort.", ex.Message)) == 2)
				{
					throw new OperationCanceledException();
				}
				return;
			}
			string errorMessage = "";
			// Only the property read can throw here. If it does, the same invalid-database message
			// is used.
			try
			{
				if (schemaVersion == "")
				{
					errorMessage = msi.GetProperty("PROXY_EMSG_INVALID_DATABASE");
				}
			}
			catch (Exception ex2)
			{
				msi.Log(ex2);
				errorMessage = msi.GetProperty("PROXY_EMSG_INVALID_DATABASE");
			}
			if (errorMessage != "")
			{
				msi.ReportDiagnostic("{0}", errorMessage);
				msi.Log(errorMessage);
				if (msi.ShowErrorDialog(MessageBoxFlags.MB_OKCANCEL, string.Format("{0}\r\n\r\nClick OK to continue removing the software. This will leave the product entry in the database.\r\n\r\nClick Cancel to abort.", errorMessage)) == 2)
				{
					throw new OperationCanceledException();
				}
				return;
			}
			msi.Log("Farm database version: {0}", schemaVersion);
			msi.SetProperty("PROXY_FARM_DB_VALID", schemaVersion);
		}

		/// <summary>
		/// Stores the detected SQL Server Management Objects version in MS_SQL_SMO_VERSION. On
		/// failure it only logs, so the property stays unset.
		/// </summary>
		public void CheckForSqlSmo()
		{
			try
			{
				string smoVersion = Util.VerifyValidSqlSMO();
				msi.SetProperty("MS_SQL_SMO_VERSION", smoVersion);
			}
			catch (Exception ex)
			{
				msi.Log("Failed to determine SQL Server Management Objects version: {0}", ex.Message);
			}
		}

		/// <summary>
		/// An empty IISVersion means IIS was not detected, and the check is skipped.
		/// </summary>
		public void ValidateWebServerRequirements(string IISVersion)
		{
			if (IISVersion == "")
			{
				msi.Log("IIS not found, skipping IIS component check");
				return;
			}
			try
			{
				msi.Log("Creating IIS configuration object {0}", IISVersion);
				IISCfg iisCfg = IISCfg.CreateInstance(msi, IISVersion);
				List<string> missingComponents;
				// The missing components are joined with ", " into MISSING_IIS_COMPONENTS. The
				// property is left untouched when none are missing or when no IISCfg could be
				// created.
				if (iisCfg != null && !iisCfg.VerifyRequiredComponents(out missingComponents))
				{
					msi.SetProperty("MISSING_IIS_COMPONENTS", string.Join(", ", missingComponents.ToArray()));
				}
			}
			catch (Exception ex)
			{
				// OK (1) ignores the error. Any other answer logs it and rethrows, which aborts.
				if (msi.ShowErrorDialog(MessageBoxFlags.MB_OKCANCEL, "Error while verifying installed IIS components. Click OK to continue, or CANCEL to abort the installation") == 1)
				{
					return;
				}
				msi.Log(ex.Message);
				throw ex;
			}
		}

		/// <summary>
		/// Compares the farm database's compatible schema version for the current product's
		/// component with the version this installer expects. Any mismatch or access error is
		/// reported through CHECK_COMPAT_DB_ERROR rather than thrown.
		/// </summary>
		public void CheckCompatibleDatabase(PrxDbConnectionInfo DbConnectionInfo)
		{
			string currentProduct = msi.GetProperty("CURRENTPRODUCT", raw: false);
			int expectedVersion = 0;
			ComponentType componentType = ComponentType.Gateway;
			if (currentProduct == PRODUCT_GATEWAY)
			{
				expectedVersion = 1004155;
				componentType = ComponentType.Gateway;
			}
			else if (currentProduct == PRODUCT_WEBCONSOLE)
			{
				expectedVersion = 1004108;
				componentType = ComponentType.WebConsole;
			}
			else if (currentProduct == PRODUCT_PIM)
			{
				expectedVersion = 1003978;
				componentType = ComponentType.IdentityManager;
			}
			// Products other than Gateway, Web Console and PIM keep expectedVersion at 0, so no
			// check is made for them.
			if (expectedVersion != 0)
			{
				try
				{
					string errorMessage = "";
					int componentCompatibleVersion = new FarmDbInfo(DbConnectionInfo).GetComponentCompatibleVersion(componentType);
					if (componentCompatibleVersion != expectedVersion)
					{
						// A larger database value means the installer is older than the database.
						// For example, Gateway expects 1004155, so a database value of 1004200
						// asks for a newer installer, and 1004100 asks for a database upgrade.
						if (componentCompatibleVersion > expectedVersion)
						{
							errorMessage = string.Format("Please install with a newer version of {0}. This version expects database schema version '{1}'. The current database compatibility schema version is '{2}'", currentProduct, expectedVersion, componentCompatibleVersion);
						}
						else
						{
							errorMessage = string.Format("The database must be upgraded before this software is installed. This version expects database schema version '{1}'. The current database compatibility schema version is '{2}'", currentProduct, expectedVersion, componentCompatibleVersion);
						}
						if (errorMessage != null)
						{
							throw new Exception(errorMessage);
						}
					}
				}
				catch (ProxySqlLoginFailed ex)
				{
					msi.SetProperty("CHECK_COMPAT_DB_ERROR", string.Format("The logged in user does not have access to the database. This usually means a different user account performed the original installation. Try running the installation elevated (e.g. 'Run as administrator') or using a different user account which has access to the database. Error details:\r\n\r\n{0}", ex.Message));
				}
				catch (Exception ex)
				{
					msi.SetProperty("CHECK_COMPAT_DB_ERROR", ex.Message);
				}
			}
		}

		/// <summary>
		/// Reads the existing Web Console HTTPS site name and ports from its registry configuration
		/// into PROXY_WC_SITE_NAME and PROXY_WC_SITE_PORT. Ports are comma-joined, the same form
		/// UpdateWebSiteToHttps parses. A failure is only logged.
		/// </summary>
		public void FindExistingWebConsoleWebSite(string IISVersion)
		{
			try
			{
				ServerProductConfiguration serverProductConfiguration = new ServerProductConfiguration(REGKEY_SOFTWARE_PROXYV10_HKLM + "\\" + PROXYV10_WC_REG_PATH, openForWrite: true);
				string secureSiteName = serverProductConfiguration.SecureSiteName;
				string sitePorts = UtilExt.ToCommaDelimitedString(serverProductConfiguration.SecureSitePort);
				msi.SetProperty("PROXY_WC_SITE_NAME", secureSiteName);
				msi.SetProperty("PROXY_WC_SITE_PORT", sitePorts);
			}
			catch (Exception ex)
			{
				msi.Log("FindExistingWebConsole wc search failure: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Reads the existing Identity Manager site directly from the registry with read-only
		/// rights. Both properties are set only when the name value and the port value are both
		/// present.
		/// </summary>
		public void FindExistingIdentityManagerWebSite()
		{
			try
			{
				RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey(REGKEY_SOFTWARE_PROXYV10_HKLM, RegistryKeyPermissionCheck.Default, RegistryRights.ExecuteKey);
				if (softwareKey != null)
				{
					RegistryKey productKey = softwareKey.OpenSubKey(PROXYV10_PIM_REG_PATH, RegistryKeyPermissionCheck.Default, RegistryRights.ExecuteKey);
					if (productKey != null)
					{
						object siteName = productKey.GetValue("SecureSiteName");
						object sitePort = productKey.GetValue("SecureSitePort");
						if (siteName != null && sitePort != null)
						{
							// The casts require both values to be stored as strings. Any other
							// registry type throws, and the catch below logs it.
							msi.SetProperty("PROXY_PIM_SITE_NAME", (string)siteName);
							msi.SetProperty("PROXY_PIM_SITE_PORT", (string)sitePort);
						}
						productKey.Close();
					}
					softwareKey.Close();
				}
			}
			catch (Exception ex)
			{
				msi.Log("FindExistingIdentityManager search failure: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Looks up the site's id by name, repoints its physical path, and then assigns NewPool to
		/// the site's root application "/". Errors propagate to the caller.
		/// </summary>
		public void ConfigureWebSitePathAndRootAppPool(string IISVersion, string WebSiteName, string NewPath, string NewPool)
		{
			IISCfg iisCfg = IISCfg.CreateInstance(msi, IISVersion);
			long siteId = iisCfg.FindWebSiteId(WebSiteName);
			iisCfg.SetWebSitePath(siteId, NewPath);
			iisCfg.ConfigureWebApplicationAppPool(WebSiteName, "/", NewPool);
		}

		public void DeleteWebSite(string IISVersion, string WebSiteName)
		{
			IISCfg iisCfg = IISCfg.CreateInstance(msi, IISVersion);
			long siteId = iisCfg.FindWebSiteId(WebSiteName);
			iisCfg.DeleteWebSite(siteId);
		}

		public bool IsIdentityManagerPresent()
		{
			return true;
		}

		public bool IsWebConsolePresent()
		{
			return true;
		}

		/// <summary>
		/// Returns, through the out parameters, the name and ports of the IIS site whose physical
		/// path matches PhysicalPath.
		/// </summary>
		public void FindExistingWebSiteByPhysicalPath(string IISVersion, string PhysicalPath, out string WebSiteName, out List<long> WebSitePorts)
		{
			IISCfg.CreateInstance(msi, IISVersion).FindWebSiteWithPhysicalPath(PhysicalPath, out WebSiteName, out WebSitePorts);
		}

		public void RemoveWebSitePortBinding(string IISVersion, string WebSiteName, string WebSiteProtocol, int WebSitePort)
		{
			IISCfg.CreateInstance(msi, IISVersion).RemoveWebSitePortBinding(WebSiteName, WebSiteProtocol, WebSitePort);
		}

		/// <summary>
		/// Writes this server's address into the farm database settings for the current product,
		/// filling only settings that are still empty so that existing values are never
		/// overwritten. The FQDN falls back to the machine's own FQDN, and the port to 443 when no
		/// site port is known. Errors are shown and logged, not rethrown.
		/// </summary>
		public void UpdateFQDNEntry(string CurrentProduct, string PreferredFQDN, PrxDbConnectionInfo DbConnectionInfo, List<long> WebSitePorts)
		{
			try
			{
				msi.Log("UpdateFQDNEntry");
				string fqdn = PreferredFQDN;
				if (fqdn == "")
				{
					fqdn = HelperUtils.GetMachineFQDN();
				}
				msi.Log("UpdateFQDNEntry: fqdn={0}", fqdn);
				long port = 443L;
				if (WebSitePorts.Count > 0)
				{
					port = WebSitePorts[0];
				}
				string internalSettingName = "";
				string externalSettingName = "";
				string settingValue = "";
				FarmDbInfo db = new FarmDbInfo(DbConnectionInfo);
				if (CurrentProduct == PRODUCT_GATEWAY)
				{
					internalSettingName = "GatewaySpecifierInternal";
					externalSettingName = "GatewaySpecifierExternal";
					// The Gateway settings hold the bare FQDN, not a URL.
					settingValue = fqdn;
				}
				else if (CurrentProduct == PRODUCT_WEBCONSOLE)
				{
					internalSettingName = "WebConsoleRootInternal";
					externalSettingName = "WebConsoleRootExternal";
					settingValue = ((port == 443) ? string.Format("https://{0}/", fqdn) : string.Format("https://{0}:{1}/", fqdn, port));
				}
				else if (CurrentProduct == PRODUCT_PIM)
				{
					internalSettingName = "IdentityManagerRoot";
					// Identity Manager has no external setting. The empty name skips the second
					// lookup below.
					externalSettingName = "";
					settingValue = string.Format("https://{0}/", fqdn);
					settingValue = ((port == 443) ? string.Format("https://{0}/pim/", fqdn) : string.Format("https://{0}:{1}/pim/", fqdn, port));
				}
				// Web Console and Identity Manager values are stored as PIM settings; every other
				// product uses Gateway settings.
				if (CurrentProduct == PRODUCT_PIM || CurrentProduct == PRODUCT_WEBCONSOLE)
				{
					string currentValue = db.GetPIMSetting(internalSettingName);
					msi.Log("UpdateFQDNEntry: Current int value='{0}' (type={1})", currentValue, currentValue.GetType().ToString());
					if (currentValue == "")
					{
						msi.Log("UpdateFQDNEntry: Setting int {0}={1}", internalSettingName, settingValue);
						db.SetPIMSetting(internalSettingName, settingValue);
					}
					if (externalSettingName != "")
					{
						currentValue = db.GetPIMSetting(externalSettingName);
						msi.Log("UpdateFQDNEntry: Current ext value='{0}' (type={1})", currentValue, currentValue.GetType().ToString());
						if (currentValue == "")
						{
							msi.Log("UpdateFQDNEntry: Setting {0}={1}", externalSettingName, settingValue);
							db.SetPIMSetting(externalSettingName, settingValue);
						}
					}
				}
				else
				{
					string currentValue = db.GetGatewaySetting(internalSettingName);
					msi.Log("UpdateFQDNEntry: Current int value='{0}' (type={1})", currentValue, currentValue.GetType().ToString());
					if (currentValue == "")
					{
						msi.Log("UpdateFQDNEntry: Setting int {0}={1}", internalSettingName, settingValue);
						db.SetGatewaySetting(internalSettingName, settingValue);
					}
					currentValue = db.GetGatewaySetting(externalSettingName);
					msi.Log("UpdateFQDNEntry: Current ext value='{0}' (type={1})", currentValue, currentValue.GetType().ToString());
					if (currentValue == "")
					{
						msi.Log("UpdateFQDNEntry: Setting {0}={1}", externalSettingName, settingValue);
						db.SetGatewaySetting(externalSettingName, settingValue);
					}
				}
			}
			catch (Exception ex)
			{
				msi.ReportDiagnostic("Exception", string.Format("{0}", ex.ToString()));
				msi.ShowErrorDialog(MessageBoxFlags.MB_OK, string.Format("Error while attempting to write settings to the Gateway database: {0}", ex.Message));
				msi.Log("Failed to write gateway settings: {0}", ex.Message);
				msi.Log(ex);
			}
		}

		/// <summary>
		/// Stores the on-demand application access mode in the farm database. CustomURL defaults to
		/// "", for modes that need no URL. Errors are shown and logged, not rethrown.
		/// </summary>
		public void SetOnDemandApplicationAccess(PrxDbConnectionInfo DbConnectionInfo, OnDemandApplicationAccessType OnDemandAccess, string CustomURL = "")
		{
			try
			{
				msi.Log("SetOnDemandApplicationAccess: {0} {1}", OnDemandAccess, CustomURL);
				new FarmDbInfo(DbConnectionInfo).SetOnDemandAccessMode(OnDemandAccess, CustomURL);
			}
			catch (Exception ex)
			{
				msi.ReportDiagnostic("Exception", string.Format("{0}", ex.ToString()));
				msi.ShowErrorDialog(MessageBoxFlags.MB_OK, string.Format("Error while attempting to write settings to the Gateway database: {0}", ex.Message));
				msi.Log("Failed to write gateway settings: {0}", ex.Message);
				msi.Log(ex);
			}
		}

		/// <summary>
		/// The out parameters are set to "" and null before the read, so on a failure the caller
		/// gets those defaults instead of an exception.
		/// </summary>
		public void LoadSecureSiteParams(string SubKey, out string WebSiteName, out List<long> WebSitePorts)
		{
			msi.Log("{0}", SubKey);
			WebSiteName = "";
			WebSitePorts = null;
			try
			{
				ServerProductConfiguration serverProductConfiguration = new ServerProductConfiguration(SubKey, openForWrite: true);
				WebSiteName = serverProductConfiguration.SecureSiteName;
				WebSitePorts = serverProductConfiguration.SecureSitePort;
				msi.Log("{0}", WebSiteName);
			}
			catch (Exception ex)
			{
				msi.Log("Failed to load configuration: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Writes the site name, ports and app pool to the product's registry configuration.
		/// Failures are logged only, so the step never aborts.
		/// </summary>
		public void SaveSecureSiteParams(string SubKey, string WebSiteName, List<long> WebSitePorts, string AppPool)
		{
			try
			{
				ServerProductConfiguration serverProductConfiguration = new ServerProductConfiguration(SubKey, openForWrite: false);
				serverProductConfiguration.SecureSiteName = WebSiteName;
				serverProductConfiguration.SecureSitePort = WebSitePorts;
				serverProductConfiguration.SecureSiteAppPool = AppPool;
			}
			catch (Exception)
			{
				msi.Log("Failed to save configuration");
			}
		}

		/// <summary>
		/// Registers this machine as an installed component in the farm database. The record is
		/// keyed by the workstation id and also stores the current Windows user, the local install
		/// time, the service account and the machine FQDN. Both phases show a dialog and rethrow on
		/// failure.
		/// </summary>
		public void SetDbComponentEntry(PrxDbConnectionInfo DbConnectionInfo, string Version, string ComponentType, string ProductName, string account)
		{
			Guid workstationId;
			try
			{
				msi.Log("Getting workstation id");
				ProxyWorkstationId proxyWorkstationId = new ProxyWorkstationId();
				workstationId = proxyWorkstationId.GetWorkstationId(true);
				msi.Log("Workstation Guid: {0}", workstationId.ToString());
			}
			catch (Exception ex)
			{
				msi.ShowErrorDialog(MessageBoxFlags.MB_OK, "Error while attempting to read installed component information: {0}", ex.Message);
				msi.Log("Failed to read the component table: {0}", ex.Message);
				throw ex;
			}
			try
			{
				FarmDbInfo db = new FarmDbInfo(DbConnectionInfo);
				PrxComponent prxComponent = new PrxComponent();
				// ComponentType arrives as a numeric string and is parsed here, so a non-numeric
				// value fails in this phase.
				prxComponent.ComponentType = int.Parse(ComponentType);
				prxComponent.InstalledBy = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
				prxComponent.InstalledDate = DateTime.Now;
				// A null account is stored as "".
				prxComponent.RunAs = ((account == null) ? "" : account);
				prxComponent.ServerName = HelperUtils.GetMachineFQDN();
				prxComponent.Version = Version;
				prxComponent.WorkstationId = workstationId;
				db.SetComponentTable(prxComponent);
			}
			catch (Exception ex2)
			{
				msi.ShowErrorDialog(MessageBoxFlags.MB_OK, string.Format("Error while attempting to write to the Gateway database: {0}", ex2.Message));
				msi.Log("Failed to set the component table: {0}", ex2.Message);
				throw ex2;
			}
		}

		/// <summary>
		/// Deletes this workstation's record for the given component type. Errors are shown and
		/// logged but not rethrown, so removal continues.
		/// </summary>
		public void RemoveDbComponentEntry(PrxDbConnectionInfo DbConnectionInfo, string ComponentType)
		{
			try
			{
				msi.Log("Getting workstation id");
				ProxyWorkstationId proxyWorkstationId = new ProxyWorkstationId();
				Guid workstationId = proxyWorkstationId.GetWorkstationId(true);
				msi.Log("Workstation Guid: {0}", workstationId.ToString());
				msi.Log("Removing component");
				new FarmDbInfo(DbConnectionInfo).DeleteComponent(workstationId, int.Parse(ComponentType));
			}
			catch (Exception ex)
			{
				msi.ShowErrorDialog(MessageBoxFlags.MB_OK, string.Format("Error while attempting to remove installed component information: {0}", ex.Message));
				msi.Log("Failed to read the component table: {0}", ex.Message);
			}
		}

		public void CreateOrUpdateAppPool(string CurrentProduct, string AppPoolName, string IISVersion, string Username, string Password)
		{
			msi.Log("Creating IIS configuration object {0}", IISVersion);
			// Pools are created without the .NET 4 runtime. Integrated pipeline mode is turned on
			// only for PIM.
			IISCfg.CreateInstance(msi, IISVersion).CreateOrUpdateAppPool(AppPoolName, managedRuntime4: false, Username, Password, managedPipeline_IntegratedMode: (CurrentProduct == PRODUCT_PIM));
		}

		public void ConfigureWebApplicationAppPool(string WebSiteName, string WebApplicationName, string AppPoolName, string IISVersion)
		{
			msi.Log("Creating IIS configuration object {0}", IISVersion);
			IISCfg.CreateInstance(msi, IISVersion).ConfigureWebApplicationAppPool(WebSiteName, WebApplicationName, AppPoolName);
		}

		public void RemoveAppPool(string AppPoolName, string IISVersion)
		{
			msi.Log("Creating IIS configuration object {0}", IISVersion);
			IISCfg.CreateInstance(msi, IISVersion).RemoveAppPool(AppPoolName);
		}

		/// <summary>
		/// Requests the Identity Manager root URL that UpdateFQDNEntry stored, which forces the
		/// site to respond. Any failure propagates to the caller.
		/// </summary>
		public void PingIdentityManager(PrxDbConnectionInfo DbConnectionInfo)
		{
			msi.Log("PingIdentityManager");
			string url = new FarmDbInfo(DbConnectionInfo).GetPIMSetting("IdentityManagerRoot");
			PingWebSite(url);
		}

		/// <summary>
		/// Same as PingIdentityManager, using the internal Web Console root.
		/// </summary>
		public void PingWebConsole(PrxDbConnectionInfo DbConnectionInfo)
		{
			msi.Log("PingWebConsole");
			string url = new FarmDbInfo(DbConnectionInfo).GetPIMSetting("WebConsoleRootInternal");
			PingWebSite(url);
		}

		/// <summary>
		/// Checks the database permissions for the account and grants them if needed. A
		/// login-not-found error is replaced by an exception that explains common domain causes.
		/// That new exception is not caught by the general catch below, because sibling catch
		/// clauses do not catch each other's throws.
		/// </summary>
		public void CheckGrantUserDbPermissions(PrxDbConnectionInfo DbConnectionInfo, string AccountToGrant, string AccountToGrantPassword)
		{
			try
			{
				Util.CheckGrantUserDbPermissionsNoSMO(DbConnectionInfo, AccountToGrant, AccountToGrantPassword);
			}
			catch (ProxySqlLoginNotFoundException ex)
			{
				throw new Exception(string.Format("The database server does not have access to the user account {0}. Common causes are using a machine-local account when SQL Server is on a different machine; having this server or the SQL Server not be domain joined; or there being no domain relationship shared between the machines for this account. Error details:\r\n\r\n{1}", AccountToGrant, ex.Message));
			}
			catch (Exception ex)
			{
				msi.Log("Exception: {0} {1}", ex.Message, ex.GetType().ToString());
				if (ex.InnerException != null)
				{
					msi.Log("Inner exception: {0} {1}", ex.InnerException.Message, ex.InnerException.GetType().ToString());
				}
				throw ex;
			}
		}

		public string UserIdentity2SamAccountName(string userIdentity, string userPassword)
		{
			try
			{
				return Util.UserIdentity2SamAccountName(userIdentity, userPassword);
			}
			catch (Exception ex)
			{
				msi.Log("Exception: {0} {1}", ex.Message, ex.GetType().ToString());
				if (ex.InnerException != null)
				{
					msi.Log("Inner exception: {0} {1}", ex.InnerException.Message, ex.InnerException.GetType().ToString());
				}
				throw new Exception(string.Format("Failed to convert User Principal Name {0} to SamAccountName (pre Windows 2000 format) e.g. 'domain\\user'. Error details:\r\n\r\n{1}", userIdentity, ex.Message));
			}
		}

		/// <summary>
		/// Fetches the URL and logs the whole response body. Failures to connect throw out of
		/// OpenRead, not into the else branches.
		/// </summary>
		private void PingWebSite(string URL)
		{
			WebClient webClient = new WebClient();

			msi.Log("PingWebSite - opening {0}", URL);
			Stream stream = webClient.OpenRead(URL);
			if (stream != null)
			{
				// The 60000 ms (60 second) timeout is set after OpenRead, so it limits only the
				// reading of the response body.
				stream.ReadTimeout = 60000;
				StreamReader streamReader = new StreamReader(stream);
				if (streamReader != null)
				{
					string content = streamReader.ReadToEnd();
					msi.Log("PingWebSite - read: {0}", content);
				}
				else
				{
					msi.Log("PingWebSite - failed to get reader");
				}
			}
			else
			{
				msi.Log("PingWebSite - failed to open");
			}
			msi.Log("PingWebSite done");
		}

		/// <summary>
		/// Returns true when the farm database already holds registrations of this component type
		/// that belong to another machine. It returns false when PROXY_WORKSTATION_ID is empty,
		/// because components then stays null.
		/// </summary>
		private bool IsComponentInstanceAlreadyInstalled(FarmDbInfo Db, string ComponentType)
		{
			List<PrxComponent> components = null;
			PrxComponent thisComponent = null;
			try
			{
				msi.Log("Getting workstation id");
				string workstationIdProperty = msi.GetProperty("PROXY_WORKSTATION_ID");
				if (workstationIdProperty != "")
				{
					// The property value may carry a "w=" prefix, which is stripped before the
					// GUID is parsed.
					Guid workstationId = new Guid(workstationIdProperty.Replace("w=", ""));
					msi.ReportDiagnostic("Workstation ID", "Workstation Guid: {0}", workstationId.ToString());
					msi.Log("Gathering component information");
					int componentTypeId = int.Parse(ComponentType);
					components = Db.GetComponentTable(componentTypeId);
					foreach (PrxComponent component in components)
					{
						msi.ReportDiagnostic("Workstation ID", "Found component: {0} {1} {2}", component.WorkstationId.ToString(), component.ServerName, component.Version);
						if (component.WorkstationId == workstationId)
						{
							msi.ReportDiagnostic("Workstation ID", "Found THIS component");
							thisComponent = component;
						}
					}
				}
			}
			catch (Exception ex)
			{
				msi.ReportDiagnostic("Workstation ID", "Failed to read the component table: {0}", ex.Message);
				msi.Log("Failed to read the component table: {0}", ex.Message);
				throw ex;
			}
			// Rows [B] with this machine A give true, because other rows exist and none is this
			// machine. Rows [A] give false. Rows [A, B] give true, because the count is not 1. An
			// empty table gives false.
			if (components != null && ((thisComponent == null && components.Count > 0) || (thisComponent != null && components.Count != 1)))
			{
				return true;
			}
			return false;
		}
	}
}
