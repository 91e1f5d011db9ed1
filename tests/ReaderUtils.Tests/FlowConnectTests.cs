/*
 * Reads the preferences of the Flow server at TestDb.FlowUrl through FlowConnect, once from a
 * server that answers and once from a closed port.
 */
using System.Linq;
using Xunit;

namespace ReaderUtils.Tests
{
	public class FlowConnectTests
	{
		[Fact]
		public void GetPreferences_GivesTheServersItems()
		{
			var prefs = new FlowConnect(TestDb.FlowUrl).GetPreferences();

			Assert.Contains(prefs, p => p.Group == "Database" && p.Name == "DBName" && (string)p.Value == TestDb.Name);
			Assert.Contains(prefs, p => p.Group == "General" && p.Name == "ServerName" && (string)p.Value == "Flow stand-in");
			// GetValue looks an item up by name alone and gives "" rather than null for a key that
			// is absent.
			Assert.Equal("3306", prefs.GetValue("DBPort"));
			Assert.Equal("", prefs.GetValue("NoSuchKey"));
			Assert.Equal("", prefs.GetValue("BackupServer"));
		}

		[Fact]
		public void GetPreferences_WithNoServerGivesEmptyListAndException()
		{
			// An unreachable server does not throw; the list comes back empty and the exception is
			// kept.
			FlowConnect flow = new FlowConnect("127.0.0.1:" + TestDb.ClosedPort);

			Assert.Empty(flow.GetPreferences());
			Assert.NotNull(flow.GetPreferencesException);
		}
	}
}
