/*
 * Tests CommonHelper's farm-database jobs against a SQLite farm database that FarmDb.Create makes
 * afresh for each test. xUnit builds a new class instance per test, so no test sees another's
 * rows. Results are read back with FarmDb.Sql or FarmDbInfo, and through the properties, dialogs
 * and log lines TestMsi records. The jobs covered include validating the database and its version,
 * writing FQDN, protocol and component entries, pinging the web sites, and checking database names
 * and the SQL SMO registry entry.
 */
using Microsoft.Win32;
using ProxyDbHelper;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ProxyHelperManaged.Tests
{
	public class DatabaseTests
	{
		private TestMsi msi = new TestMsi();

		private PrxDbConnectionInfo db = FarmDb.Create();

		[Fact]
		public void ValidateFarmDatabase()
		{
			new CommonHelper(msi).ValidateFarmDatabase(db, "2");
			Assert.Equal("1004155", msi.Properties["PROXY_FARM_DB_VALID"]);

			// A component row of type 2 from another server, with a workstation id other than the
			// one in PROXY_WORKSTATION_ID, makes the second validation fail: the valid flag is set
			// empty and GenericErrorMessage takes the PROXY_EMSG_FOUND_ANOTHER_INSTANCE text.
			new FarmDbInfo(db).SetComponentTable(new PrxComponent { ComponentType = 2, InstalledBy = "u", InstalledDate = DateTime.Now, RunAs = "", ServerName = "other", Version = "1", WorkstationId = Guid.NewGuid() });
			msi.Properties["PROXY_WORKSTATION_ID"] = "w=" + Guid.NewGuid();
			msi.Properties["PROXY_EMSG_FOUND_ANOTHER_INSTANCE"] = "Another instance";
			new CommonHelper(msi).ValidateFarmDatabase(db, "2");
			Assert.Equal("", msi.Properties["PROXY_FARM_DB_VALID"]);
			Assert.Equal("Another instance", msi.Properties["GenericErrorMessage"]);
		}

		[Fact]
		public void ValidateFarmDatabaseWithoutTablesShowsError()
		{
			// A database without tables ends in one dialog, and the valid flag is never set, not
			// even to an empty value.
			new CommonHelper(msi).ValidateFarmDatabase(FarmDb.Create(empty: true), "2");
			Assert.Single(msi.Dialogs);
			Assert.False(msi.Properties.ContainsKey("PROXY_FARM_DB_VALID"));
		}

		[Fact]
		public void ValidateFarmDatabaseOnUninstallCancelThrows()
		{
			// Emptying Config makes the database invalid. With every dialog answered with 2, the
			// call throws OperationCanceledException, and the dialog carries the
			// PROXY_EMSG_INVALID_DATABASE text.
			FarmDb.Sql(db, "DELETE FROM Config");
			msi.Properties["PROXY_EMSG_INVALID_DATABASE"] = "Not a farm database";
			msi.DialogAnswer = 2;
			Assert.Throws<OperationCanceledException>(() => new CommonHelper(msi).ValidateFarmDatabaseOnUninstall(db));
			Assert.Contains("Not a farm database", msi.Dialogs[0]);
		}

		[Fact]
		public void CheckCompatibleDatabase()
		{
			// CURRENTPRODUCT picks the Web Console; the UPDATEs below change only the rows with
			// ComponentType 2. The seeded database gives no error. Raising CompatibleVersion to
			// 1004109 asks for a newer Web Console, and lowering it to 1004107 asks for a database
			// upgrade.
			msi.Properties["CURRENTPRODUCT"] = CommonHelper.PRODUCT_WEBCONSOLE;
			new CommonHelper(msi).CheckCompatibleDatabase(db);
			Assert.False(msi.Properties.ContainsKey("CHECK_COMPAT_DB_ERROR"));

			FarmDb.Sql(db, "UPDATE ComponentCompatibility SET CompatibleVersion = 1004109 WHERE ComponentType = 2");
			new CommonHelper(msi).CheckCompatibleDatabase(db);
			Assert.StartsWith("Please install with a newer version of Web Console", msi.Properties["CHECK_COMPAT_DB_ERROR"]);

			FarmDb.Sql(db, "UPDATE ComponentCompatibility SET CompatibleVersion = 1004107 WHERE ComponentType = 2");
			new CommonHelper(msi).CheckCompatibleDatabase(db);
			Assert.StartsWith("The database must be upgraded", msi.Properties["CHECK_COMPAT_DB_ERROR"]);
		}

		[Fact]
		public void UpdateFQDNEntry()
		{
			CommonHelper helper = new CommonHelper(msi);
			FarmDbInfo farmDb = new FarmDbInfo(db);
			// This external root is preset to show that a Web Console update leaves it alone and
			// changes only the internal root.
			farmDb.SetPIMSetting("WebConsoleRootExternal", "https://kept/");
			helper.UpdateFQDNEntry(CommonHelper.PRODUCT_GATEWAY, "gw.example.test", db, new List<long>());
			helper.UpdateFQDNEntry(CommonHelper.PRODUCT_WEBCONSOLE, "wc.example.test", db, new List<long> { 8443 });
			helper.UpdateFQDNEntry(CommonHelper.PRODUCT_PIM, "pim.example.test", db, new List<long> { 443 });
			Assert.Equal("gw.example.test", farmDb.GetGatewaySetting("GatewaySpecifierInternal"));
			Assert.Equal("gw.example.test", farmDb.GetGatewaySetting("GatewaySpecifierExternal"));
			Assert.Equal("https://wc.example.test:8443/", farmDb.GetPIMSetting("WebConsoleRootInternal"));
			Assert.Equal("https://kept/", farmDb.GetPIMSetting("WebConsoleRootExternal"));
			Assert.Equal("https://pim.example.test/pim/", farmDb.GetPIMSetting("IdentityManagerRoot"));
			Assert.Empty(msi.Dialogs);
		}

		[Fact]
		public void ConfigureGatewaySSLProtocolAndOnDemandAccess()
		{
			CommonHelper helper = new CommonHelper(msi);
			helper.ConfigureGatewaySSLProtocol(8443, true, db);
			// Port 0 does not overwrite the stored 8443, but false does disable SSL. SQLite hands
			// the port back as a long.
			helper.ConfigureGatewaySSLProtocol(0, false, db);
			Assert.Equal(8443L, FarmDb.Sql(db, "SELECT Port FROM GatewayProtocols WHERE Protocol = 'SSL'"));
			Assert.Equal(false, FarmDb.Sql(db, "SELECT Enabled FROM GatewayProtocols WHERE Protocol = 'SSL'"));

			// The access mode is stored under its enum name, next to the custom URL.
			helper.SetOnDemandApplicationAccess(db, OnDemandApplicationAccessType.CustomURL, "https://apps.example.test/");
			Assert.Equal("CustomURL", new FarmDbInfo(db).GetGatewaySetting("OnDemandAccessMode"));
			Assert.Equal("https://apps.example.test/", new FarmDbInfo(db).GetGatewaySetting("OnDemandCustomURL"));
			Assert.Empty(msi.Dialogs);
		}

		[Fact]
		public void SetThenRemoveDbComponentEntry()
		{
			CommonHelper helper = new CommonHelper(msi);
			// The new component row records this machine's FQDN, the current Windows user, the
			// given version and the workstation id from ProxyWorkstationId.
			helper.SetDbComponentEntry(db, "10.4", "1", CommonHelper.PRODUCT_GATEWAY, null);
			PrxComponent component = Assert.Single(new FarmDbInfo(db).GetComponentTable(1));
			Assert.Equal(HelperUtils.GetMachineFQDN(), component.ServerName);
			Assert.Equal(System.Security.Principal.WindowsIdentity.GetCurrent().Name, component.InstalledBy);
			Assert.Equal("10.4", component.Version);
			Assert.Equal(new ProxyWorkstationId().GetWorkstationId(false), component.WorkstationId);

			helper.RemoveDbComponentEntry(db, "1");
			Assert.Empty(new FarmDbInfo(db).GetComponentTable(1));
			// Deletes the WorkstationId value under the common key so it does not carry over to
			// later runs.
			Registry.LocalMachine.OpenSubKey(CommonHelper.REGKEY_SOFTWARE_PROXYCOMMON_HKLM, true).DeleteValue("WorkstationId");
		}

		[Fact]
		public async Task PingWebConsoleAndIdentityManager()
		{
			using (HttpListener listener = new HttpListener())
			{
				// Both roots point at this one loopback listener and differ only in path, so the
				// logged reply shows which site was pinged.
				listener.Prefixes.Add("http://127.0.0.1:18613/");
				listener.Start();
				new FarmDbInfo(db).SetPIMSetting("WebConsoleRootInternal", "http://127.0.0.1:18613/wc/");
				new FarmDbInfo(db).SetPIMSetting("IdentityManagerRoot", "http://127.0.0.1:18613/pim/");
				foreach (Action ping in new Action[] { () => new CommonHelper(msi).PingWebConsole(db), () => new CommonHelper(msi).PingIdentityManager(db) })
				{
					// The handler is registered before ping runs, because ping waits for the
					// reply. It answers "alive " plus the request path. Awaiting it makes sure
					// each response has closed before the next ping.
					Task serve = listener.GetContextAsync().ContinueWith((Task<HttpListenerContext> context) =>
					{
						byte[] body = Encoding.UTF8.GetBytes("alive " + context.Result.Request.Url.AbsolutePath);
						context.Result.Response.OutputStream.Write(body, 0, body.Length);
						context.Result.Response.Close();
					});
					ping();
					await serve;
				}
			}
			Assert.Contains("PingWebSite - read: alive /wc/", msi.LogLines);
			Assert.Contains("PingWebSite - read: alive /pim/", msi.LogLines);
		}

		[Fact]
		public void ValidateDatabaseNameAndCheckForSqlSmo()
		{
			CommonHelper helper = new CommonHelper(msi);
			helper.ValidateDatabaseName("Farm_DB");
			Assert.Equal("1", msi.Properties["VALID_DB_NAME"]);
			// "Farm_DB" passes and sets the flag to "1"; "1 bad" fails and sets it empty.
			helper.ValidateDatabaseName("1 bad");
			Assert.Equal("", msi.Properties["VALID_DB_NAME"]);

			const string SmoKey = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\SharedManagementObjects\\CurrentVersion";
			try
			{
				// CheckForSqlSmo copies this Version value into MS_SQL_SMO_VERSION. The finally
				// block deletes the whole SQL Server subtree, and passing false keeps that from
				// throwing if the tree is already gone.
				Registry.LocalMachine.CreateSubKey(SmoKey).SetValue("Version", "16.0.1000.6");
				helper.CheckForSqlSmo();
				Assert.Equal("16.0.1000.6", msi.Properties["MS_SQL_SMO_VERSION"]);
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Microsoft SQL Server", false);
			}
		}

		[Fact]
		public void WindowsOnlyAccountJobsReportTheirErrors()
		{
			CommonHelper helper = new CommonHelper(msi);
			// The failure is logged, with a first log line starting "Exception: ", and then
			// rethrown to the caller.
			Assert.ThrowsAny<Exception>(() => helper.CheckGrantUserDbPermissions(db, "DOMAIN\\svc", ""));
			Assert.StartsWith("Exception: ", msi.LogLines[0]);
			// A DOMAIN\name comes back unchanged. A user@domain name must be converted, and a
			// failed conversion throws with a message naming it.
			Assert.Equal("DOMAIN\\svc", helper.UserIdentity2SamAccountName("DOMAIN\\svc", ""));
			Exception ex = Assert.ThrowsAny<Exception>(() => helper.UserIdentity2SamAccountName("svc@example.test", ""));
			Assert.StartsWith("Failed to convert User Principal Name svc@example.test", ex.Message);
		}
	}
}
