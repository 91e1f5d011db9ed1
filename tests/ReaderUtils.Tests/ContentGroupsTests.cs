/*
 * Tests the password check and the hub lookup of ContentGroups through every overload: separate
 * settings with and without extra connection options, a connection string, a MySqlConnection and
 * the Flow server address. xunit creates a new instance for each test, so the constructor rebuilds
 * the users and hubs every time. The hubs get fresh ids, so their ids are read back and not
 * written into the tests.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using Xunit;

namespace ReaderUtils.Tests
{
	public class ContentGroupsTests
	{
		/// <summary>
		/// A MySQL Connector/NET option added to the connection string by the overloads that take
		/// extra parameters.
		/// </summary>
		private const string ExtraParams = "AllowZeroDateTime=true";

		private readonly int newsId, sportsId;

		/// <summary>
		/// An administrator, an editor granted the News hub, and the News and Sports hubs.
		/// </summary>
		public ContentGroupsTests()
		{
			// Each password is stored through TestDb.HashPassword, which draws a new random salt,
			// so the stored hashes differ on every run even for the same password.
			TestDb.Execute("DELETE FROM sr_users_hub_access; DELETE FROM sr_users_hub; DELETE FROM sr_users;" +
				"INSERT INTO sr_users_hub (hub_name) VALUES ('Sports'), ('News');" +
				"INSERT INTO sr_users (usr_username, usr_password, usr_hub) VALUES ('admin', @adminHash, NULL), ('editor', @editorHash, 1);" +
				"INSERT INTO sr_users_hub_access (hubID, userID) SELECT H.ID, U.ID FROM sr_users_hub H, sr_users U WHERE H.hub_name='News' AND U.usr_username='editor'",
				new MySqlParameter("adminHash", TestDb.HashPassword("admin-pw")), new MySqlParameter("editorHash", TestDb.HashPassword("editor-pw")));
			// The (int) cast unboxes, so it only works while the ID column comes back as a signed
			// 32-bit value.
			newsId = (int)TestDb.Scalar("SELECT ID FROM sr_users_hub WHERE hub_name='News'");
			sportsId = (int)TestDb.Scalar("SELECT ID FROM sr_users_hub WHERE hub_name='Sports'");
		}

		private static MySqlConnection Connection()
		{
			// The connection is returned unopened, so the overloads that take a connection receive
			// it closed.
			return new MySqlConnection(TestDb.Helper().ConnectionString);
		}

		[Fact]
		public void ValidateFlowCredentials_AcceptsTheStoredPassword()
		{
			string error;
			// The overload without an error output is checked too.
			Assert.True(ContentGroups.ValidateFlowCredentials(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "editor", "editor-pw"));
			Assert.True(ContentGroups.ValidateFlowCredentials(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "editor", "editor-pw", ExtraParams, out error), error);
			Assert.True(ContentGroups.ValidateFlowCredentialsWithString(TestDb.Helper().ConnectionString, "admin", "admin-pw", out error), error);
			using (MySqlConnection conn = Connection())
			{
				Assert.True(ContentGroups.ValidateFlowCredentials(conn, "admin", "admin-pw", out error), error);
			}
		}

		[Fact]
		public void ValidateFlowCredentials_RefusesWrongPasswordAndUnknownUser()
		{
			string error;
			Assert.False(ContentGroups.ValidateFlowCredentials(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "editor", "admin-pw", out error));
			// A wrong password gives false with an empty error, which tells a refusal apart from a
			// failure to connect.
			Assert.Equal("", error);
			Assert.False(ContentGroups.ValidateFlowCredentials(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "nobody", "editor-pw", out error));
			Assert.False(ContentGroups.ValidateFlowCredentials(TestDb.Server, TestDb.Name, TestDb.ClosedPort, TestDb.User, TestDb.Password, "editor", "editor-pw", out error));
			// A connection failure reports the connection string used, and the next assert checks
			// that the password is not part of that text.
			Assert.Contains("ConnectionString used", error);
			Assert.DoesNotContain("password=" + TestDb.Password, error, StringComparison.OrdinalIgnoreCase);
			// A connection string with an unknown option fails, and the error must still not echo
			// the password it held.
			Assert.False(ContentGroups.ValidateFlowCredentialsWithString("server=127.0.0.1;password=secret-pw;no such option=1", "editor", "editor-pw", out error));
			Assert.DoesNotContain("secret-pw", error);
		}

		[Fact]
		public void GetContentGroups_GivesAdministratorEveryHubAndEditorItsOwn()
		{
			Dictionary<string, int> groups;
			Assert.True(ContentGroups.GetContentGroups(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "admin", "admin-pw", out groups));
			// The administrator, whose usr_hub is NULL, gets an extra "Global" entry with id 0
			// besides every hub.
			Assert.Equal(new Dictionary<string, int> { { "Global", 0 }, { "News", newsId }, { "Sports", sportsId } }, groups);

			// In this overload the extra parameters come before the user name, while in
			// ValidateFlowCredentials they follow the database password.
			Assert.True(ContentGroups.GetContentGroups(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, ExtraParams, "editor", "editor-pw", out groups));
			Assert.Equal(new Dictionary<string, int> { { "News", newsId } }, groups);

			using (MySqlConnection conn = Connection())
			{
				Assert.True(ContentGroups.GetContentGroups(conn, "editor", "editor-pw", out groups));
				Assert.Equal(new Dictionary<string, int> { { "News", newsId } }, groups);
			}
		}

		[Fact]
		public void GetContentGroups_FailsOnWrongPasswordOrUnknownUser()
		{
			Dictionary<string, int> groups;
			Assert.False(ContentGroups.GetContentGroups(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "admin", "editor-pw", out groups));
			// The output dictionary is set even on failure, empty rather than null.
			Assert.Empty(groups);
			Assert.False(ContentGroups.GetContentGroups(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "nobody", "admin-pw", out groups));
			Assert.Empty(groups);
		}

		[Fact]
		public void FlowServerAddress_GivesTheDatabaseToCheckAgainst()
		{
			string error;
			// This overload gets the database to check against from the Flow server's preferences,
			// which is why FlowUrl is enough here.
			Assert.True(ContentGroups.ValidateFlowCredentials(TestDb.FlowUrl, "editor", "editor-pw", out error), error);
			Assert.False(ContentGroups.ValidateFlowCredentials(TestDb.FlowUrl, "editor", "wrong"));

			Dictionary<string, int> groups;
			Assert.True(ContentGroups.GetContentGroups(TestDb.FlowUrl, "editor", "editor-pw", out groups));
			Assert.Equal(new Dictionary<string, int> { { "News", newsId } }, groups);
		}
	}
}
