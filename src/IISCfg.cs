/*
 * Configures IIS 7 and later for the installer: application pools, the root path and https
 * bindings of sites, and a registry check of installed IIS components. CreateInstance parses the
 * major version and is the only way to get an instance. Each public method opens its own
 * ServerManager and finds the site, by name through FindSite (which throws when it is missing) or
 * by id. It then makes its changes and commits them, logging through the IMsi session. No state is
 * kept between calls apart from that session.
 */
using Microsoft.Web.Administration;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProxyHelperManaged
{
	/// <summary>
	/// IIS 7 and later, configured through Microsoft.Web.Administration. Each change ends with
	/// CommitChanges.
	/// </summary>
	public class IISCfg
	{
		// The IIS components that the ASP.NET 4.5 web applications need, each a DWORD value that
		// is 1 under HKLM\SOFTWARE\Microsoft\InetStp\Components when installed.
		private static readonly string[] RequiredComponents = { "StaticContent", "DefaultDocument", "ISAPIExtensions", "ISAPIFilter", "NetFxExtensibility45", "ASPNET45" };

		/// <summary>
		/// Used only for log lines.
		/// </summary>
		private IMsi msi;

		private IISCfg(IMsi Msi)
		{
			msi = Msi;
		}

		/// <summary>
		/// IISVersion is IIS's major version, as "10" or as the installer reads a DWORD, "#10".
		/// Returns null below IIS 7.
		/// </summary>
		public static IISCfg CreateInstance(IMsi msi, string IISVersion)
		{
			// Example: "#10" trims to "10" and parses to 10, giving an instance; "#6" gives 6 and
			// null. Text that is not a number makes int.Parse throw.
			int majorVersion = int.Parse(IISVersion.TrimStart('#'));
			msi.Log("IIS major version {0}", majorVersion);
			return (majorVersion < 7) ? null : new IISCfg(msi);
		}

		public bool VerifyRequiredComponents(out List<string> missingComponents)
		{
			missingComponents = new List<string>();
			using (RegistryKey componentsKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\InetStp\\Components"))
			{
				foreach (string component in RequiredComponents)
				{
					// When the Components key is absent, every component is reported missing.
					object value = (componentsKey == null) ? null : componentsKey.GetValue(component);
					// Only a DWORD with a non-zero value counts as installed; a string "1", a
					// QWORD or an absent value counts as missing.
					if (!(value is int) || (int)value == 0)
					{
						msi.Log("Missing IIS component {0}", component);
						missingComponents.Add(component);
					}
				}
			}
			return missingComponents.Count == 0;
		}

		/// <summary>
		/// Gives each port an https binding with the certificate from the "My" store.
		/// </summary>
		public void ConfigureWebSiteAsSSL(string WebSiteName, byte[] CertificateHash, List<long> Ports)
		{
			using (ServerManager serverManager = new ServerManager())
			{
				Site site = FindSite(serverManager, WebSiteName);
				foreach (long port in Ports)
				{
					// An existing https binding is matched by port alone, whatever its IP address
					// or host name, so calling again with the same ports updates instead of
					// adding.
					Binding binding = site.Bindings.FirstOrDefault((Binding b) => b.Protocol == "https" && GetPort(b) == port);
					if (binding == null)
					{
						msi.Log("Adding https binding on port {0} to {1}", port, WebSiteName);
						// "*:443:" binds all addresses with no host name.
						site.Bindings.Add(string.Format("*:{0}:", port), CertificateHash, "My");
					}
					else
					{
						msi.Log("Setting the certificate of the https binding on port {0} of {1}", port, WebSiteName);
						binding.CertificateHash = CertificateHash;
						binding.CertificateStoreName = "My";
					}
				}
				// One commit covers all ports; an exception inside the loop means nothing is
				// committed.
				serverManager.CommitChanges();
			}
		}

		public void CreateOrUpdateAppPool(string AppPoolName, bool managedRuntime4, string Username, string Password, bool managedPipeline_IntegratedMode)
		{
			using (ServerManager serverManager = new ServerManager())
			{
				ApplicationPool appPool = serverManager.ApplicationPools[AppPoolName];
				if (appPool == null)
				{
					msi.Log("Creating application pool {0}", AppPoolName);
					appPool = serverManager.ApplicationPools.Add(AppPoolName);
				}
				appPool.ManagedRuntimeVersion = managedRuntime4 ? "v4.0" : "v2.0";
				appPool.ManagedPipelineMode = managedPipeline_IntegratedMode ? ManagedPipelineMode.Integrated : ManagedPipelineMode.Classic;
				// With no user name, the pool's identity is left as it is, the default for a new
				// pool.
				if (!string.IsNullOrEmpty(Username))
				{
					appPool.ProcessModel.IdentityType = ProcessModelIdentityType.SpecificUser;
					appPool.ProcessModel.UserName = Username;
					appPool.ProcessModel.Password = Password;
				}
				serverManager.CommitChanges();
			}
		}

		public void ConfigureWebApplicationAppPool(string WebSiteName, string WebApplicationName, string AppPoolName)
		{
			using (ServerManager serverManager = new ServerManager())
			{
				msi.Log("Setting application pool of {0}{1} to {2}", WebSiteName, WebApplicationName, AppPoolName);
				// WebApplicationName is the application's path within the site, as the log line
				// joins it straight after the site name.
				FindSite(serverManager, WebSiteName).Applications[WebApplicationName].ApplicationPoolName = AppPoolName;
				serverManager.CommitChanges();
			}
		}

		public void RemoveAppPool(string AppPoolName)
		{
			using (ServerManager serverManager = new ServerManager())
			{
				ApplicationPool appPool = serverManager.ApplicationPools[AppPoolName];
				// A missing pool is not an error: nothing is removed and nothing is committed.
				if (appPool != null)
				{
					msi.Log("Removing application pool {0}", AppPoolName);
					serverManager.ApplicationPools.Remove(appPool);
					serverManager.CommitChanges();
				}
			}
		}

		public long FindWebSiteId(string WebSiteName)
		{
			using (ServerManager serverManager = new ServerManager())
			{
				return FindSite(serverManager, WebSiteName).Id;
			}
		}

		/// <summary>
		/// Sets the physical path of the site's root virtual directory.
		/// </summary>
		public void SetWebSitePath(long SiteId, string NewPath)
		{
			using (ServerManager serverManager = new ServerManager())
			{
				msi.Log("Setting the path of site {0} to {1}", SiteId, NewPath);
				// First throws InvalidOperationException when no site has that id.
				GetRootDirectory(serverManager.Sites.First((Site s) => s.Id == SiteId)).PhysicalPath = NewPath;
				serverManager.CommitChanges();
			}
		}

		public void DeleteWebSite(long SiteId)
		{
			using (ServerManager serverManager = new ServerManager())
			{
				msi.Log("Deleting site {0}", SiteId);
				serverManager.Sites.Remove(serverManager.Sites.First((Site s) => s.Id == SiteId));
				serverManager.CommitChanges();
			}
		}

		/// <summary>
		/// The site whose root physical path is PhysicalPath (case aside) and its https ports;
		/// "" and an empty list when there is none.
		/// </summary>
		public void FindWebSiteWithPhysicalPath(string PhysicalPath, out string WebSiteName, out List<long> WebSitePorts)
		{
			WebSiteName = "";
			WebSitePorts = new List<long>();
			using (ServerManager serverManager = new ServerManager())
			{
				// Paths compare as text, case aside: "C:\Web" and "C:\Web\" do not match.
				Site site = serverManager.Sites.FirstOrDefault((Site s) => string.Equals(GetRootDirectory(s).PhysicalPath, PhysicalPath, StringComparison.OrdinalIgnoreCase));
				if (site != null)
				{
					WebSiteName = site.Name;
					// Only https bindings give ports; http ones are left out.
					WebSitePorts = site.Bindings.Where((Binding b) => b.Protocol == "https").Select(GetPort).ToList();
				}
			}
		}

		public void RemoveWebSitePortBinding(string WebSiteName, string WebSiteProtocol, int WebSitePort)
		{
			using (ServerManager serverManager = new ServerManager())
			{
				Site site = FindSite(serverManager, WebSiteName);
				// ToList copies the matches first, because removing from Bindings while
				// enumerating it would break the enumeration. The protocol compares case aside, so
				// "HTTPS" matches https.
				foreach (Binding binding in site.Bindings.Where((Binding b) => string.Equals(b.Protocol, WebSiteProtocol, StringComparison.OrdinalIgnoreCase) && GetPort(b) == WebSitePort).ToList())
				{
					msi.Log("Removing {0} binding {1} from {2}", binding.Protocol, binding.BindingInformation, WebSiteName);
					site.Bindings.Remove(binding);
				}
				// Commits even when no binding matched.
				serverManager.CommitChanges();
			}
		}

		private static Site FindSite(ServerManager serverManager, string WebSiteName)
		{
			Site site = serverManager.Sites[WebSiteName];
			if (site == null)
			{
				throw new Exception(string.Format("The web site {0} does not exist", WebSiteName));
			}
			return site;
		}

		private static VirtualDirectory GetRootDirectory(Site site)
		{
			// The root application "/" and its root virtual directory, which hold the site's
			// physical path.
			return site.Applications["/"].VirtualDirectories["/"];
		}

		/// <summary>
		/// The port of a binding such as "*:443:".
		/// </summary>
		private static long GetPort(Binding binding)
		{
			// Example: "*:443:" splits into "*", "443" and "", giving 443.
			return long.Parse(binding.BindingInformation.Split(':')[1]);
		}
	}
}
