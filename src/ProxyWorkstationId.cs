using Microsoft.Win32;
using System;

namespace ProxyHelperManaged
{
	/// <summary>
	/// This machine's workstation id, kept as string value "WorkstationId" under the common key.
	/// </summary>
	public class ProxyWorkstationId : ProductConfiguration
	{
		public ProxyWorkstationId()
			: base(CommonHelper.REGKEY_SOFTWARE_PROXYCOMMON_HKLM, openForWrite: false)
		{
		}

		/// <summary>
		/// When no id is stored, create stores a new one; otherwise Guid.Empty is returned.
		/// </summary>
		public Guid GetWorkstationId(bool create)
		{
			string workstationId = (string)GetValue("WorkstationId");
			if (workstationId != null)
			{
				return new Guid(workstationId);
			}
			if (!create)
			{
				return Guid.Empty;
			}
			Guid newId = Guid.NewGuid();
			SetValue("WorkstationId", newId.ToString(), RegistryValueKind.String);
			return newId;
		}
	}
}
