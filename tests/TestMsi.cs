/*
 * Supplies the test-only IMsi, which keeps log lines, properties and dialogs in memory, and
 * FarmDb, which makes SQLite farm databases and runs SQL on them. The assembly attribute turns off
 * parallel test runs. The tests share the LocalMachine registry, the certificate store and the
 * IIS_CONFIG variable, so running them at once would mix their state.
 */
using ProxyDbHelper;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProxyHelperManaged.Tests
{
	/// <summary>
	/// The installer session of the tests: records log lines, properties and dialogs, and
	/// answers each dialog with DialogAnswer.
	/// </summary>
	public class TestMsi : IMsi
	{
		public List<string> LogLines = new List<string>();

		public Dictionary<string, string> Properties = new Dictionary<string, string>();

		public List<string> Dialogs = new List<string>();

		/// <summary>
		/// Returned for every dialog; tests set it to 2 to take the other path.
		/// </summary>
		public int DialogAnswer = 1;

		public void Log(string format, params object[] args)
		{
			LogLines.Add(Format(format, args));
		}

		public void Log(Exception ex)
		{
			LogLines.Add(ex.ToString());
		}

		public int ShowErrorDialog(MessageBoxFlags flags, string format, params object[] args)
		{
			Dialogs.Add(Format(format, args));
			return DialogAnswer;
		}

		public void ReportDiagnostic(string category, string format, params object[] args)
		{
			LogLines.Add(category + ": " + Format(format, args));
		}

		/// <summary>
		/// A name never set gives "", so tests use Properties.ContainsKey to tell an unset property
		/// from one set empty. raw is not used.
		/// </summary>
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
			// With no arguments the text is kept as is, so braces in it do not reach
			// string.Format.
			return (args.Length == 0) ? format : string.Format(format, args);
		}
	}

	public static class FarmDb
	{
		/// <summary>
		/// A new SQLite file, made from FarmDb.sql unless empty is asked for.
		/// </summary>
		public static PrxDbConnectionInfo Create(bool empty = false)
		{
			// GetTempFileName creates an empty file that SQLite then uses through the provider
			// registered as "Mono.Data.Sqlite".
			PrxDbConnectionInfo info = new PrxDbConnectionInfo { ProviderName = "Mono.Data.Sqlite", ConnectionString = "Data Source=" + Path.GetTempFileName() };
			if (!empty)
			{
				// The schema and seed script comes from FarmDb.sql next to the test binaries and
				// is run as one command.
				Sql(info, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FarmDb.sql")));
			}
			return info;
		}

		public static object Sql(PrxDbConnectionInfo info, string sql)
		{
			using (DbConnection connection = DbProviderFactories.GetFactory(info.ProviderName).CreateConnection())
			{
				connection.ConnectionString = info.ConnectionString;
				connection.Open();
				DbCommand command = connection.CreateCommand();
				command.CommandText = sql;
				// Returns the first column of the first row, or null when there is none, which is
				// all the asserts need.
				return command.ExecuteScalar();
			}
		}
	}
}
