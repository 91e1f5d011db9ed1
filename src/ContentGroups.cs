/*
 * Checks user credentials and lists the content groups a user can reach, in a MySQL database whose
 * location comes from explicit server parameters or from preferences fetched through FlowConnect.
 * Each public overload turns its inputs into a MySqlConnection and passes it to the
 * connection-based ValidateFlowCredentials or GetContentGroups. Those methods read the user row
 * from sr_users and compare the supplied password with the stored PBKDF2 string through
 * ValidatePassword. Failures are caught and returned as false. The ValidateFlowCredentials
 * overloads also return an error message, with any password in a connection string masked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using System.Security.Cryptography;
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;

namespace ReaderUtils
{
    public static class ContentGroups
    {
        // These constants may be changed without breaking existing hashes.
        public const int SaltByteSize = 16;
        /// <summary>
        /// HashPassword uses the salt size, this size and the iteration count only for new hashes.
        /// ValidatePassword takes the iterations and salt from the stored string and the output
        /// length from the decoded hash, so stored values keep validating.
        /// </summary>
        public const int HashByteSize = 20;
        public const int Pbkdf2Iterations = 10000;
    
        // These constants define the encoding and may not be changed.
        public const int VersionIndex = 0;
        /// <summary>
        /// These are the positions of the parts after splitting a stored hash on the delimiter. For
        /// example, "V01;10000;salt;hash" gives "V01" at 0, "10000" at 1, the Base64 salt at 2 and
        /// the Base64 hash at 3.
        /// </summary>
        public const int IterationIndex = 1;
        public const int SaltIndex = 2;
        public const int Pbkdf2Index = 3;

        /// <summary>
        /// Separates the four parts of a stored hash string; HashPassword writes the same character
        /// as a literal semicolon.
        /// </summary>
        private const char delimiter = ';';


        /// <summary>
        /// With no extra parameters the connection string carries only server, credentials, port
        /// and database. Otherwise it adds a 30-second connection timeout and a 60-second command
        /// timeout unless dbParams names them, then appends dbParams verbatim. For example,
        /// "SslMode=None" names neither key, so both timeouts are set and ";SslMode=None" is
        /// appended at the end.
        /// </summary>
        private static string CreateConnectionString(string dbServer, string dbName, int dbPort, string dbUser, string dbPassword, string dbParams = null)
        {
            MySqlConnectionStringBuilder mysqlCSB = new MySqlConnectionStringBuilder
            {
                Server = dbServer,
                UserID = dbUser,
                Password = dbPassword,
                Port = (uint)dbPort,
                Database = dbName
            };

            string output = mysqlCSB.ConnectionString;

            if (!string.IsNullOrWhiteSpace(dbParams))
            {
                // add connection timeout and command timeout if they're not part of the dbParams being specified
                bool isAdded = false;
                // The key check is a lowercase substring match, so a caller's own setting
                // suppresses the default whatever its letter case.
                string testStr = dbParams.ToLower();

                if (!testStr.Contains("connectiontimeout"))
                {
                    // the default connection timeout is 15
                    // we'll set it to 30
                    mysqlCSB.ConnectionTimeout = 30;
                    isAdded = true;
                }

                if (!testStr.Contains("defaultcommandtimeout"))
                {
                    mysqlCSB.DefaultCommandTimeout = 60;
                    isAdded = true;
                }

                // rebuild the connection string if one of the changes above has shaped it
                if (isAdded) { output = mysqlCSB.ConnectionString; }

                // Add the desired flags
                output += ";" + dbParams;
            }

            return output;
        }

        // Error messages show a connection string with its password masked.
        private static string HidePassword(string connectionString)
        {
            // Replaces the value of any password or pwd key, whether quoted or running up to the
            // next semicolon, with five asterisks and keeps the key as written. For example,
            // "Server=a;Password='x;y'" becomes "Server=a;Password=*****". A null input yields an
            // empty string.
            return Regex.Replace(connectionString ?? "", @"\b(password|pwd)\s*=\s*('[^']*'|""[^""]*""|[^;]*)", "$1=*****", RegexOptions.IgnoreCase);
        }


        /// <summary>
        /// Discards the error message produced by the overload below.
        /// </summary>
        public static bool ValidateFlowCredentials(string url, string userid, string password)
        {
            string _errorMsg = "";

            return ValidateFlowCredentials(url, userid, password, out _errorMsg);
        }

        /// <summary>
        /// Reads DBLocation, DBLogin, DBPassword, DBName and DBPort from the server's preferences
        /// and checks the credentials against that database; an empty port becomes 0. An exception
        /// here, such as a non-numeric port, gives a message naming the data source, database and
        /// login but not the password.
        /// </summary>
        public static bool ValidateFlowCredentials(string url, string userid, string password, out string errorMsg)
        {
            bool result = false;
            errorMsg = "";

            string dataSource = string.Empty;
            string login = string.Empty;
            string dbpassword = string.Empty;
            string db = string.Empty;
            string dbPort = string.Empty;

            

            try
            {
                FlowConnect fc = new FlowConnect(url);

                if (fc != null)
                {
                    ICollection<FlowPreferenceItem> prefKeyList = fc.GetPreferences();

                    // GetPreferences does not throw; after a failed fetch the exception is read
                    // from this property and the returned list is empty, so every value read below
                    // comes back as an empty string.
                    Exception flowConnException = fc.GetPreferencesException;

                    if (flowConnException != null)
                    {
                        errorMsg = flowConnException.Message;
                    }

                    dataSource = prefKeyList.GetValue("DBLocation");
                    login = prefKeyList.GetValue("DBLogin");
                    dbpassword = prefKeyList.GetValue("DBPassword");
                    db = prefKeyList.GetValue("DBName");
                    dbPort = prefKeyList.GetValue("DBPort");

                    return ValidateFlowCredentials(dataSource, db, string.IsNullOrEmpty(dbPort) ? 0 : Convert.ToInt32(dbPort), login, dbpassword, userid, password, out errorMsg);
                }
            }
            catch(Exception ex)
            {
                errorMsg = ex.Message + " : [data source='" + dataSource + "', database='" + db + "', user id='" + login + "']";

                return false;
            }

            return result;
        }
        
        /// <summary>
        /// When dbParams is left null, the connection string gets no timeout settings.
        /// </summary>
        public static bool ValidateFlowCredentials(string dbServer, string dbName, int dbPort, string dbUser, string dbPassword, string flowUserId, string flowPassword, string dbParams = null)
        {
            string _errorMsg;

            return ValidateFlowCredentials(dbServer, dbName, dbPort, dbUser, dbPassword, flowUserId, flowPassword, dbParams, out _errorMsg);
        }

        /// <summary>
        /// Builds the connection string without extra parameters, so no timeouts are added.
        /// </summary>
        public static bool ValidateFlowCredentials(string dbServer, string dbName, int dbPort, string dbUser, string dbPassword, string flowUserId, string flowPassword, out string errorMsg)
        {
            return ValidateFlowCredentialsWithString(CreateConnectionString(dbServer, dbName, dbPort, dbUser, dbPassword), flowUserId, flowPassword, out errorMsg);
        }

        public static bool ValidateFlowCredentials(string dbServer, string dbName, int dbPort, string dbUser, string dbPassword, string flowUserId, string flowPassword, string dbParams, out string errorMsg)
        {
            return ValidateFlowCredentialsWithString(CreateConnectionString(dbServer, dbName, dbPort, dbUser, dbPassword, dbParams), flowUserId, flowPassword, out errorMsg);
        }

        /// <summary>
        /// The connection is created here and disposed when the check returns. An exception thrown
        /// outside the inner check, such as one for a malformed connection string, is reported with
        /// the password masked.
        /// </summary>
        public static bool ValidateFlowCredentialsWithString(string connectionString, string flowUserId, string flowPassword, out string errorMsg)
        {
            bool returnValue = false;
            errorMsg = "";

            try
            {

                using (MySqlConnection conn = new MySqlConnection(connectionString))
                {
                    returnValue = ValidateFlowCredentials(conn, flowUserId, flowPassword, out errorMsg);
                }
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message + " : [" + HidePassword(connectionString) + "]";
                return false;
            }

            return returnValue;
        }


        /// <summary>
        /// Looks up the first sr_users row for the name and compares the password with its stored
        /// hash. The connection is opened only if it is closed and is not closed here, so the
        /// caller owns it. An unknown user gives false with an empty message. A stored hash that
        /// cannot be parsed makes ValidatePassword throw, and the catch reports it.
        /// </summary>
        public static bool ValidateFlowCredentials(MySqlConnection conn, string flowUserId, string flowPassword, out string errorMsg)
        {
            bool returnValue = false;
            errorMsg = "";

            try
            {
                using (MySqlCommand cmd = new MySqlCommand("SELECT ID, usr_password " +
                                                       "FROM sr_users WHERE usr_username=@user", conn))
                {
                    cmd.Parameters.AddWithValue("@user", flowUserId);

                    if (conn.State == System.Data.ConnectionState.Closed) { conn.Open(); }

                    using (MySqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.HasRows && rdr.Read())
                        {
                            string dbPassword = rdr.GetString(1);

                            return ValidatePassword(flowPassword, dbPassword);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message + " : ConnectionString used: " + HidePassword(conn.ConnectionString);
                
                return false;
            }

            return returnValue;
        }



        /// <summary>
        /// Resolves the database settings from the server's preferences in the same way as
        /// ValidateFlowCredentials, then delegates; any exception returns false with an empty
        /// dictionary.
        /// </summary>
        public static bool GetContentGroups(string url, string userid, string password,
                                            out Dictionary<string, int> contentGroups)
        {
            contentGroups = new Dictionary<string, int>();

            try
            {
                FlowConnect fc = new FlowConnect(url);

                if (fc != null)
                {
                    ICollection<FlowPreferenceItem> prefKeyList = fc.GetPreferences();
                    

                    string dbPort = prefKeyList.GetValue("DBPort");

                    int dbPortInt = string.IsNullOrEmpty(dbPort) ? 0 : Convert.ToInt32(dbPort);

                    return GetContentGroups(
                        prefKeyList.GetValue("DBLocation"),
                        prefKeyList.GetValue("DBName"),
                        dbPortInt,
                        prefKeyList.GetValue("DBLogin"),
                        prefKeyList.GetValue("DBPassword"),
                        userid, password,
                        out contentGroups);
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Always uses a 30-second connection timeout and a 60-second command timeout, and accepts
        /// no extra parameters.
        /// </summary>
        public static bool GetContentGroups(string dbServer, string dbName, int dbPort, string dbUser, string dbPassword,
                                            string userid, string password, out Dictionary<string, int> contentGroups)
        {
            contentGroups = new Dictionary<string, int>();

            try
            {
                string connection = new MySqlConnectionStringBuilder { Server = dbServer, UserID = dbUser, Password = dbPassword, Database = dbName, Port = (uint)dbPort, ConnectionTimeout = 30, DefaultCommandTimeout = 60 }.ConnectionString;

                using (MySqlConnection conn = new MySqlConnection(connection))
                {
                    return GetContentGroups(conn, userid, password, out contentGroups);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Takes extra connection parameters through CreateConnectionString, which adds the same
        /// timeouts only when dbParams does not name them.
        /// </summary>
        public static bool GetContentGroups(string dbServer, string dbName, int dbPort, string dbUser, string dbPassword,  string dbParams,
                                            string userid, string password, out Dictionary<string, int> contentGroups)
        {
            contentGroups = new Dictionary<string, int>();

            try
            {
                // build the connection string
                string connStr = CreateConnectionString(dbServer, dbName, dbPort, dbUser, dbPassword, dbParams);

                using (MySqlConnection conn = new MySqlConnection(connStr))
                {
                    return GetContentGroups(conn, userid, password, out contentGroups);
                }
            }
            catch
            {
                return false;
            }
        }

        
        /// <summary>
        /// Maps hub names to hub IDs for a user whose password matches. A NULL usr_hub marks an
        /// admin, who gets a "Global" entry with ID 0 plus every hub. Other users get only the hubs
        /// linked to their ID in sr_users_hub_access, in name order. The connection is opened if
        /// closed and left open for the caller.
        /// </summary>
        public static bool GetContentGroups(MySqlConnection dbConn, string userid, string password, out Dictionary<string, int> contentGroups)
        {
            contentGroups = new Dictionary<string, int>();

            try
            {
                using (MySqlCommand cmd = new MySqlCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Connection = dbConn;
                    if (dbConn.State == ConnectionState.Closed) { dbConn.Open(); }

                    // Get Uid and Pass
                    int dbUserId = 0;
                    string dbPassword = string.Empty;
                    bool adminUser = false;


                    cmd.CommandText = "SELECT ID, usr_password, usr_hub FROM sr_users WHERE usr_username=@user";
                    cmd.Parameters.AddWithValue("@user", userid);

                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            dbUserId = dr.GetInt32(0);
                            dbPassword = dr.GetString(1);
                            adminUser = dr.IsDBNull(2);
                        }
                    }


                    // Still 0 when no row matched the user name, so an unknown user returns false
                    // before any password work.
                    if (dbUserId == 0)
                    {
                        return false;
                    }

                    // validate password
                    if (ValidatePassword(password, dbPassword))
                    {
                        // get the datasources associated
                        if (adminUser)
                        {
                            contentGroups.Add("Global", 0);

                            cmd.CommandText = "SELECT ID, hub_name FROM sr_users_hub ORDER BY hub_name";
                            // The command is reused, so clearing drops the @user parameter left
                            // over from the user query.
                            cmd.Parameters.Clear();
                        }
                        else
                        {
                            cmd.CommandText = "SELECT H.ID, H.hub_name FROM sr_users_hub H, sr_users_hub_access A WHERE A.hubID=H.ID AND A.userID=@userid ORDER BY H.hub_name";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@userid", dbUserId);
                        }

                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // Add throws on a repeated hub name, including a hub named Global
                                // for an admin. The catch then returns false, while the dictionary
                                // keeps the entries added so far.
                                contentGroups.Add(dr.GetString(1), dr.GetInt32(0));
                            }
                        }

                        return true;
                    }

                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Produces the format ValidatePassword reads: "V01", the iteration count, the Base64 salt
        /// and the Base64 hash, joined by semicolons. With 16 salt bytes and 20 hash bytes this is
        /// "V01;10000;" followed by 24 and then 28 Base64 characters.
        /// </summary>
        private static string HashPassword(string password)
        {
            byte[] salt = new byte[SaltByteSize];

            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
            }

            var hash = PBKDF2(password, salt, Pbkdf2Iterations, HashByteSize);

            return "V01;" + Pbkdf2Iterations.ToString() + ";" + Convert.ToBase64String(salt) + ";" + Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Matches the start of a stored hash such as "V01;": a V, two digits and the delimiter.
        /// </summary>
        public static string VersionPattern = @"^V\d\d;";

        /// <summary>
        /// Splits the stored string and reads the version by dropping its first character, so "V01"
        /// gives 1. It then recomputes PBKDF2 with the stored iterations, salt and hash length, and
        /// only version 1 can return true. Too few parts, a non-numeric field or invalid Base64
        /// throws to the caller, whose catch returns false.
        /// </summary>
        private static bool ValidatePassword(string password, string correctHash)
        {
            bool returnValue = false;

            string[] split = correctHash.Split(delimiter);

            // The only implemented version of the hash method is 1
            int version = int.Parse(split[VersionIndex].Substring(1));
            int iterations = int.Parse(split[IterationIndex]);
            byte[] salt = Convert.FromBase64String(split[SaltIndex]);
            byte[] hash = Convert.FromBase64String(split[Pbkdf2Index]);

            if (version == 1)
            {
                var testHash = PBKDF2(password, salt, iterations, hash.Length);
                returnValue = SlowEquals(hash, testHash);
            }

            return returnValue;
        }

        /// <summary>
        /// Starts the difference with the XOR of the two lengths, so unequal lengths never compare
        /// equal. It then ORs in the XOR of every byte pair up to the shorter length, without
        /// stopping at the first mismatch. For example, [1,2] and [1,3] leave diff at 2^3 = 1 and
        /// return false.
        /// </summary>
        private static bool SlowEquals(IList<byte> a, IList<byte> b)
        {
            // It is a known condition that lengths will always match
            // in our case so we do not pad the list here
            uint diff = (uint)a.Count ^ (uint)b.Count;

            for (int i = 0; i < a.Count && i < b.Count; i++)
            {
                diff |= (uint)a[i] ^ (uint)b[i];
            }

            return diff == 0;
        }

        /// <summary>
        /// Derives outputBytes bytes with Rfc2898DeriveBytes, which uses HMAC-SHA1 with this
        /// constructor; the iteration count must be set before GetBytes for it to apply.
        /// </summary>
        private static byte[] PBKDF2(string password, byte[] salt, int iterations, int outputBytes)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt))
            {
                pbkdf2.IterationCount = iterations;
                return pbkdf2.GetBytes(outputBytes);
            }
        }

    }
}
