using Microsoft.Win32;
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace ProxyDbHelper
{
	public static class Util
	{
		// SQL Server's regular identifier: a letter or _, then letters, digits, _, @, # or $;
		// 123 characters at most for a database name.
		private static readonly Regex DatabaseNamePattern = new Regex(@"^[\p{L}_][\p{L}\p{Nd}_@#$]{0,122}\z");

		public static bool ValidateDatabaseName(string DbName, bool throwOnError)
		{
			if (DbName != null && DatabaseNamePattern.IsMatch(DbName))
			{
				return true;
			}
			if (throwOnError)
			{
				throw new ArgumentException(string.Format("'{0}' is not a valid database name", DbName));
			}
			return false;
		}

		/// <summary>
		/// The installed version of SQL Server Management Objects; throws when there is none.
		/// </summary>
		public static string VerifyValidSqlSMO()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\SharedManagementObjects\\CurrentVersion"))
			{
				string version = (key == null) ? null : (string)key.GetValue("Version");
				if (version == null)
				{
					throw new Exception("SQL Server Management Objects are not installed");
				}
				return version;
			}
		}

		/// <summary>
		/// Gives the Windows account a login on the server when it has none, a user in the farm
		/// database and db_owner membership. SQL Server only.
		/// </summary>
		public static void CheckGrantUserDbPermissionsNoSMO(PrxDbConnectionInfo info, string account, string password)
		{
			try
			{
				new FarmDbInfo(info).ExecuteNonQuery(@"DECLARE @sql nvarchar(max);
IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE name = @Account)
BEGIN
	SET @sql = N'CREATE LOGIN ' + QUOTENAME(@Account) + N' FROM WINDOWS';
	EXEC (@sql);
END
IF NOT EXISTS (SELECT * FROM sys.database_principals WHERE name = @Account)
BEGIN
	SET @sql = N'CREATE USER ' + QUOTENAME(@Account) + N' FOR LOGIN ' + QUOTENAME(@Account);
	EXEC (@sql);
END
SET @sql = N'ALTER ROLE db_owner ADD MEMBER ' + QUOTENAME(@Account);
EXEC (@sql);", "@Account", account);
			}
			catch (SqlException ex) when (ex.Number == 15401)
			{
				throw new ProxySqlLoginNotFoundException(ex.Message, ex);
			}
		}

		/// <summary>
		/// Turns a user principal name (user@domain) into DOMAIN\user; any other name comes back
		/// as it is. Needs Active Directory.
		/// </summary>
		public static string UserIdentity2SamAccountName(string userIdentity, string userPassword)
		{
			if (!userIdentity.Contains("@"))
			{
				return userIdentity;
			}
			SecurityIdentifier sid = (SecurityIdentifier)new NTAccount(userIdentity).Translate(typeof(SecurityIdentifier));
			return sid.Translate(typeof(NTAccount)).Value;
		}
	}
}
