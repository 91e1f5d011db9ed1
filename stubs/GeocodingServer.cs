// Stand-in for the Google Geocoding API: answers GET /maps/api/geocode/json?address=...&key=...
// and ?latlng=LAT,LNG&key=... in the service's JSON shape, from the places in places.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ReaderUtils.Stubs
{
	public static class GeocodingServer
	{
		public static void Run(string port)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/maps/api/geocode/json/", port));
			listener.Start();
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				byte[] body = Encoding.UTF8.GetBytes(Answer(context.Request.QueryString["address"], context.Request.QueryString["latlng"]).ToString());
				context.Response.ContentType = "application/json; charset=UTF-8";
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}

		/// <summary>
		/// A text finds the places whose formatted address holds each of its words, ignoring case;
		/// a latitude and longitude find the nearest place.
		/// </summary>
		private static JObject Answer(string address, string latlng)
		{
			JArray places = JArray.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "places.json")));
			IEnumerable<JToken> found;
			if (address != null)
			{
				string[] words = address.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
				found = places.Where(place => words.All(word =>
					((string)place["formatted_address"]).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0));
			}
			else if (latlng != null)
			{
				double[] point = latlng.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
				found = places.OrderBy(place => Math.Pow((double)place["geometry"]["location"]["lat"] - point[0], 2) +
					Math.Pow((double)place["geometry"]["location"]["lng"] - point[1], 2)).Take(1);
			}
			else
			{
				return new JObject { ["status"] = "INVALID_REQUEST", ["results"] = new JArray() };
			}

			JArray results = new JArray(found);
			return new JObject { ["status"] = results.Count > 0 ? "OK" : "ZERO_RESULTS", ["results"] = results };
		}
	}
}
