using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using MySql.Data.MySqlClient;

using System.Net.NetworkInformation;


namespace ReaderUtils
{
    /// <summary>
    /// Keeps one row per product name and module in utility_status, with status "G" when ok and "R"
    /// otherwise. Database errors are caught and recorded in LastException and HasError rather than
    /// thrown.
    /// </summary>
    public class AgentStatus2
    {
        private readonly MySqlDbHelper db;

        // use it to determine if we allow runtime exceptions be thrown for the database operation
        // if set to false, then all runtime exception will be ignored
        // it is to compliment the IsTableAvailable check once it has determined that 
        // the solution does not have the table created by the administrator
        // 
        // NOTE: use with caution since the exceptions can be helpful for diagnostics
        public bool IsDbEnabled = true;

        // constructor
        public AgentStatus2(MySqlDbHelper dbHelper, Func<int> getSecondsToNextRunTime, string targetModuleName = "Super Ticker")
        {
            if (dbHelper == null)
            {
                throw new ArgumentNullException("dbHelper",
                    "A database connection helper must be available to the Agent Status to function.");
            }

            // Checked here so that the status methods can open connections without checking the
            // string again.
            if (String.IsNullOrWhiteSpace(dbHelper.ConnectionString))
            {
                throw new ArgumentException("Connection string is missing. Did you create the db helper using complete connection parameters?", "dbHelper.ConnectionString");
            }

            if (getSecondsToNextRunTime == null)
            {
                throw new ArgumentNullException("getSecondsToNextRunTime",
                    "A function to get the number of seconds to the next run time must be provided.");
            }

            ModuleName = targetModuleName;
            // This is invoked only when a status write sets the next run time, so the interval
            // reflects the schedule at the moment of the write.
            GetCurrentInterval = getSecondsToNextRunTime;

            db = dbHelper;

            // These identity values are read once, here. A later change of IP address or machine
            // name is not picked up until a new instance is created.
            ProductName = ReaderHelper.AppName;
            ProductVersion = ReaderHelper.AppVersion;
            MyIpAddress = ReaderHelper.GetMyIPaddress();
            MyMachineName = System.Environment.MachineName;
        }


        // public property to catch outside value
        public string ModuleName { get; set; }
        public Func<int> GetCurrentInterval { get; set; }

        public string ProductName { get; private set; }
        public string ProductVersion { get; private set; }
        public string MyIpAddress { get; private set; }
        public string MyMachineName { get; private set; }

        /// <summary>
        /// Holds the most recent failure. A later successful write does not clear it, so check
        /// HasError first.
        /// </summary>
        public Exception LastException { get; private set; }


        /// <summary>
        /// Becomes false only after a completed write. Calls that return early (disabled, no
        /// helper, or table missing) leave it unchanged.
        /// </summary>
        public bool HasError { get; private set; }


