/*
 * Tests the secure-site settings kept in the registry. Values are saved and loaded under a private
 * test key, and existing Web Console and Identity Manager sites are found from the product keys
 * and copied into installer properties. Dispose deletes all three keys, and passing false means
 * keys a test never created cause no error.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using Xunit;

namespace ProxyHelperManaged.Tests
{
	public class RegistryTests : IDisposable
	{
		private const string TestKey = "Software\\ProxyHelperManaged.Tests";

		private static readonly string WebConsoleKey = CommonHelper.REGKEY_SOFTWARE_PROXYV10_HKLM + "\\" + CommonHelper.PROXYV10_WC_REG_PATH;

		private static readonly string PimKey = CommonHelper.REGKEY_SOFTWARE_PROXYV10_HKLM + "\\" + CommonHelper.PROXYV10_PIM_REG_PATH;

		private TestMsi msi = new TestMsi();

		public void Dispose()
		{
			foreach (string key in new string[] { TestKey, WebConsoleKey, PimKey })
			{
				Registry.LocalMachine.DeleteSubKeyTree(key, false);
			}
		}

		[Fact]
		public void SaveThenLoadSecureSiteParams()
		{
			CommonHelper helper = new CommonHelper(msi);
			helper.SaveSecureSiteParams(TestKey, "Secure Site", new List<long> { 443, 8443 }, "SecurePool");
			string webSiteName;
			List<long> webSitePorts;
			helper.LoadSecureSiteParams(TestKey, out webSiteName, out webSitePorts);
			Assert.Equal("Secure Site", webSiteName);
			Assert.Equal(new List<long> { 443, 8443 }, webSitePorts);
			// Reading the pool through ServerProductConfiguration shows that SaveSecureSiteParams
			// wrote it under the key it was given.
			Assert.Equal("SecurePool", new ServerProductConfiguration(TestKey, openForWrite: false).SecureSiteAppPool);
		}

		[Fact]
		public void FindExistingWebConsoleWebSite()
		{
			CommonHelper helper = new CommonHelper(msi);
			helper.SaveSecureSiteParams(WebConsoleKey, "Web Console", new List<long> { 443, 8443 }, "WcPool");
			helper.FindExistingWebConsoleWebSite("10");
			Assert.Equal("Web Console", msi.Properties["PROXY_WC_SITE_NAME"]);
			// The saved port list reaches the property joined by commas, with no spaces.
			Assert.Equal("443,8443", msi.Properties["PROXY_WC_SITE_PORT"]);
		}

		[Fact]
		public void FindExistingIdentityManagerWebSiteNeedsBothValues()
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PimKey))
			{
				key.SetValue("SecureSiteName", "PIM Site");
				// With only SecureSiteName present nothing is set. Both SecureSiteName and
				// SecureSitePort must exist before either is copied.
				new CommonHelper(msi).FindExistingIdentityManagerWebSite();
				Assert.False(msi.Properties.ContainsKey("PROXY_PIM_SITE_NAME"));
				key.SetValue("SecureSitePort", "443");
			}
			new CommonHelper(msi).FindExistingIdentityManagerWebSite();
			Assert.Equal("PIM Site", msi.Properties["PROXY_PIM_SITE_NAME"]);
			Assert.Equal("443", msi.Properties["PROXY_PIM_SITE_PORT"]);
		}
	}
}
