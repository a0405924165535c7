namespace ProxyDbHelper
{
	/// <summary>
	/// Where the farm database is: an ADO.NET provider invariant name (DbProviderFactories) and
	/// its connection string, filled by the caller.
	/// </summary>
	public class PrxDbConnectionInfo
	{
		public string ProviderName { get; set; } = "System.Data.SqlClient";

		public string ConnectionString { get; set; }
	}
}
