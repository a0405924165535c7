/*
 * Runs the installer's Web Console steps against a scratch setup in the temp folder. Main creates
 * a new SQLite farm database from the FarmDb.sql script beside the executable. It then points
 * IIS_CONFIG at an applicationHost.xml in the same folder and makes sure a site named "Web
 * Console" exists. Next it hands a ConsoleMsi to CommonHelper and calls the helper's steps in
 * turn. ConsoleMsi keeps properties in memory and echoes its output to the console, so the closing
 * loop shows the properties set during the run.
 */
using Microsoft.Web.Administration;
using ProxyDbHelper;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;

namespace ProxyHelperManaged.Example
{
	/// <summary>
	/// The installer session of the example, in place of Windows Installer's: prints log lines,
	/// diagnostics and dialogs, keeps properties, and answers every dialog with OK.
	/// </summary>
	public class ConsoleMsi : IMsi
	{
		/// <summary>
		/// Public so Main can list it at the end; a missing name reads as "" rather than null, and
		/// raw is ignored.
		/// </summary>
		public Dictionary<string, string> Properties = new Dictionary<string, string>();

		public void Log(string format, params object[] args)
		{
			Console.WriteLine("log: " + Format(format, args));
		}

		public void Log(Exception ex)
		{
			Console.WriteLine("log: " + ex);
		}

		public int ShowErrorDialog(MessageBoxFlags flags, string format, params object[] args)
		{
			Console.WriteLine("dialog ({0}): {1}", flags, Format(format, args));
			// 1 is OK, so every dialog, MB_OKCANCEL ones included, is answered as if confirmed and
			// the run goes on.
			return 1;
		}

		public void ReportDiagnostic(string category, string format, params object[] args)
		{
			Console.WriteLine("diagnostic {0}: {1}", category, Format(format, args));
		}

		public string GetProperty(string name, bool raw = false)
		{
			string value;
			return Properties.TryGetValue(name, out value) ? value : "";
		}

		public void SetProperty(string name, string value)
		{
			Properties[name] = value;
		}

		private static string Format(string format, object[] args)
		{
			// Without arguments the text is printed as given, so braces in a plain message do not
			// make string.Format throw.
			return (args.Length == 0) ? format : string.Format(format, args);
		}
	}

	/// <summary>
	/// Plays the installer's part for a Web Console install on this machine.
	/// </summary>
	public static class Program
	{
		public static void Main()
		{
			string folder = Path.Combine(Path.GetTempPath(), "ProxyHelperManaged.Example");
			Directory.CreateDirectory(folder);
			string dbFile = Path.Combine(folder, "farm.sqlite");
			// Each run starts from an empty database file; File.Delete does nothing when the file
			// is absent.
			File.Delete(dbFile);
			PrxDbConnectionInfo db = new PrxDbConnectionInfo { ProviderName = "Mono.Data.Sqlite", ConnectionString = "Data Source=" + dbFile };
			using (DbConnection connection = DbProviderFactories.GetFactory(db.ProviderName).CreateConnection())
			{
				connection.ConnectionString = db.ConnectionString;
				connection.Open();
				DbCommand command = connection.CreateCommand();
				// The whole script goes through one command.
				command.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FarmDb.sql"));
				command.ExecuteNonQuery();
			}

			Environment.SetEnvironmentVariable("IIS_CONFIG", Path.Combine(folder, "applicationHost.xml"));
			using (ServerManager serverManager = new ServerManager())
			{
				if (serverManager.Sites["Web Console"] == null)
				{
					serverManager.Sites.Add("Web Console", "http", "*:80:", folder);
					serverManager.CommitChanges();
				}
			}

			ConsoleMsi msi = new ConsoleMsi();
			msi.SetProperty("CURRENTPRODUCT", CommonHelper.PRODUCT_WEBCONSOLE);
			CommonHelper helper = new CommonHelper(msi);
			string fqdn = HelperUtils.GetMachineFQDN();
			helper.ValidateFarmDatabase(db, "2");
			helper.CheckCompatibleDatabase(db);
			helper.CreateOrRegisterCommonCertificate(fqdn, "Web Console");
			helper.UpdateWebSiteToHttps("Web Console", "443", "10");
			helper.UpdateFQDNEntry(CommonHelper.PRODUCT_WEBCONSOLE, "", db, new List<long> { 443 });
			helper.SetDbComponentEntry(db, "10.4", "2", CommonHelper.PRODUCT_WEBCONSOLE, null);

			foreach (KeyValuePair<string, string> property in msi.Properties)
			{
				Console.WriteLine("{0} = {1}", property.Key, property.Value);
			}
		}
	}
}
