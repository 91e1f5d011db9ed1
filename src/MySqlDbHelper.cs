/*
 * Provides MySQL connections and a single-value lookup from a preferences table. The settings
 * constructor validates the port, builds a connection string with an optional SSL mode, and can
 * append extra parameters to it. The other constructor adopts a caller's connection and reads its
 * settings back out. Connect and GetConnection act only on that adopted connection. The async
 * methods open a new connection from ConnectionString each time, and the caller owns and must
 * dispose it. Failures while opening are stored in LastException instead of being thrown.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Threading.Tasks;

namespace ReaderUtils
{
	/// <summary>
	/// When built from settings, it holds a ConnectionString but no connection, so GetConnection
	/// returns null. When built from an existing connection, it holds that connection and its
	/// ConnectionString, which the async methods and GetConfigValueAsync use.
	/// </summary>
	public class MySqlDbHelper
	{
		public string MyName { get { return _name; } }
		private readonly string _name;
		private readonly string MySQLServer = "";
		private readonly string MySQLUserid = "";
		private readonly string MySQLPassword = "";
		public readonly string MySQLDbName = "";
		private readonly uint MySQLPort;
		public readonly string ConnectionString;

		private readonly MySqlSslMode SSLMode = MySqlSslMode.Preferred;

		private readonly MySqlConnection conn;
		private const string configKeySql = "SELECT KeyValue FROM smc_preferences WHERE KeyName = @keyName";

		/// <summary>
		/// The port must be present and parse as an unsigned integer: "3306" is accepted, while ""
		/// or "abc" throws ArgumentException. If the server, user id or password is blank, no
		/// connection string is built and ConnectionString stays null.
		/// </summary>
		public MySqlDbHelper(string serverName, string port, string dbName, string userid, string password, string instanceName = "", string sslMode = "", string additionalParamters = "")
		{
			this._name = instanceName;
			MySQLServer = serverName;
			MySQLUserid = userid;
			MySQLPassword = password;
			MySQLDbName = dbName;
			if (string.IsNullOrWhiteSpace(port))
			{
				throw new ArgumentException("Port value is required.");
			}
			if (!uint.TryParse(port, out MySQLPort))
			{
				throw new ArgumentException("Port value " + port + " is invalid.");
			}

			if (IsConnectionSettingsValid())
			{
				MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder
				{
					Server = serverName,
					UserID = userid,
					Password = password,
					Database = dbName,
					Port = MySQLPort,
					ConnectionTimeout = 30
				};
				MySqlSslMode mssModeEnum;
				// sslMode must match a MySqlSslMode member name, such as "Required". Empty or
				// unrecognised text leaves SSLMode at Preferred and the builder's SSL setting
				// unchanged.
				if (!string.IsNullOrEmpty(sslMode) &&
				Enum.TryParse(sslMode, out mssModeEnum))
				{
					this.SSLMode = mssModeEnum;
					builder.SslMode = mssModeEnum;
				}
				ConnectionString = builder.ToString();
				if (!string.IsNullOrWhiteSpace(additionalParamters))
				{
					// A ';' is added only when neither side already supplies one. For example,
					// "...;port=3306" plus "AllowZeroDateTime=true" becomes
					// "...;port=3306;AllowZeroDateTime=true".
					if (!ConnectionString.EndsWith(";") && !additionalParamters.StartsWith(";"))
					{
						ConnectionString = ConnectionString + ";";
					}
					ConnectionString = ConnectionString + additionalParamters;
				}
			}
		}

		public MySqlDbHelper(MySqlConnection existingConn, string instanceName = "")
		{
			if (existingConn == null)
			{
				throw new ArgumentNullException("existingConn", "The connection passed to MySqlDbHelper constructor cannot be null.");
			}
			this.conn = existingConn;
			// The individual settings are parsed back out of the adopted connection's string so
			// that both constructors fill the same fields.
			MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(existingConn.ConnectionString);
			_name = instanceName;

			MySQLServer = builder.Server;
			MySQLUserid = builder.UserID;
			MySQLPassword = builder.Password;
			MySQLPort = builder.Port;
			MySQLDbName = builder.Database;
			SSLMode = builder.SslMode;
			ConnectionString = existingConn.ConnectionString;
		}

		public Exception LastException { get; set; }

		private bool IsConnectionSettingsValid()
		{
			if (string.IsNullOrWhiteSpace(MySQLPassword))
				return false;

			if (string.IsNullOrWhiteSpace(MySQLUserid))
				return false;

			if (string.IsNullOrWhiteSpace(MySQLServer))
				return false;

			return true;
		}

		public MySqlConnection GetConnection(bool confirmConnect = true)
		{
			if (confirmConnect)
			{
				Connect();
			}

			// This is null for an instance built from settings; Connect handles that case by
			// returning false.
			return conn;
		}

		public bool Connect()
		{
			bool isConnected = false;
			try
			{
				// A missing connection counts as Broken, so only a connection in the Closed state
				// is opened. A connection that is connecting, executing or broken is left as it
				// is.
				if ((conn?.State ?? ConnectionState.Broken) == ConnectionState.Closed)
				{
					conn.Open();
				}
				isConnected = (conn?.State ?? ConnectionState.Broken) == ConnectionState.Open;
			}
			catch (Exception ex)
			{
				LastException = ex;
			}

			return isConnected;
		}

		public async Task<MySqlConnection> GetConnectionAsync(bool confirmConnect = true)
		{
			// Each call opens a new connection, separate from conn. If opening fails, it is still
			// returned closed, with the error in LastException.
			MySqlConnection newConn = new MySqlConnection(this.ConnectionString);
			if (confirmConnect)
			{
				await ConnectAsync(newConn);
			}
			return newConn;
		}
		public async Task<bool> ConnectAsync(MySqlConnection connection)
		{
			if (connection == null)
				return false;

			try
			{
				if (connection.State != ConnectionState.Open)
					await connection.OpenAsync();

			}
			catch (Exception ex)
			{
				LastException = ex;
				return false;
			}

			return connection.State == ConnectionState.Open;
		}
		public async Task<bool> ConnectAsync()
		{
			bool isConnected = false;
			// Opens a throwaway connection only to test whether the server can be reached;
			// disposing it closes the connection again.
			using (var connection = await GetConnectionAsync())
			{
				isConnected = connection != null && connection.State == ConnectionState.Open;
			}
			return isConnected;
		}

		public async Task<string> GetConfigValueAsync(string keyName, string defaultValue)
		{
			string retVal = defaultValue;
			MySqlParameter[] sqlParams = {new MySqlParameter("keyName", keyName)};	
		
			// MySqlHelper opens its own connection from ConnectionString for this query, so this
			// lookup does not use conn.
			object results = await MySqlHelper.ExecuteScalarAsync(this.ConnectionString, configKeySql, sqlParams);
			// When no row matches the key, the scalar result is null and the caller's defaultValue
			// is returned.
			if (results != null)
			{
				retVal = Convert.ToString(results);
			}
			return retVal;
		}
	}
}
