/*
 * Maps product settings onto values of registry keys under HKEY_LOCAL_MACHINE.
 * ProductConfiguration holds only a key path and opens the key afresh for each read or write. Its
 * subclasses turn typed properties into named values: a binary certificate hash under the common
 * key, and a secure site's name, ports and application pool under a key the caller names.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace ProxyHelperManaged
{
	/// <summary>
	/// A key of the product's configuration under HKEY_LOCAL_MACHINE. A setter writes whatever
	/// openForWrite says, creating the key when missing; openForWrite creates the key at once.
	/// A getter gives null when the key or value is missing.
	/// </summary>
	public class ProductConfiguration
	{
		private string keyPath;

		public ProductConfiguration(string KeyPath, bool openForWrite)
		{
			keyPath = KeyPath;
			if (openForWrite)
			{
				// Closed at once: the point is only that the key exists.
				Registry.LocalMachine.CreateSubKey(keyPath).Close();
			}
		}

		protected object GetValue(string name)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
			{
				// A missing key reads as null, the same as a missing value.
				return (key == null) ? null : key.GetValue(name);
			}
		}

		protected void SetValue(string name, object value, RegistryValueKind kind)
		{
			// CreateSubKey opens the key when it already exists, so a setter works whether or not
			// openForWrite was set.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
			{
				key.SetValue(name, value, kind);
			}
		}
	}

	public class CommonProductConfiguration : ProductConfiguration
	{
		public CommonProductConfiguration(bool openForWrite)
			: base(CommonHelper.REGKEY_SOFTWARE_PROXYV10_HKLM + "\\" + CommonHelper.PROXYV10_COMMON_REG_PATH, openForWrite)
		{
		}

		public byte[] CertificateHash
		{
			get { return (byte[])GetValue(CommonHelper.REG_NAM_CERTIFICATE_HASH); }
			set { SetValue(CommonHelper.REG_NAM_CERTIFICATE_HASH, value, RegistryValueKind.Binary); }
		}
	}

	public class ServerProductConfiguration : ProductConfiguration
	{
		public ServerProductConfiguration(string SubKey, bool openForWrite)
			: base(SubKey, openForWrite)
		{
		}

		public string SecureSiteName
		{
			get { return (string)GetValue(CommonHelper.REG_NAM_SECURESITE_NAME); }
			set { SetValue(CommonHelper.REG_NAM_SECURESITE_NAME, value, RegistryValueKind.String); }
		}

		/// <summary>
		/// Kept as a comma-delimited string such as "443,8443".
		/// </summary>
		public List<long> SecureSitePort
		{
			get
			{
				string ports = (string)GetValue(CommonHelper.REG_NAM_SECURESITE_PORT);
				if (ports == null)
				{
					// Null means no value is stored; a stored "" gives an empty list.
					return null;
				}
				List<long> portList = new List<long>();
				// Example: "443,,8443" gives 443 and 8443, with the empty entry dropped; an entry
				// that is not a number makes long.Parse throw.
				foreach (string port in ports.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
				{
					portList.Add(long.Parse(port));
				}
				return portList;
			}
			set { SetValue(CommonHelper.REG_NAM_SECURESITE_PORT, UtilExt.ToCommaDelimitedString(value), RegistryValueKind.String); }
		}

		public string SecureSiteAppPool
		{
			get { return (string)GetValue(CommonHelper.REG_NAM_SECURESITE_APPPOOL); }
			set { SetValue(CommonHelper.REG_NAM_SECURESITE_APPPOOL, value, RegistryValueKind.String); }
		}
	}
}
