using System;

namespace ProxyDbHelper
{
	/// <summary>
	/// A row of the farm's component table: one installed component on one workstation.
	/// </summary>
	public class PrxComponent
	{
		public int ComponentType { get; set; }

		public string InstalledBy { get; set; }

		public DateTime InstalledDate { get; set; }

		public string RunAs { get; set; }

		public string ServerName { get; set; }

		public string Version { get; set; }

		public Guid WorkstationId { get; set; }
	}

	/// <summary>
	/// Numbered as the component-type strings that the installer passes.
	/// </summary>
	public enum ComponentType
	{
		Gateway = 1,
		WebConsole = 2,
		IdentityManager = 3
	}

	public enum OnDemandApplicationAccessType
	{
		Disabled,
		WebConsole,
		CustomURL
	}

	public class ProxySqlLoginNotFoundException : Exception
	{
		public ProxySqlLoginNotFoundException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	public class ProxySqlLoginFailed : Exception
	{
		public ProxySqlLoginFailed(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
