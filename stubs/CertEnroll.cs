// Stand-in for Windows' certificate-enrollment COM library (CertEnroll, CERTENROLLLib), which
// these machines lack: only the members the project calls, handing on to .NET's
// X500DistinguishedName.
using System;
using System.Security.Cryptography.X509Certificates;

namespace CERTENROLLLib
{
	public enum X500NameFlags
	{
		XCN_CERT_X500_NAME_STR = 3
	}

	public enum EncodingType
	{
		XCN_CRYPT_STRING_BASE64 = 1
	}

	public class CX500DistinguishedName
	{
		private X500DistinguishedName name;

		public void Encode(string strName, X500NameFlags NameFlags)
		{
			name = new X500DistinguishedName(strName);
		}

		/// <summary>
		/// The DER encoding of the name, in base64.
		/// </summary>
		public string get_EncodedName(EncodingType Encoding)
		{
			return Convert.ToBase64String(name.RawData);
		}
	}
}
