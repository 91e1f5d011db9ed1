/*
 * Tests the text and the latitude/longitude forms of GeoCode.Search, including the address parts
 * taken from each result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ReaderUtils.Tests
{
	/// <summary>
	/// Against the geocoding stand-in of stubs/, which run-tests.sh names in GOOGLE_GEO_SERVER.
	/// </summary>
	public class GeoCodeTests
	{
		[Fact]
		public async Task Search_TextGivesEveryMatchingPlaceWithItsParts()
		{
			// Results are sorted so the assert does not depend on the server's order; "100
			// Main..." sorts before "55 Main..." because '1' comes before '5'.
			var places = (await GeoCode.Search("main street")).OrderBy(p => p.Address).ToList();

			Assert.Equal(new[] { "100 Main Street, Springfield, IL 62701, USA", "55 Main Street, Burlington, VT 05401, USA" }, places.Select(p => p.Address));
			GeoCode place = places[0];
			Assert.Equal("100", place.StreetNumber);
			Assert.Equal("Main Street", place.StreetName);
			Assert.Equal("Springfield", place.City);
			Assert.Equal("Sangamon County", place.District);
			Assert.Equal("Illinois", place.State);
			Assert.Equal("IL", place.StateShort);
			Assert.Equal("United States", place.Country);
			Assert.Equal("US", place.CountryShort);
			Assert.Equal("62701", place.PostalCode);
			Assert.Equal(Tuple.Create(39.8017, -89.6437), place.Location);

			Assert.Empty(await GeoCode.Search("Nowhere Lane"));
			// The server requires every word of the text, "&" included, so only the intersection
			// matches; if "&" were not escaped in the request, the address would end at "Main St"
			// and all three places would match.
			Assert.Equal("Main St & Church St, Burlington, VT 05401, USA", Assert.Single(await GeoCode.Search("Main St & Church St")).Address);
		}

		[Fact]
		public void Search_LatitudeLongitudeGivesNearestPlace()
		{
			// The nearest place is the one with the least squared distance in degrees, and only
			// one is returned.
			var places = GeoCode.Search(39.78, -89.65);

			Assert.Equal("742 Evergreen Terrace, Springfield, IL 62704, USA", Assert.Single(places).Address);
		}
	}
}
