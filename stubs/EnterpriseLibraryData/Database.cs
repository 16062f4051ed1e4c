// Stand-in for Microsoft.Practices.EnterpriseLibrary.Data, which NuGet does not serve: only the
// members SecuBat.Notification.NotificationDbManager calls. The connection string named by the
// DefaultDatabase setting of the app config gives the connection and its ADO.NET provider
// (system.data/DbProviderFactories; MySqlConnector for MariaDB).
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
	public static class DatabaseFactory
	{
		public static Database CreateDatabase()
		{
			ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[ConfigurationManager.AppSettings["DefaultDatabase"]];
			return new Database(settings.ConnectionString, DbProviderFactories.GetFactory(settings.ProviderName));
		}
	}

	public class Database
	{
		private string _connectionString;
		private DbProviderFactory _factory;

		public Database(string connectionString, DbProviderFactory factory)
		{
			_connectionString = connectionString;
			_factory = factory;
		}

		public DbCommand GetStoredProcCommand(string storedProcedureName)
		{
			DbCommand command = _factory.CreateCommand();
			command.CommandType = CommandType.StoredProcedure;
			command.CommandText = storedProcedureName;
			return command;
		}

		public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
		{
			AddParameter(command, name, dbType, 0, ParameterDirection.Input, value);
		}

		public void AddOutParameter(DbCommand command, string name, DbType dbType, int size)
		{
			AddParameter(command, name, dbType, size, ParameterDirection.Output, DBNull.Value);
		}

		/// <summary>
		/// Runs the command on a connection of its own and returns the rows it affected.
		/// </summary>
		public int ExecuteNonQuery(DbCommand command)
		{
			using (DbConnection connection = _factory.CreateConnection())
			{
				connection.ConnectionString = _connectionString;
				connection.Open();
				command.Connection = connection;
				return command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// The name may leave out the parameter's leading @.
		/// </summary>
		public object GetParameterValue(DbCommand command, string name)
		{
			return command.Parameters[name.StartsWith("@") ? name : "@" + name].Value;
		}

		private static void AddParameter(DbCommand command, string name, DbType dbType, int size, ParameterDirection direction, object value)
		{
			DbParameter parameter = command.CreateParameter();
			parameter.ParameterName = name;
			parameter.DbType = dbType;
			parameter.Size = size;
			parameter.Direction = direction;
			parameter.Value = value;
			command.Parameters.Add(parameter);
		}
	}
}
