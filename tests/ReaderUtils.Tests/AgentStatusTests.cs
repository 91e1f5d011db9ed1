/*
 * Tests AgentStatus and AgentStatus2 against the utility_status table of the test database. Each
 * test first deletes the rows of its own module name, so earlier runs leave nothing behind that
 * could change a count. Rows are then read back through Column, which keys on ReaderHelper.AppName
 * and a module. Failure cases use the closed port, which refuses connections, and the database
 * that has no tables.
 */
using System;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace ReaderUtils.Tests
{
	public class AgentStatusTests
	{
		/// <summary>
		/// The column text goes into the SQL unbound, so callers can pass expressions such as
		/// COUNT(*) or TIMESTAMPDIFF; name and module are bound as parameters.
		/// </summary>
		private static object Column(string column, string module)
		{
			return TestDb.Scalar("SELECT " + column + " FROM utility_status WHERE UtilityName=@name AND Module=@module",
				new MySqlParameter("name", ReaderHelper.AppName), new MySqlParameter("module", module));
		}

		/// <summary>
		/// Deletes the module's rows for every UtilityName, not only this application's.
		/// </summary>
		private static void ClearRows(string module)
		{
			TestDb.Execute("DELETE FROM utility_status WHERE Module=@module", new MySqlParameter("module", module));
		}

		[Fact]
		public void HeartBeat_WritesOneRowAndDeletesDuplicates()
		{
			// HeartBeat takes no module argument, yet the asserts read module "Super Ticker", so
			// that is where the test expects HeartBeat to write.
			ClearRows("Super Ticker");
			AgentStatus status = new AgentStatus(TestDb.Server, TestDb.Port, TestDb.Name, TestDb.User, TestDb.Password);
			// errMsg is passed as the assert message so a failure shows the reason.
			Assert.True(status.HeartBeat(true, "started", 15), status.errMsg);
			Assert.Equal("G", Column("Status", "Super Ticker"));

			// Two more rows of the same key: the next heartbeat keeps one.
			for (int i = 0; i < 2; i++)
			{
				// Both rows share Module and UtilityName with the heartbeat row, which leaves
				// three rows of one key before the next call.
				TestDb.Execute("INSERT INTO utility_status (Module, UtilityName, Status) VALUES ('Super Ticker', @name, 'G')",
					new MySqlParameter("name", ReaderHelper.AppName));
			}
			// A second instance built from a connection string covers the other constructor.
			status = new AgentStatus(TestDb.Helper().ConnectionString);
			Assert.True(status.HeartBeat(false, "feed down", 15), status.errMsg);

			// COUNT(*) comes back as a 64-bit value, hence 1L and not 1.
			Assert.Equal(1L, Column("COUNT(*)", "Super Ticker"));
			Assert.Equal("R", Column("Status", "Super Ticker"));
			Assert.Equal("feed down", Column("StatusDetail", "Super Ticker"));
			Assert.Equal(ReaderHelper.AppVersion, Column("Version", "Super Ticker"));
			Assert.Equal(ReaderHelper.GetMyIPaddress(), Column("SystemIP", "Super Ticker"));
			Assert.Equal(Environment.MachineName, Column("SystemName", "Super Ticker"));
			// The third argument of 15 is expected to put NextRunTime 15 minutes after StatusTime.
			Assert.Equal(15L, Column("TIMESTAMPDIFF(MINUTE, StatusTime, NextRunTime)", "Super Ticker"));
		}

		[Fact]
		public void HeartBeat_FailsWithoutDatabaseOrTable()
		{
			AgentStatus noServer = new AgentStatus(TestDb.Server, TestDb.ClosedPort, TestDb.Name, TestDb.User, TestDb.Password);
			Assert.False(noServer.HeartBeat(true, "x", 5));
			Assert.Equal("Database not setup", noServer.errMsg);

			AgentStatus noTable = new AgentStatus(TestDb.Server, TestDb.Port, TestDb.EmptyName, TestDb.User, TestDb.Password);
			Assert.False(noTable.HeartBeat(true, "x", 5));
			Assert.Equal("Invalid database schema", noTable.errMsg);
		}

		[Fact]
		public void UpdateStatus_InsertsThenUpdatesWithNextRunTime()
		{
			ClearRows("Sync Module");
			// The delegate gives 600, and the asserts expect NextRunTime about 600 seconds ahead
			// of NOW().
			AgentStatus2 status = new AgentStatus2(TestDb.Helper(), () => 600, "Sync Module");

			status.UpdateStatus(true, "first");
			Assert.False(status.HasError, status.LastException?.ToString());
			Assert.Equal("first", Column("StatusDetail", "Sync Module"));
			// The range 595 to 600 allows for seconds passing between the write and the read.
			Assert.InRange(Convert.ToInt32(Column("TIMESTAMPDIFF(SECOND, NOW(), NextRunTime)", "Sync Module")), 595, 600);

			// NextRunTime is cleared so the next assert can show that passing false as the third
			// argument leaves it NULL.
			TestDb.Execute("UPDATE utility_status SET NextRunTime=NULL WHERE Module='Sync Module'");
			status.UpdateStatus(false, "second", false);
			// A count of one means the second call updated the existing row rather than adding
			// one.
			Assert.Equal(1L, Column("COUNT(*)", "Sync Module"));
			Assert.Equal("R", Column("Status", "Sync Module"));
			Assert.Equal("second", Column("StatusDetail", "Sync Module"));
			Assert.Equal(DBNull.Value, Column("NextRunTime", "Sync Module"));
		}

		[Fact]
		public void UpdateStatus_WritesNothingWithoutTableAndKeepsErrors()
		{
			AgentStatus2 noTable = new AgentStatus2(TestDb.Helper(TestDb.EmptyName), () => 60);
			// An INSERT into the missing table would throw and set HasError.
			noTable.UpdateStatus(true, "x");
			Assert.False(noTable.HasError);

			// A refused connection is kept in HasError and LastException instead of being thrown.
			AgentStatus2 noServer = new AgentStatus2(TestDb.Helper(port: TestDb.ClosedPort), () => 60);
			noServer.UpdateStatus(true, "x");
			Assert.True(noServer.HasError);
			Assert.IsType<MySqlException>(noServer.LastException);
		}

		[Fact]
		public async Task UpdateStatusAsync_WritesOnlyWhereTableIsSupported()
		{
			ClearRows("Async Module");
			AgentStatus2 status = new AgentStatus2(TestDb.Helper(), () => 300, "Async Module");
			// The table exists in the test database, so support is reported.
			Assert.True(await status.CheckIfSupportedAsync());

			await status.UpdateStatusAsync(true, "first");
			await status.UpdateStatusAsync(false, "second");
			Assert.False(status.HasError, status.LastException?.ToString());
			Assert.Equal(1L, Column("COUNT(*)", "Async Module"));
			Assert.Equal("R", Column("Status", "Async Module"));
			Assert.Equal("second", Column("StatusDetail", "Async Module"));
			// The range 295 to 300 comes from the delegate's 300 seconds.
			Assert.InRange(Convert.ToInt32(Column("TIMESTAMPDIFF(SECOND, NOW(), NextRunTime)", "Async Module")), 295, 300);

			AgentStatus2 noTable = new AgentStatus2(TestDb.Helper(TestDb.EmptyName), () => 60, "Async Module");
			// The database without tables reports no support, and the later write neither adds a
			// row nor sets an error.
			Assert.False(await noTable.CheckIfSupportedAsync());
			await noTable.UpdateStatusAsync(true, "not written");
			Assert.False(noTable.HasError);
		}
	}
}