        /// <summary>
        /// Method that updates the utility_status table to reflect
        /// the current status of the agent/utility
        /// </summary>
        /// <param name="isOk">True means its ok to run again</param>
        /// <param name="statusDetail">Additional information about the current status</param>
        /// <param name="setNextRunTime">Updates the Next Run Time using the GetCurrentInterval method to get the interval</param>
        public void UpdateStatus(bool isOk, string statusDetail, bool setNextRunTime = true)
        {

            if (!IsDbEnabled) { return; }

            // bail out if there's no dbHelper
            if (db == null) { return; }

            // The schema name is escaped because it is formatted into the SQL text rather than
            // bound as a parameter.
            string cmdIsSupported = string.Format("SELECT count(*) FROM information_schema.tables WHERE table_schema = '{0}' AND table_name = 'utility_status'",
                MySql.Data.MySqlClient.MySqlHelper.EscapeString(db.MySQLDbName));


            string sqlCmdGet = "SELECT `ID` FROM utility_status WHERE `UtilityName` = @utilityName AND `Module` = @module";

            try
            {
                using (MySqlConnection conn = new MySqlConnection(db.ConnectionString))
                {
                    using (MySqlCommand cmd = new MySqlCommand(cmdIsSupported, conn))
                    {
                        conn.Open();

                        // check if the table exist in the database before doing all that is at below
                        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                        {
                            // yep we can't do that
                            return;
                        }

                        // From here on, parameters accumulate on this one command. The lookup's
                        // @utilityName and @module stay bound for the INSERT, which needs them.
                        cmd.CommandText = sqlCmdGet;

                        cmd.Parameters.AddWithValue("utilityName", ProductName);
                        cmd.Parameters.AddWithValue("module", ModuleName);

                        using (MySqlDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.HasRows)
                            {
                                // Only the first matching row is used. Other rows with the same
                                // product and module are never updated.
                                rdr.Read();

                                int id = rdr.GetInt32(0);
                                cmd.Parameters.AddWithValue("id", id);

                                if (setNextRunTime)
                                {
                                    // For example, an interval of 300 sets NextRunTime to five
                                    // minutes after the database server's current time.
                                    cmd.CommandText = 
                                        "UPDATE utility_status SET `StatusDetail`=@statusDetail, Status=@status, Version=@ver, SystemIP=@sysIP, SystemName=@sysName, NextRunTime=CURRENT_TIMESTAMP + INTERVAL @interval SECOND WHERE id=@id";
                                    
                                }
                                else
                                {
                                    cmd.CommandText = "UPDATE utility_status SET `StatusDetail`=@statusDetail, Status=@status, Version=@ver, SystemIP=@sysIP, SystemName=@sysName WHERE id=@id";
                                }
                            }
                            else
                            {
                                if (setNextRunTime)
                                {
                                    cmd.CommandText =
                                        "INSERT INTO utility_status (`Module`, `UtilityName`, `Status`, `StatusDetail`, `Version`, `SystemIP`, `SystemName`, `NextRunTime`) " +
                                        "VALUES (@module, @utilityName, @status, @statusDetail, @ver, @sysIP, @sysName, CURRENT_TIMESTAMP+INTERVAL @interval SECOND);";
                                }
                                else
                                {
                                    cmd.CommandText =
                                        "INSERT INTO utility_status (`Module`, `UtilityName`, `Status`, `StatusDetail`, `Version`, `SystemIP`, `SystemName`) " +
                                        "VALUES (@module, @utilityName, @status, @statusDetail, @ver, @sysIP, @sysName);";
                                }
                            }
                        }

                        // see if we need to fill the interval as it represents the time the utility runs next
                        // after this time the script or program or agent goes offline again.
                        if (setNextRunTime)
                        {
                            // Added after the lookup has run, because the lookup has no @interval.
                            cmd.Parameters.AddWithValue("interval", GetCurrentInterval() );
                        }

                        cmd.Parameters.AddWithValue("status", isOk ? "G" : "R");
                        cmd.Parameters.AddWithValue("statusDetail", statusDetail);
                        cmd.Parameters.AddWithValue("ver", ProductVersion);
                        cmd.Parameters.AddWithValue("sysIP", MyIpAddress);
                        cmd.Parameters.AddWithValue("sysName", MyMachineName);

                        // This runs after the reader's using block has ended, because a MySQL
                        // connection cannot execute another command while a reader is open on it.
                        cmd.ExecuteNonQuery();

                        HasError = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is swallowed here. Callers learn of it only through HasError and
                // LastException.
                LastException = ex;

                HasError = true;

                // Catch the exceptions.
            }
        }


        /// <summary>
        /// Checks if the Target Server Solution Database supports the utility_status table (and potentially the other connected triggers)
        /// Calling this method will set the value of the private field IsTableAvailable
        /// </summary>
        /// <returns>True means the Target Server Solution Database supports the utility_status table</returns>
        public async Task<bool> CheckIfSupportedAsync()
        {
            string cmdIsSupported = string.Format("SELECT count(*) FROM information_schema.tables WHERE table_schema = '{0}' AND table_name = 'utility_status'",
                MySqlHelper.EscapeString(db.MySQLDbName));
                

            try
            {
                // Reset first so that any failure path reports the table as missing.
                IsTableAvailable = false;

                if (db == null) { return false; }

                int result = Convert.ToInt32(await MySqlHelper.ExecuteScalarAsync(db.ConnectionString, cmdIsSupported));

                // The count is 1 when the table exists in the configured schema.
                IsTableAvailable = (result == 1);
            }
            catch (Exception)
            {
                IsTableAvailable = false;
            }

            return IsTableAvailable;
        }


        /// <summary>
        /// Stays false until CheckIfSupportedAsync succeeds. While it is false, UpdateStatusAsync
        /// does nothing.
        /// </summary>
        private bool IsTableAvailable;

        /// <summary>
        /// This is the async form of UpdateStatus. It relies on the cached table check instead of
        /// querying information_schema on each call, and each MySqlHelper call opens its own
        /// connection.
        /// </summary>
        public async Task UpdateStatusAsync(bool isOk, string statusDetail, bool setNextRunTime = true)
        {
            if (!IsDbEnabled || !IsTableAvailable) { return; }

            if (db?.ConnectionString == null) { return;  }

            string sqlCmdGet = "SELECT `ID` FROM utility_status WHERE `UtilityName` = @utilityName AND `Module` = @module";

            try
            {
                // The lookup receives all seven parameters even though it uses only two. The same
                // list is reused for the write.
                List<MySqlParameter> sqlParams = new List<MySqlParameter>() 
                {
                    new MySqlParameter("utilityName", ProductName),
                    new MySqlParameter("module", ModuleName),
                    new MySqlParameter("status", isOk ? "G" : "R"),
                    new MySqlParameter("statusDetail", statusDetail),
                    new MySqlParameter("ver", ProductVersion),
                    new MySqlParameter("sysIP", MyIpAddress),
                    new MySqlParameter("sysName", MyMachineName)
                };


                string cmdText;

                using (MySqlDataReader rdr =  await MySqlHelper.ExecuteReaderAsync(db.ConnectionString,
                    sqlCmdGet, sqlParams.ToArray()))
                {
                    if (rdr.HasRows)
                    {
                        await rdr.ReadAsync();

                        int id = rdr.GetInt32(0);
                        sqlParams.Add(new MySqlParameter("id", id));

                        if (setNextRunTime)
                        {
                            cmdText =
                                "UPDATE utility_status " +
                                "SET `StatusDetail`=@statusDetail, Status=@status, Version=@ver, SystemIP=@sysIP, SystemName=@sysName, NextRunTime=CURRENT_TIMESTAMP + INTERVAL @interval SECOND " +
                                "WHERE id=@id";

                        }
                        else
                        {
                            cmdText =
                                "UPDATE utility_status " +
                                "SET `StatusDetail`=@statusDetail, Status=@status, Version=@ver, SystemIP=@sysIP, SystemName=@sysName " +
                                "WHERE id=@id";
                        }
                    }
                    else
                    {
                        if (setNextRunTime)
                        {
                            cmdText =
                                "INSERT INTO utility_status (`Module`, `UtilityName`, `Status`, `StatusDetail`, `Version`, `SystemIP`, `SystemName`, `NextRunTime`) " +
                                "VALUES (@module, @utilityName, @status, @statusDetail, @ver, @sysIP, @sysName, CURRENT_TIMESTAMP+INTERVAL @interval SECOND);";
                        }
                        else
                        {
                            cmdText =
                                "INSERT INTO utility_status (`Module`, `UtilityName`, `Status`, `StatusDetail`, `Version`, `SystemIP`, `SystemName`) " +
                                "VALUES (@module, @utilityName, @status, @statusDetail, @ver, @sysIP, @sysName);";
                        }
                    }
                }

                // see if we need to fill the interval as it represents the time the utility runs next
                // after this time the script or program or agent goes offline again.
                if (setNextRunTime)
                {
                    // Added after the lookup, which has no @interval.
                    sqlParams.Add(new MySqlParameter("interval", GetCurrentInterval()));
                }

                // Issued after the reader has been disposed, on a separate connection.
                await MySqlHelper.ExecuteNonQueryAsync(db.ConnectionString, cmdText, sqlParams.ToArray());

                HasError = false;
            }
            catch (Exception ex)
            {
                LastException = ex;

                HasError = true;

                // Catch the exceptions.
            }
        }
    }
}
