/*
 * Tests how SourceTracking looks up a data_source row or inserts it, sets IsNew to tell which
 * happened, and lists the sources of one type. Both the sync and async forms are checked, and so
 * is building it from a MySqlConnection as well as from a helper. The database keeps rows between
 * runs, so a test that needs an insert uses a fresh GUID as the custom id.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace ReaderUtils.Tests
{
	public class SourceTrackingTests
	{
		[Fact]
		public async Task GetSourceId_InsertsOnceThenFindsStoredId()
		{
			// A fresh GUID makes sure the first call has to insert, whatever rows earlier runs
			// left.
			string customId = Guid.NewGuid().ToString();
			SourceTracking tracking = new SourceTracking(TestDb.Helper());

			int id = tracking.GetSourceId("New York Times", "NYT", SourceTracking.SourceType.Story, "http://example.com/nyt", customId);
			Assert.True(tracking.IsNew);
			// The data type is stored under its enum name, and app_name comes from
			// ReaderHelper.AppName.
			Assert.Equal("New York Times|NYT|Story|http://example.com/nyt|" + ReaderHelper.AppName,
				TestDb.Scalar("SELECT CONCAT_WS('|', name, short_name, data_type, url, app_name) FROM data_source WHERE ID=@id", new MySqlParameter("id", id)));

			// The URL is null here, yet the stored row is still found.
			Assert.Equal(id, await tracking.GetSourceIdAsync("New York Times", "NYT", SourceTracking.SourceType.Story, null, customId));
			Assert.False(tracking.IsNew);

			using (MySqlConnection conn = new MySqlConnection(TestDb.Helper().ConnectionString))
			{
				// The connection is passed unopened.
				SourceTracking fromConnection = new SourceTracking(conn);
				Assert.Equal(id, fromConnection.GetSourceId("New York Times", "NYT", SourceTracking.SourceType.Story, null, customId));
				Assert.False(fromConnection.IsNew);
			}

			int asyncId = await tracking.GetSourceIdAsync("Reuters", "RTR", SourceTracking.SourceType.Story, null, Guid.NewGuid().ToString());
			Assert.True(tracking.IsNew);
			Assert.NotEqual(id, asyncId);

			// Without a custom id, the two programs get distinct ids, and later calls in either
			// form return the same ones.
			int evening = tracking.GetSourceId("Evening news", "EN", SourceTracking.SourceType.Program);
			int morning = await tracking.GetSourceIdAsync("Morning news", "MN", SourceTracking.SourceType.Program);
			Assert.True(tracking.IsNew);
			Assert.NotEqual(evening, morning);
			Assert.Equal(morning, tracking.GetSourceId("Morning news", "MN", SourceTracking.SourceType.Program));
			Assert.Equal(evening, await tracking.GetSourceIdAsync("Evening news", "EN", SourceTracking.SourceType.Program));
		}

		[Fact]
		public async Task GetSourceListAsync_GivesTheSourcesOfOneType()
		{
			// Clearing Poll rows leaves only the two created here in the list.
			TestDb.Execute("DELETE FROM data_source WHERE data_type='Poll'");
			SourceTracking tracking = new SourceTracking(TestDb.Helper());
			int first = tracking.GetSourceId("Evening poll", "EP", SourceTracking.SourceType.Poll);
			int second = tracking.GetSourceId("Morning poll", "MP", SourceTracking.SourceType.Poll, null, "poll-1");
			// This Weather source must not show up in the Poll list.
			tracking.GetSourceId("Weather feed", "WF", SourceTracking.SourceType.Weather, null, "other-type");

			var sources = (await tracking.GetSourceListAsync(SourceTracking.SourceType.Poll)).OrderBy(s => s.Id).ToList();

			Assert.Equal(new[] { first, second }, sources.Select(s => s.Id));
			Assert.Equal(new[] { "Evening poll", "Morning poll" }, sources.Select(s => s.Name));
			Assert.Equal(new[] { "EP", "MP" }, sources.Select(s => s.ShortName));
			// A source stored without a custom id lists it as "".
			Assert.Equal(new[] { "", "poll-1" }, sources.Select(s => s.CustomId));
		}
	}
}
