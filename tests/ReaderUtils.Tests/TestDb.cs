using System;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;

namespace ReaderUtils.Tests
{
	/// <summary>
	/// The databases and stand-ins that run-tests.sh sets up: readerutils_test loaded from
	/// sql/schema.sql, readerutils_empty without tables, and the Flow stand-in of stubs/.
	/// </summary>
	public static class TestDb
	{
		public const string Server = "127.0.0.1";
		public const int Port = 3306;
		public const string Name = "readerutils_test";
		public const string EmptyName = "readerutils_empty";
		public const string User = "readerutils";
		public const string Password = "readerutils";
		public const int ClosedPort = 1;
		public const string FlowUrl = "http://127.0.0.1:8731";

		public static MySqlDbHelper Helper(string database = Name, int port = Port)
		{
			return new MySqlDbHelper(Server, port.ToString(), database, User, Password);
		}

		public static object Scalar(string sql, params MySqlParameter[] parameters)
		{
			return MySqlHelper.ExecuteScalar(Helper().ConnectionString, sql, parameters);
		}

		public static void Execute(string sql, params MySqlParameter[] parameters)
		{
			MySqlHelper.ExecuteNonQuery(Helper().ConnectionString, sql, parameters);
		}

		/// <summary>
		/// A password hash as ContentGroups reads it: "V01;iterations;base64 salt;base64 PBKDF2-SHA1 hash".
		/// </summary>
		public static string HashPassword(string password)
		{
			byte[] salt = Guid.NewGuid().ToByteArray();
			using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt, 1000))
			{
				return "V01;1000;" + Convert.ToBase64String(salt) + ";" + Convert.ToBase64String(pbkdf2.GetBytes(20));
			}
		}
	}
}
