/*
 * Reads and writes the farm database's settings, gateway protocols and certificate, and component
 * rows. Name-value settings go through GetNamedValue and SetNamedValue. Each query runs through
 * ExecuteNonQuery, ExecuteScalar or a reader, each of which opens a connection with Open, builds
 * its command with CreateCommand and then disposes both. The connection info is the only state
 * kept, so calls are independent of each other.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;

namespace ProxyDbHelper
{
	/// <summary>
	/// The farm database (FarmDb.sql). Each call opens its own connection through the provider
	/// that PrxDbConnectionInfo names; values always go in as parameters.
	/// </summary>
	public class FarmDbInfo
	{
		/// <summary>
		/// Read again by each Open, so changes the caller makes to it apply to the next call.
		/// </summary>
		private PrxDbConnectionInfo connectionInfo;

		public FarmDbInfo(PrxDbConnectionInfo ConnectionInfo)
		{
			connectionInfo = ConnectionInfo;
		}

		/// <summary>
		/// Returns "" when there is no such item.
		/// </summary>
		public string GetConfigItem(string name)
		{
			return GetNamedValue("Config", name);
		}

		public string GetPIMSetting(string name)
		{
			return GetNamedValue("PIMSettings", name);
		}

		public void SetPIMSetting(string name, string value)
		{
			SetNamedValue("PIMSettings", name, value);
		}

		public string GetGatewaySetting(string name)
		{
			return GetNamedValue("GatewaySettings", name);
		}

		public void SetGatewaySetting(string name, string value)
		{
			SetNamedValue("GatewaySettings", name, value);
		}

		public void SetGatewayProtocolPort(string protocol, long port)
		{
			// When no row has that protocol nothing changes; unlike SetNamedValue, no row is
			// added.
			ExecuteNonQuery("UPDATE GatewayProtocols SET Port = @Port WHERE Protocol = @Protocol", "@Port", port, "@Protocol", protocol);
		}

		public void EnableGatewayProtocol(string protocol, bool enable)
		{
			ExecuteNonQuery("UPDATE GatewayProtocols SET Enabled = @Enabled WHERE Protocol = @Protocol", "@Enabled", enable, "@Protocol", protocol);
		}

		/// <summary>
		/// The farm holds one gateway certificate: a new one replaces it.
		/// </summary>
		public void SetGatewayCertificate(byte[] rawData, int encodingType, string commonName, byte[] hash, DateTime notBefore, DateTime notAfter)
		{
			// Both statements go in one command, so the provider must accept a batch.
			ExecuteNonQuery("DELETE FROM GatewayCertificate; INSERT INTO GatewayCertificate (RawData, EncodingType, CommonName, Hash, NotBefore, NotAfter) VALUES (@RawData, @EncodingType, @CommonName, @Hash, @NotBefore, @NotAfter)",
				"@RawData", rawData, "@EncodingType", encodingType, "@CommonName", commonName, "@Hash", hash, "@NotBefore", notBefore, "@NotAfter", notAfter);
		}

		public List<PrxComponent> GetComponentTable(int componentType)
		{
			List<PrxComponent> components = new List<PrxComponent>();
			using (DbConnection connection = Open())
			using (DbCommand command = CreateCommand(connection, "SELECT WorkstationId, ComponentType, InstalledBy, InstalledDate, RunAs, ServerName, Version FROM Components WHERE ComponentType = @ComponentType", "@ComponentType", componentType))
			using (DbDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					// Indexes follow the SELECT's column order; Convert.ToInt32 takes whichever
					// integer type the provider returns for ComponentType.
					components.Add(new PrxComponent
					{
						WorkstationId = reader.GetGuid(0),
						ComponentType = Convert.ToInt32(reader.GetValue(1)),
						InstalledBy = reader.GetString(2),
						InstalledDate = reader.GetDateTime(3),
						RunAs = reader.GetString(4),
						ServerName = reader.GetString(5),
						Version = reader.GetString(6)
					});
				}
			}
			return components;
		}

		/// <summary>
		/// One row per workstation and component type: an existing row is replaced.
		/// </summary>
		public void SetComponentTable(PrxComponent component)
		{
			// Delete then insert in one batch, keyed on workstation and component type.
			ExecuteNonQuery("DELETE FROM Components WHERE WorkstationId = @WorkstationId AND ComponentType = @ComponentType; INSERT INTO Components (WorkstationId, ComponentType, InstalledBy, InstalledDate, RunAs, ServerName, Version) VALUES (@WorkstationId, @ComponentType, @InstalledBy, @InstalledDate, @RunAs, @ServerName, @Version)",
				"@WorkstationId", component.WorkstationId, "@ComponentType", component.ComponentType, "@InstalledBy", component.InstalledBy, "@InstalledDate", component.InstalledDate, "@RunAs", component.RunAs, "@ServerName", component.ServerName, "@Version", component.Version);
		}

		public void DeleteComponent(Guid workstationId, int componentType)
		{
			ExecuteNonQuery("DELETE FROM Components WHERE WorkstationId = @WorkstationId AND ComponentType = @ComponentType", "@WorkstationId", workstationId, "@ComponentType", componentType);
		}

		public int GetComponentCompatibleVersion(ComponentType componentType)
		{
			// With no matching row, ExecuteScalar gives null, which Convert.ToInt32 turns into 0.
			return Convert.ToInt32(ExecuteScalar("SELECT CompatibleVersion FROM ComponentCompatibility WHERE ComponentType = @ComponentType", "@ComponentType", (int)componentType));
		}

		public void SetOnDemandAccessMode(OnDemandApplicationAccessType mode, string customUrl)
		{
			// The mode is stored by name, such as "CustomURL", in two separate writes.
			SetGatewaySetting("OnDemandAccessMode", mode.ToString());
			SetGatewaySetting("OnDemandCustomURL", customUrl);
		}

		/// <summary>
		/// Internal so other code of this assembly can run its own batch; returns the count of rows
		/// affected.
		/// </summary>
		internal int ExecuteNonQuery(string sql, params object[] parameters)
		{
			using (DbConnection connection = Open())
			using (DbCommand command = CreateCommand(connection, sql, parameters))
			{
				return command.ExecuteNonQuery();
			}
		}

		private object ExecuteScalar(string sql, params object[] parameters)
		{
			using (DbConnection connection = Open())
			using (DbCommand command = CreateCommand(connection, sql, parameters))
			{
				return command.ExecuteScalar();
			}
		}

		private string GetNamedValue(string table, string name)
		{
			// The table name is formatted in rather than passed as a parameter, and comes only
			// from this class's own calls; no row gives "".
			object value = ExecuteScalar(string.Format("SELECT Value FROM {0} WHERE Name = @Name", table), "@Name", name);
			return (value == null) ? "" : (string)value;
		}

		private void SetNamedValue(string table, string name, string value)
		{
			// Update first; when it touches no row, the pair is inserted. Example: setting a new
			// name gives 0 updated rows, then one insert.
			if (ExecuteNonQuery(string.Format("UPDATE {0} SET Value = @Value WHERE Name = @Name", table), "@Value", value, "@Name", name) == 0)
			{
				ExecuteNonQuery(string.Format("INSERT INTO {0} (Name, Value) VALUES (@Name, @Value)", table), "@Name", name, "@Value", value);
			}
		}

		private DbConnection Open()
		{
			DbConnection connection = DbProviderFactories.GetFactory(connectionInfo.ProviderName).CreateConnection();
			connection.ConnectionString = connectionInfo.ConnectionString;
			try
			{
				// Only a SqlException numbered 18456 becomes ProxySqlLoginFailed; other errors
				// pass through unchanged.
				connection.Open();
			}
			catch (SqlException ex) when (ex.Number == 18456)
			{
				// The connection is disposed before throwing, because the caller never receives
				// it.
				connection.Dispose();
				throw new ProxySqlLoginFailed(ex.Message, ex);
			}
			return connection;
		}

		/// <summary>
		/// The parameters come in pairs: a name such as "@Name", then its value.
		/// </summary>
		private static DbCommand CreateCommand(DbConnection connection, string sql, params object[] parameters)
		{
			DbCommand command = connection.CreateCommand();
			command.CommandText = sql;
			// Steps by two over name-value pairs; an odd count ends in an index out of range on
			// the last value.
			for (int i = 0; i < parameters.Length; i += 2)
			{
				DbParameter parameter = command.CreateParameter();
				// Each name must be a string, or the cast throws.
				parameter.ParameterName = (string)parameters[i];
				parameter.Value = parameters[i + 1];
				command.Parameters.Add(parameter);
			}
			return command;
		}
	}
}
