using System;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace ReaderUtils
{
    /// <summary>
    /// Utility to look up an entity in another database by a "source key", like a feed name or RSS unique id.
    /// Returns the ID from the data_source table as an int.
    /// </summary>
    public class SourceTracking
    {
        // is it a brand new data source item
        private bool isNewId = false;
        public bool IsNew { get { return isNewId; } }

        /// <summary>
        /// enumeration of the standard feed types
        /// </summary>
        public enum SourceType
        {
            /// <summary>
            /// Members are stored by name, not by number, so reordering is harmless but renaming
            /// breaks lookups of existing rows.
            /// </summary>
            Weather,
            Story,
            Score,
            Event,
            Election,
            Closing,
            Finance,
            Traffic,
            Alert,
            Media,
            Program,
            Custom,
            SocialMedia,
            Poll
        }

        // generic database helper we can share - this object should already have its connection information
        private readonly MySqlDbHelper db;

        // app info in case we need it
        private readonly string appGuid = "";
        private readonly string appName = "";

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="dbHelper">initialized generic database helper</param>
        public SourceTracking(MySqlDbHelper dbHelper)
        {
            this.db = dbHelper;
            // Rows are scoped by app_guid, so every instance built in the same app reads and
            // writes the same set of sources.
            this.appGuid = ReaderHelper.AppGuid;
            this.appName = ReaderHelper.AppName;
        }

        /// <summary>
        /// constructor
        /// </summary>
        public SourceTracking(MySqlConnection conn, string instanceName = "")
        {
            // from an existing connection
            this.db = new MySqlDbHelper(conn, instanceName);
            this.appGuid = ReaderHelper.AppGuid;
            this.appName = ReaderHelper.AppName;
        }

        /// <summary>
        /// get the ID for a source name, adding to the tracking record if it doesn't exist
        /// </summary>
        /// <param name="sourceName">name of the source, like "New York Times"</param>
        /// <param name="sourceNameAbbreviation">abbreviation of the name, like "NYT"</param>
        /// <param name="sType">standard type key</param>
        /// <param name="url">a url encountered with the source ID, if any. this won't overwrite
        /// any value that already exists, the url is only set when the ID is initially created</param>
        /// <param name="customId">unique id for the source, if any</param>
        /// <returns>the ID for the source from the data_source database table</returns>
        /// <exception cref="InvalidOperationException">invalid state</exception>
        public int GetSourceId(string sourceName, string sourceNameAbbreviation, SourceType sType, string url = null, string customId = null)
        {
            // Possible only when a null helper was passed to the first constructor; the second
            // always builds one.
            if (this.db == null)
            {
                throw new InvalidOperationException("The database helper parameter is null so the source ID cannot be determined.");
            }

            // GetConnection(true) may hand back an already open connection the helper owns; it is
            // not disposed here so the helper can keep using it.
            MySqlConnection conn = this.db.GetConnection(true);
            if (conn != null)
            {
                // active one from the connection, we don't own this so it can't be used in a using block
                return this.GetSourceIdFromDatabase(conn, sourceName, sourceNameAbbreviation, sType, url, customId);
            }
            else
            {
                // Fallback when the helper has no live connection: a private connection is opened
                // from the connection string and closed when the lookup returns.
                using (MySqlConnection conn2 = new MySqlConnection(this.db.ConnectionString))
                {
                    conn2.Open();
                    return this.GetSourceIdFromDatabase(conn2, sourceName, sourceNameAbbreviation, sType, url, customId);
                }
            }
        }

        /// <summary>
        /// private worker function
        /// </summary>
        /// <param name="conn">mysql connection instance</param>
        /// <param name="sourceName">name of the source, like "New York Times"</param>
        /// <param name="sourceNameAbbreviation">abbreviation of the name, like "NYT"</param>
        /// <param name="sType">standard type key</param>
        /// <param name="url">a url encountered with the source ID, if any. this won't overwrite
        /// any value that already exists, the url is only set when the ID is initially created</param>
        /// <param name="customId">unique id for the source, if any</param>
        /// <returns>the ID for the source from the data_source database table</returns>
        private int GetSourceIdFromDatabase(MySqlConnection conn, string sourceName, string sourceNameAbbreviation, SourceType sType, string url = null, string customId = null)
        {
            int returnId = 0; // return value

            // The {0} slot takes either the name filter or the customID filter; only those two fixed
            // strings are formatted in, while all values go through parameters.
            string sqlGet = "SELECT `ID` FROM `data_source` WHERE `app_guid`=@appGuid AND `data_type`=@dataType {0};";
            // we should keep the app guid in it for now - there are some old duplicates around too
            string sqlCustom = string.IsNullOrEmpty(customId) ? " AND `name`=@sourceName" : " AND `customID`=@customId";

            string sqlAdd = "INSERT INTO `data_source` (`data_type`,`name`,`short_name`,`app_guid`,`app_name`,`url`,`customID`) VALUES (@dataType, @sourceName, @shortName, @appGuid, @appName, @url, @customId);";

            // When customId is empty the lookup is by source name within this app and type;
            // otherwise the customId alone picks the source.
            using (MySqlCommand cmd = new MySqlCommand(string.Format(sqlGet, sqlCustom), conn))
            {
                cmd.Parameters.AddWithValue("appGuid", this.appGuid);
                // The enum name, such as "Weather", is what is stored in data_type, so renaming an
                // enum member stops matching rows already stored under the old name.
                cmd.Parameters.AddWithValue("dataType", sType.ToString());
                // The customId parameter is always added even when the query text does not
                // reference it; the INSERT below reuses this same parameter, so it stores null or
                // empty as passed.
                cmd.Parameters.AddWithValue("customId", customId);
                cmd.Parameters.AddWithValue("sourceName", sourceName);
                object result = cmd.ExecuteScalar();
                if (result == null || result == DBNull.Value)
                {
                    // IsNew reflects only the most recent lookup on this instance, so callers
                    // sharing one instance across threads or calls must read it right after their
                    // own call.
                    isNewId = true;
                    // no result, add one
                    cmd.CommandText = sqlAdd;
                    cmd.Parameters.AddWithValue("shortName", sourceNameAbbreviation);
                    cmd.Parameters.AddWithValue("appName", this.appName);
                    cmd.Parameters.AddWithValue("url", url);
                    cmd.ExecuteNonQuery();
                    // LastInsertedId is the auto-increment ID of the row just inserted on this
                    // connection; Convert.ToInt32 throws OverflowException if it ever exceeds int
                    // range.
                    returnId = Convert.ToInt32(cmd.LastInsertedId);
                }
                else
                {
                    isNewId = false;
                    // use existing id
                    returnId = Convert.ToInt32(result);
                }
            }

            return returnId;
        }

        /// <summary>
        /// get the ID for a source name, adding to the tracking record if it doesn't exist
        /// </summary>
        /// <param name="sourceName">name of the source, like "New York Times"</param>
        /// <param name="sourceNameAbbreviation">abbreviation of the name, like "NYT"</param>
        /// <param name="sType">standard type key</param>
        /// <param name="url">a url encountered with the source ID, if any. this won't overwrite
        /// any value that already exists, the url is only set when the ID is initially created</param>
        /// <param name="customId">unique id for the source, if any</param>
        /// <returns>the ID for the source from the data_source database table</returns>
        /// <exception cref="InvalidOperationException">invalid state</exception>
        public async Task<int> GetSourceIdAsync(string sourceName, string sourceNameAbbreviation, SourceType sType, string url = null, string customId = null)
        {
            if (this.db == null)
            {
                throw new InvalidOperationException("The database helper parameter is null so the source ID cannot be determined.");
            }

            // Unlike the sync path, the async methods always go through GetConnectionAsync and
            // dispose the result, so they need a usable connection string up front.
            if (string.IsNullOrWhiteSpace(this.db.ConnectionString))
            {
                throw new ArgumentException("Connection string is missing. Did you create the db helper using complete connection parameters?", "dbHelper.ConnectionString");
            }

            int returnId = 0; // return value

            string sqlGet = "SELECT `ID` FROM `data_source` WHERE `app_guid`=@appGuid AND `data_type`=@dataType {0};";
            // we should keep the app guid in it for now - there are some old duplicates around too
            string sqlCustom = string.IsNullOrEmpty(customId) ? " AND `name`=@sourceName" : " AND `customID`=@customId";

            string sqlAdd = "INSERT INTO `data_source` (`data_type`,`name`,`short_name`,`app_guid`,`app_name`,`url`,`customID`) VALUES (@dataType, @sourceName, @shortName, @appGuid, @appName, @url, @customId);";

            // This connection is disposed after the lookup, so GetConnectionAsync must return a
            // connection the caller may close.
            using (MySqlConnection conn = await this.db.GetConnectionAsync(true))
            {
                using (MySqlCommand cmd = new MySqlCommand(string.Format(sqlGet, sqlCustom), conn))
                {
                    cmd.Parameters.AddWithValue("appGuid", this.appGuid);
                    cmd.Parameters.AddWithValue("customId", customId);
                    cmd.Parameters.AddWithValue("dataType", sType.ToString());
                    cmd.Parameters.AddWithValue("sourceName", sourceName);
                    object result = await cmd.ExecuteScalarAsync();
                    if (result == null || result == DBNull.Value)
                    {
                        // As in the sync path, an empty customId makes the SELECT match by name, so a
                        // new row is inserted when no source of this name exists yet.
                        isNewId = true;
                        // no result, add one
                        cmd.CommandText = sqlAdd;
                        cmd.Parameters.AddWithValue("shortName", sourceNameAbbreviation);
                        cmd.Parameters.AddWithValue("appName", this.appName);
                        cmd.Parameters.AddWithValue("url", url);
                        await cmd.ExecuteNonQueryAsync();
                        // Same int conversion as the sync path; an ID beyond int range throws.
                        returnId = Convert.ToInt32(cmd.LastInsertedId);
                    }
                    else
                    {
                        isNewId = false;
                        // use existing id
                        returnId = Convert.ToInt32(result);
                    }
                }
            }

            return returnId;
        }

        /// <summary>
        /// Get a list of data sources of the specified type.
        /// </summary>
        /// <param name="sType">standard type key</param>
        /// <returns>the data sources of that type for this app</returns>
        /// <exception cref="InvalidOperationException">invalid state</exception>
        /// <exception cref="ArgumentException">missing connection string</exception>
        public async Task<List<DataSource>> GetSourceListAsync(SourceType sType)
        {
            if (this.db == null)
            {
                throw new InvalidOperationException("The database helper parameter is null so the source ID cannot be determined.");
            }

            if (string.IsNullOrWhiteSpace(this.db.ConnectionString))
            {
                throw new ArgumentException("Connection string is missing. Did you create the db helper using complete connection parameters?", "dbHelper.ConnectionString");
            }

            // Returns an empty list, not null, when no sources of this type exist for the app.
            List<DataSource> results = new List<DataSource>();

            // IFNULL turns a null customID into an empty string so GetString(3) does not throw on
            // rows created without a custom id.
            string sqlGet = "SELECT `ID`, `name`, `short_name`, IFNULL(`customID`, '') FROM `data_source` WHERE `app_guid`=@appGuid AND `data_type`=@dataType;";

            using (MySqlConnection conn = await this.db.GetConnectionAsync(true))
            {
                using (MySqlCommand cmd = new MySqlCommand(sqlGet, conn))
                {
                    cmd.Parameters.AddWithValue("appGuid", this.appGuid);
                    cmd.Parameters.AddWithValue("dataType", sType.ToString());

                    using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            DataSource source = new DataSource()
                            {
                                Id = rdr.GetInt32(0),
                                Name = rdr.GetString(1),
                                ShortName = rdr.GetString(2),
                                CustomId = rdr.GetString(3)
                            };

                            results.Add(source);
                        }
                    }
                }
            }

            return results;
        }

    }
}
