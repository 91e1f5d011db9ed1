/*
 * Records a heartbeat for this program in a MySQL table named utility_status, keeping one row per
 * utility name and module. Construction builds the connection and command, reads the database name
 * from the connection string, and test-opens the connection once; the result is stored in m_dbOK,
 * which HeartBeat checks before it does anything. HeartBeat opens the connection, confirms the
 * table exists in that schema, then updates the matching row (deleting extra duplicates) or
 * inserts a new one. The single command object is reused for every statement, so its parameters
 * are cleared before each one. Failures are reported through errMsg and a false return rather than
 * by throwing, and the connection is closed again before HeartBeat returns.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Collections.Generic;

using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

using MySql.Data.MySqlClient;

namespace ReaderUtils
{
	public class AgentStatus
	{
		#region Properties

		public string UtilityName { get; set; }
		public string ModuleName { get; set; }
		public string Version { get; set; }
		public string IpAddress { get; set; }
		public string SystemName { get; set; }
		#endregion

		#region Variables

        /// <summary>
        /// Holds only the most recent error text; each failure overwrites it and success does not
        /// clear it.
        /// </summary>
        public string errMsg = string.Empty;
        private MySqlConnection m_dbConn;
        private MySqlCommand m_dbCommand;
		private string m_databaseName = string.Empty;
        bool m_dbOK;

		#endregion


		/// <summary>
		/// Leaves the connection and command unset, so m_dbOK stays false and HeartBeat always
		/// returns false with "Database not setup".
		/// </summary>
		public AgentStatus()
		{
			//  Set database not ok
			m_dbOK = false;
		}
		public AgentStatus(string MySQLServer, int MySQLPort, string DatabaseName, string MySQLUserid, string MySQLPassword)
		{
            // Builds the MySQL connection string from the separate settings, with a 30 second
            // connect timeout and a 60 second command timeout.
            string connectionString = string.Format("data source={0};user id={1};password={2};database={3};port={4};Connect Timeout=30;Default Command Timeout=60",
                MySQLServer, MySQLUserid, MySQLPassword, DatabaseName, MySQLPort);
			Init(connectionString);
		}
		public AgentStatus(string connectionString)
		{
			Init(connectionString);
		}

		private void Init(string connectionString)
		{
            ModuleName = "Super Ticker";
			// These identify the running entry assembly and host, and they are written into the
			// status row on every heartbeat.
			UtilityName = ReaderHelper.AppName;
			Version = ReaderHelper.AppVersion;
			IpAddress = ReaderHelper.GetMyIPaddress();
			SystemName = System.Environment.MachineName;
			// Get Database name.  Needed.
			OdbcConnectionStringBuilder builder = new OdbcConnectionStringBuilder();
			// The ODBC builder is used only to split the string into key/value pairs. If there is
			// no "database" key, the schema name stays empty, the table check finds no table, and
			// HeartBeat fails with "Invalid database schema".
			builder.ConnectionString = connectionString;
			if (builder.ContainsKey("database"))
			{
				m_databaseName = builder["database"].ToString();
			}

			//  Create the connection
			try
			{
                m_dbConn = new MySqlConnection(connectionString);
			}
			catch (Exception ex)
			{
				errMsg = ex.Message;
			}

			// Create a command block and bind it to the connection

            m_dbCommand = new MySqlCommand();

			if (m_dbCommand != null)
			{
				m_dbCommand.CommandType = CommandType.Text;
				// The command is bound once to this connection; DBConnect later opens and closes
				// that same connection around each heartbeat.
				m_dbCommand.Connection = m_dbConn;
			}

			// Test Connection
			if (DBConnect())
			{
				//  Set database is ok because you can connect
				m_dbOK = true;
				//  Immediately disconnect the database
				DBDisconnect();
			}
			else
			{
				// Set database not ok
				m_dbOK = false;
			}
		}

		//  Heartbeat()
		public bool HeartBeat(bool ok, string message, int minutes)
		{
			// m_dbOK is set only by the connection test in Init, so HeartBeat does nothing unless
			// that first test succeeded.
			if (!m_dbOK)
			{
				// Set database not ok
				errMsg = "Database not setup";
				return false;
			}

			MySqlDataReader dbReader = null;

			// The status column gets a single letter: "G" when ok is true, "R" otherwise.
			string theStatus = ok ? "G" : "R";

			try
			{
				if (DBConnect())
				{
					//  See if the table utility_status exists
					m_dbCommand.CommandText = "SELECT count(*) " +
						"FROM information_schema.tables " +
						"WHERE table_schema = @schema " +
							"AND table_name = 'utility_status'";

					// Parameters must be cleared because the same command object carries the
					// parameters of the previous statement.
					m_dbCommand.Parameters.Clear();
					m_dbCommand.Parameters.AddWithValue("schema", m_databaseName);

					dbReader = m_dbCommand.ExecuteReader();

					//  If there are no records, then the table does not exist
					if (dbReader.HasRows)
					{
						dbReader.Read();
						// count(*) returns one row, so a value of 0 means the table is absent from
						// this schema.
						int tableExists = dbReader.GetInt32(0);
						dbReader.Close();

						if (tableExists == 0)
						{
							errMsg = "Invalid database schema";
							DBDisconnect();
							return false;
						}
					}
					else
					{
						dbReader.Close();
					}

					//  If we made it here, the table exists. Start checking the records
					m_dbCommand.CommandText = "SELECT id FROM utility_status WHERE " +
						"UtilityName = @utilityName AND Module = @module";

                    // Looks up every row already stored for this utility name and module.
                    m_dbCommand.Parameters.Clear();

                    m_dbCommand.Parameters.AddWithValue("utilityName", UtilityName);
                    m_dbCommand.Parameters.AddWithValue("module", ModuleName);

					dbReader = m_dbCommand.ExecuteReader();

					if (dbReader.HasRows)
					{
						dbReader.Read();
						// The first returned row is kept and updated; any further rows are
						// duplicates. For example, if ids 7, 9 and 12 come back in that order, 7
						// is updated and 9 and 12 are deleted. With no ORDER BY, which row comes
						// first is up to the server.
						int itemId = dbReader.GetInt32(0);

						//  keep track of the other items to delete
						List<int> itemsToDelete = new List<int>();

						while (dbReader.Read())
						{
							// if not null
							if (!dbReader.IsDBNull(0)) // not id
							{
								itemsToDelete.Add(dbReader.GetInt32(0));
							}
						}

						// The reader must be closed before the DELETE and UPDATE commands can run
						// on the same connection.
						if (!dbReader.IsClosed)
						{
							dbReader.Close();
						}

						//  Delete the items in the database
						foreach (int i in itemsToDelete)
						{
							// Each duplicate is removed with its own DELETE, one statement per id.
							m_dbCommand.CommandText = string.Format("DELETE FROM utility_status WHERE id = {0}", i);
							m_dbCommand.ExecuteNonQuery();
						}

						//  Update the last item to be 'now'
						m_dbCommand.CommandText = "UPDATE utility_status SET " +
							"StatusDetail=@statusDetail, Status=@status, StatusTime=CURRENT_TIMESTAMP, " +
								"NextRunTime=CURRENT_TIMESTAMP+INTERVAL @interval MINUTE, " +
							"Version=@ver, SystemIP=@sysIP, SystemName=@sysName WHERE id=@id";

						// NextRunTime is set to now plus the given minutes, so a heartbeat sent at
						// 10:00 with minutes = 15 sets it to 10:15.
						m_dbCommand.Parameters.Clear();

						m_dbCommand.Parameters.AddWithValue("statusDetail", message);
						m_dbCommand.Parameters.AddWithValue("status", theStatus);
						m_dbCommand.Parameters.AddWithValue("ver", Version);
						m_dbCommand.Parameters.AddWithValue("sysIP", IpAddress);
						// The machine name is read from the environment again here rather than
						// taken from SystemName.
						m_dbCommand.Parameters.AddWithValue("sysName", System.Environment.MachineName);
						m_dbCommand.Parameters.AddWithValue("id", itemId);
                        m_dbCommand.Parameters.AddWithValue("interval", minutes);

						m_dbCommand.ExecuteNonQuery();
					}
					else
					{
						//  There are no records.  Insert an item
						dbReader.Close();

						// When no row exists yet, a new row is inserted with the same values; the
						// id is not supplied by this statement.
						m_dbCommand.CommandText = "INSERT INTO utility_status " +
							"(Module,  UtilityName, Status, StatusDetail, Version, SystemIP, SystemName, NextRunTime) VALUES " +
							"(@module, @utilityName, @status, @statusDetail, @ver, @sysIP, @sysName, CURRENT_TIMESTAMP+INTERVAL @interval MINUTE)";

                        m_dbCommand.Parameters.Clear();

                        m_dbCommand.Parameters.AddWithValue("module", ModuleName);
                        m_dbCommand.Parameters.AddWithValue("utilityName", UtilityName);
                        m_dbCommand.Parameters.AddWithValue("status", theStatus);
                        m_dbCommand.Parameters.AddWithValue("statusDetail", message);
                        m_dbCommand.Parameters.AddWithValue("ver", Version);
                        m_dbCommand.Parameters.AddWithValue("sysIP", IpAddress);
                        m_dbCommand.Parameters.AddWithValue("sysName", System.Environment.MachineName);
                        m_dbCommand.Parameters.AddWithValue("interval", minutes);

						m_dbCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				//  close reader in case of failure
				if (dbReader != null && !dbReader.IsClosed)
				{
					// The reader may still be open if a query or read threw partway through, so it
					// is closed before the connection.
					dbReader.Close();
				}

				errMsg = ex.Message;

				// The connection is closed on the error path too, so a failed heartbeat does not
				// leave it open.
				DBDisconnect();

				return false;
			}

			DBDisconnect();

			return true;
		}

		/*DATABASE*****************************************************************/
		private bool DBConnect()
		{
			//  Always connect first
			try
			{
                // The connection is opened only if it is not already open, so calling this twice
                // in a row is harmless. Any exception, including one from a connection that was
                // never created, is turned into a false return with errMsg set.
                if (m_dbConn.State != ConnectionState.Open)
                {
                    m_dbConn.Open();
                }
			}
			catch (Exception ex)
			{
				errMsg = "Error connecting to the database: " + ex.Message;
				return false;
			}

			return true;
		}

		private bool DBDisconnect()
		{
			try
			{
				// The null check covers an instance whose connection was never created.
				if (m_dbConn != null)
				{
					m_dbConn.Close();
				}
			}
			catch (Exception ex)
			{
				errMsg = "Error disconnecting to the database: " + ex.Message;
				return false;
			}

			return true;
		}


	}
}
