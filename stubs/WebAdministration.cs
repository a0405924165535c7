// Stand-in for IIS's configuration API (Microsoft.Web.Administration), which these machines
// lack: only the members the project calls, in the real API's names. Sites and application
// pools are kept in an XML file, as IIS keeps applicationHost.config: the file that the
// environment variable IIS_CONFIG names, else applicationHost.xml in the working folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Microsoft.Web.Administration
{
	public class ServerManager : IDisposable
	{
		private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ApplicationHost));

		private ApplicationHost applicationHost = new ApplicationHost();

		public ServerManager()
		{
			if (File.Exists(ConfigPath))
			{
				using (FileStream stream = File.OpenRead(ConfigPath))
				{
					applicationHost = (ApplicationHost)Serializer.Deserialize(stream);
				}
			}
		}

		private static string ConfigPath
		{
			get { return Environment.GetEnvironmentVariable("IIS_CONFIG") ?? "applicationHost.xml"; }
		}

		public SiteCollection Sites
		{
			get { return applicationHost.Sites; }
		}

		public ApplicationPoolCollection ApplicationPools
		{
			get { return applicationHost.ApplicationPools; }
		}

		public void CommitChanges()
		{
			using (FileStream stream = File.Create(ConfigPath))
			{
				Serializer.Serialize(stream, applicationHost);
			}
		}

		/// <summary>
		/// Nothing is released here, while the real ServerManager frees its configuration objects
		/// on Dispose; in both, edits reach the configuration only through CommitChanges.
		/// </summary>
		public void Dispose()
		{
		}
	}

	/// <summary>
	/// What the configuration file holds.
	/// </summary>
	public class ApplicationHost
	{
		public SiteCollection Sites { get; set; } = new SiteCollection();

		public ApplicationPoolCollection ApplicationPools { get; set; } = new ApplicationPoolCollection();
	}

	public interface IKeyedElement
	{
		string Key { get; }
	}

	public class ConfigurationElementCollectionBase<T> : List<T> where T : IKeyedElement
	{
		/// <summary>
		/// The element of that name (case aside), or null.
		/// </summary>
		public T this[string key]
		{
			get { return Find((T element) => string.Equals(element.Key, key, StringComparison.OrdinalIgnoreCase)); }
		}
	}

	public class SiteCollection : ConfigurationElementCollectionBase<Site>
	{
		/// <summary>
		/// A new site with one binding and the root application "/" over the physical path.
		/// </summary>
		public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
		{
			Site site = new Site { Id = Count == 0 ? 1 : this[Count - 1].Id + 1, Name = name };
			site.Bindings.Add(new Binding { Protocol = bindingProtocol, BindingInformation = bindingInformation });
			Application application = new Application { Path = "/" };
			application.VirtualDirectories.Add(new VirtualDirectory { Path = "/", PhysicalPath = physicalPath });
			site.Applications.Add(application);
			Add(site);
			return site;
		}
	}

	public class Site : IKeyedElement
	{
		public long Id { get; set; }

		public string Name { get; set; }

		public BindingCollection Bindings { get; set; } = new BindingCollection();

		public ApplicationCollection Applications { get; set; } = new ApplicationCollection();

		string IKeyedElement.Key
		{
			get { return Name; }
		}
	}

	public class BindingCollection : List<Binding>
	{
		public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
		{
			Binding binding = new Binding { Protocol = "https", BindingInformation = bindingInformation, CertificateHash = certificateHash, CertificateStoreName = certificateStoreName };
			Add(binding);
			return binding;
		}
	}

	public class Binding
	{
		public string Protocol { get; set; }

		/// <summary>
		/// Address, port and host name, such as "*:443:".
		/// </summary>
		public string BindingInformation { get; set; }

		public byte[] CertificateHash { get; set; }

		public string CertificateStoreName { get; set; }
	}

	public class ApplicationCollection : ConfigurationElementCollectionBase<Application>
	{
	}

	public class Application : IKeyedElement
	{
		public string Path { get; set; }

		public string ApplicationPoolName { get; set; }

		public VirtualDirectoryCollection VirtualDirectories { get; set; } = new VirtualDirectoryCollection();

		string IKeyedElement.Key
		{
			get { return Path; }
		}
	}

	public class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
	{
	}

	public class VirtualDirectory : IKeyedElement
	{
		public string Path { get; set; }

		public string PhysicalPath { get; set; }

		string IKeyedElement.Key
		{
			get { return Path; }
		}
	}

	public class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
	{
		public ApplicationPool Add(string name)
		{
			ApplicationPool applicationPool = new ApplicationPool { Name = name };
			Add(applicationPool);
			return applicationPool;
		}
	}

	public class ApplicationPool : IKeyedElement
	{
		public string Name { get; set; }

		public string ManagedRuntimeVersion { get; set; }

		public ManagedPipelineMode ManagedPipelineMode { get; set; }

		public ApplicationPoolProcessModel ProcessModel { get; set; } = new ApplicationPoolProcessModel();

		string IKeyedElement.Key
		{
			get { return Name; }
		}
	}

	public class ApplicationPoolProcessModel
	{
		public ProcessModelIdentityType IdentityType { get; set; } = ProcessModelIdentityType.ApplicationPoolIdentity;

		public string UserName { get; set; }

		public string Password { get; set; }
	}

	public enum ManagedPipelineMode
	{
		Integrated = 0,
		Classic = 1
	}

	public enum ProcessModelIdentityType
	{
		SpecificUser = 3,
		ApplicationPoolIdentity = 4
	}
}
