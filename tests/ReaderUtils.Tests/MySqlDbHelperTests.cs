/*
 * Tests how MySqlDbHelper connects, from separate settings, from an existing connection or to a
 * closed port, and how GetConfigValueAsync reads smc_preferences.
 */
using System.Data;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace ReaderUtils.Tests
{
	public class MySqlDbHelperTests
	{
		[Fact]
		public async Task Helper_ConnectsFromSettingsOrFromAConnection()
		{
			// Every argument after the password is passed as it stands, with a Connector/NET
			// option last.
			MySqlDbHelper helper = new MySqlDbHelper(TestDb.Server, TestDb.Port.ToString(), TestDb.Name, TestDb.User, TestDb.Password, "test", "", "AllowZeroDateTime=true");
			using (MySqlConnection conn = await helper.GetConnectionAsync())
			{
				Assert.Equal(ConnectionState.Open, conn.State);
			}
			Assert.True(await helper.ConnectAsync());

			using (MySqlConnection existing = new MySqlConnection(helper.ConnectionString))
			{
				MySqlDbHelper fromConnection = new MySqlDbHelper(existing);
				Assert.True(fromConnection.Connect());
				Assert.True(await fromConnection.ConnectAsync());
				// The wrapped connection is handed back as the same object, not a copy.
				Assert.Same(existing, fromConnection.GetConnection());
				// The database name comes from the wrapped connection's settings.
				Assert.Equal(TestDb.Name, fromConnection.MySQLDbName);
			}

			MySqlDbHelper noServer = TestDb.Helper(port: TestDb.ClosedPort);
			// A refused connection gives false, and the MySqlException stays in LastException.
			Assert.False(await noServer.ConnectAsync());
			Assert.IsType<MySqlException>(noServer.LastException);
		}

		[Fact]
		public async Task GetConfigValueAsync_GivesStoredValueDefaultOrEmpty()
		{
			TestDb.Execute("DELETE FROM smc_preferences; INSERT INTO smc_preferences (KeyName, KeyValue) VALUES ('FeedUrl', 'http://feeds.local'), ('Unset', NULL)");
			MySqlDbHelper helper = TestDb.Helper();

			Assert.Equal("http://feeds.local", await helper.GetConfigValueAsync("FeedUrl", "default"));
			// A key that is absent gives the default.
			Assert.Equal("default", await helper.GetConfigValueAsync("Missing", "default"));
			// A stored NULL gives "" rather than the default, unlike an absent key.
			Assert.Equal("", await helper.GetConfigValueAsync("Unset", "default"));
		}
	}
}
