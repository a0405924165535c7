/*
 * Tests CommonHelper's IIS jobs against ServerManager, using a fresh temporary XML configuration
 * for each test. The constructor points IIS_CONFIG at a new file and commits one site, "Web
 * Console", with an http binding on "*:80:" over /srv/wc. Since ServerManager reads IIS_CONFIG on
 * every open and save, the helper and the asserts all use that file. Dispose deletes the file, the
 * InetStp registry key written by the component test, and the stored certificate hash.
 */
using Microsoft.Web.Administration;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ProxyHelperManaged.Tests
{
	public class IISTests : IDisposable
	{
		private const string ComponentsKey = "SOFTWARE\\Microsoft\\InetStp";

		private TestMsi msi = new TestMsi();

		private string configFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

		public IISTests()
		{
			Environment.SetEnvironmentVariable("IIS_CONFIG", configFile);
			using (ServerManager serverManager = new ServerManager())
			{
				serverManager.Sites.Add("Web Console", "http", "*:80:", "/srv/wc");
				serverManager.CommitChanges();
			}
		}

		public void Dispose()
		{
			File.Delete(configFile);
			Registry.LocalMachine.DeleteSubKeyTree(ComponentsKey, false);
			CertificateTests.DeleteStoredHash();
		}

		private static Site WebConsoleSite()
		{
			// A new ServerManager reads the file again, so it sees only what was committed.
			return new ServerManager().Sites["Web Console"];
		}

		[Fact]
		public void UpdateWebSiteToHttps()
		{
			byte[] hash = { 0xA1, 0xB2 };
			new CommonProductConfiguration(openForWrite: true).CertificateHash = hash;
			// Each port in "443,8443" gets its own https binding, "*:443:" and "*:8443:". Each
			// binding carries the stored certificate hash.
			new CommonHelper(msi).UpdateWebSiteToHttps("Web Console", "443,8443", "#10");
			List<Binding> https = WebConsoleSite().Bindings.Where((Binding b) => b.Protocol == "https").ToList();
			Assert.Equal(new string[] { "*:443:", "*:8443:" }, https.Select((Binding b) => b.BindingInformation));
			Assert.All(https, (Binding b) => Assert.Equal(hash, b.CertificateHash));
		}

		[Fact]
		public void UpdateWebSiteToHttpsBadPortAsksToContinue()
		{
			// A port that is not a number makes the helper ask once. With the default answer 1 it
			// carries on. With answer 2, the FormatException reaches the caller.
			new CommonHelper(msi).UpdateWebSiteToHttps("Web Console", "443,x", "10");
			Assert.Single(msi.Dialogs);
			msi.DialogAnswer = 2;
			Assert.Throws<FormatException>(() => new CommonHelper(msi).UpdateWebSiteToHttps("Web Console", "443,x", "10"));
		}

		[Fact]
		public void ValidateWebServerRequirements()
		{
			new CommonHelper(msi).ValidateWebServerRequirements("");
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ComponentsKey + "\\Components"))
			{
				// With all six components present at 1, nothing is reported missing.
				foreach (string component in new string[] { "StaticContent", "DefaultDocument", "ISAPIExtensions", "ISAPIFilter", "NetFxExtensibility45", "ASPNET45" })
				{
					key.SetValue(component, 1, RegistryValueKind.DWord);
				}
				new CommonHelper(msi).ValidateWebServerRequirements("10");
				Assert.False(msi.Properties.ContainsKey("MISSING_IIS_COMPONENTS"));

				// A removed value and a value of 0 both count as missing, and they are listed
				// joined by ", ".
				key.DeleteValue("ISAPIFilter");
				key.SetValue("ASPNET45", 0, RegistryValueKind.DWord);
			}
			new CommonHelper(msi).ValidateWebServerRequirements("10");
			Assert.Equal("ISAPIFilter, ASPNET45", msi.Properties["MISSING_IIS_COMPONENTS"]);
			Assert.Empty(msi.Dialogs);
		}

		[Fact]
		public void AppPools()
		{
			CommonHelper helper = new CommonHelper(msi);
			// Traced through the asserts: the PIM pool with no user gets the Integrated pipeline
			// and ApplicationPoolIdentity, while the Web Console pool with a user gets Classic,
			// runtime v2.0 and SpecificUser with that user name.
			helper.CreateOrUpdateAppPool(CommonHelper.PRODUCT_PIM, "PimPool", "10", "", "");
			helper.CreateOrUpdateAppPool(CommonHelper.PRODUCT_WEBCONSOLE, "WcPool", "10", "DOMAIN\\svc", "secret");
			helper.ConfigureWebApplicationAppPool("Web Console", "/", "WcPool", "10");
			ApplicationPoolCollection appPools = new ServerManager().ApplicationPools;
			Assert.Equal(ManagedPipelineMode.Integrated, appPools["PimPool"].ManagedPipelineMode);
			Assert.Equal(ProcessModelIdentityType.ApplicationPoolIdentity, appPools["PimPool"].ProcessModel.IdentityType);
			Assert.Equal(ManagedPipelineMode.Classic, appPools["WcPool"].ManagedPipelineMode);
			Assert.Equal("v2.0", appPools["WcPool"].ManagedRuntimeVersion);
			Assert.Equal(ProcessModelIdentityType.SpecificUser, appPools["WcPool"].ProcessModel.IdentityType);
			Assert.Equal("DOMAIN\\svc", appPools["WcPool"].ProcessModel.UserName);
			Assert.Equal("WcPool", WebConsoleSite().Applications["/"].ApplicationPoolName);

			// After removal, the name lookup on the pool collection gives null.
			helper.RemoveAppPool("PimPool", "10");
			Assert.Null(new ServerManager().ApplicationPools["PimPool"]);
		}

		[Fact]
		public void SitePathBindingsAndDeletion()
		{
			CommonHelper helper = new CommonHelper(msi);
			// The site now has bindings "*:80:", "*:443:" and "*:8443:", and its root application
			// uses WcPool.
			helper.UpdateWebSiteToHttps("Web Console", "443,8443", "10");
			helper.ConfigureWebSitePathAndRootAppPool("10", "Web Console", "/srv/new", "WcPool");
			Assert.Equal("WcPool", WebConsoleSite().Applications["/"].ApplicationPoolName);

			string webSiteName;
			List<long> webSitePorts;
			// The path matches despite the different case. Only 443 and 8443 come back, not the
			// http binding on 80.
			helper.FindExistingWebSiteByPhysicalPath("10", "/SRV/NEW", out webSiteName, out webSitePorts);
			Assert.Equal("Web Console", webSiteName);
			Assert.Equal(new List<long> { 443, 8443 }, webSitePorts);

			// Removing https 443 leaves the other bindings in their order.
			helper.RemoveWebSitePortBinding("10", "Web Console", "https", 443);
			Assert.Equal(new string[] { "*:80:", "*:8443:" }, WebConsoleSite().Bindings.Select((Binding b) => b.BindingInformation));

			helper.DeleteWebSite("10", "Web Console");
			// Once the site is deleted, the lookup gives an empty name and the site collection is
			// empty.
			helper.FindExistingWebSiteByPhysicalPath("10", "/srv/new", out webSiteName, out webSitePorts);
			Assert.Equal("", webSiteName);
			Assert.Empty(new ServerManager().Sites);
		}
	}
}
