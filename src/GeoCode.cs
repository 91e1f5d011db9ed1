/*
 * Looks up places through the Google Geocoding web API and turns each JSON result into a GeoCode
 * object. Search(string) does a forward lookup from free text asynchronously, and Search(double,
 * double) does a reverse lookup from coordinates synchronously. Both build a request URL from the
 * server and key read from the environment, download the JSON body, and pass each element of its
 * "results" array to the private constructor. The constructor sorts the address components into
 * properties by component type and reads the coordinates from "geometry.location". A WebException
 * during the download gives an empty list rather than an error.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace ReaderUtils
{
    public class GeoCode
    {
        // The calling program's environment may give its own key and point the lookups at another server.
        private static readonly string ApiKey = Environment.GetEnvironmentVariable("GOOGLE_API_KEY") ?? "YOUR_GOOGLE_API_KEY";
        /// <summary>
        /// The environment variables are read once, when the class is first used, so later changes
        /// to them have no effect on this process.
        /// </summary>
        private static readonly string GoogleGeoServer = Environment.GetEnvironmentVariable("GOOGLE_GEO_SERVER") ?? "https://maps.googleapis.com";
        /// <summary>
        /// {0} takes the escaped address text and {1} the API key.
        /// </summary>
        private static readonly string GoogleGeoURL = GoogleGeoServer + "/maps/api/geocode/json?address={0}&key={1}";
        /// <summary>
        /// {0} and {1} take latitude and longitude and {2} the key.
        /// </summary>
        private static readonly string GoogleGeoReverseURL = GoogleGeoServer + "/maps/api/geocode/json?latlng={0},{1}&key={2}";
        private string _PointOfInterest;
        private string _Neighborhood;
        private string _Address;
        private string _StreetNumber;
        private string _StreetName;
        private string _City;
        private string _District;
        private string _State;
        private string _StateShort;
        private string _Country;
        private string _CountryShort;
        private string _PostalCode;
        /// <summary>
        /// Stays null unless the result carries both a latitude and a longitude.
        /// </summary>
        private Tuple<double, double> _Location;

        public static async Task<List<GeoCode>> Search(string text)
        {
            List<GeoCode> GeoCodes = new List<GeoCode>();
            string res = string.Empty;


            // The search text is percent-escaped so it fits in the query string; for example "10
            // Main St" becomes "10%20Main%20St".
            string webRequest = string.Format(GoogleGeoURL, Uri.EscapeDataString(text), ApiKey);

            try
            {
                // Only a WebException is caught here. A body that is not valid JSON makes
                // JObject.Parse throw to the caller.
                using (WebClient wc = new WebClient())
                using (var stream = await wc.OpenReadTaskAsync(webRequest))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        res = await reader.ReadToEndAsync();
                        reader.Close();
                    }
                }


            }
            catch (WebException)
            {
                // An empty body makes the method skip parsing and return an empty list.
                res = "";//Network Connection Lost
            }

            if (!string.IsNullOrEmpty(res))
            {
                JObject o = JObject.Parse(res);
                // Each entry in "results" becomes one GeoCode, in the order the service returned
                // them.
                GeoCodes = o["results"].Children().Select(item => new GeoCode(item)).ToList();
            }

            return GeoCodes;
        }
      public static List<GeoCode> Search(double latitude, double longitude)
        {
            List<GeoCode> GeoCodes = new List<GeoCode>();
            string res = string.Empty;


            // InvariantCulture keeps '.' as the decimal point, so latitude 51.5 and longitude -0.1
            // become "latlng=51.5,-0.1" whatever the machine's culture.
            string webRequest = string.Format(CultureInfo.InvariantCulture, GoogleGeoReverseURL, latitude, longitude, ApiKey);
            try
            {
                using (WebClient wc = new WebClient())
                using (StreamReader reader = new StreamReader(wc.OpenRead(webRequest)))
                {
                    res = reader.ReadToEnd();
                    reader.Close();
                }
            }
            catch (WebException)
            {
                res = string.Empty;//Network Connection Lost
            }


            if (!string.IsNullOrEmpty(res))
            {
                JObject o = JObject.Parse(res);
                GeoCodes = o["results"].Children().Select(item => new GeoCode(item)).ToList();
            }

            return GeoCodes;
        }

        /// <summary>
        /// A null token leaves every string property null and Latitude and Longitude at 0.
        /// </summary>
        private GeoCode(JToken jObj)
        {
            if (jObj != null)
            {
                Address = (string)jObj["formatted_address"];

                var addrComp = jObj["address_components"];

                if (addrComp != null)
                {
                    // Each component is stored under the first type in this chain that it carries.
                    // For example, a component typed ["locality", "political"] sets City. If
                    // several components share a type, the last one wins.
                    foreach (JToken addr in addrComp.Children())
                    {
                        // Most properties take the long name; State and Country also keep the
                        // short form, so "California" is stored with "CA".
                        string shortName = (string)addr["short_name"];
                        string longName = (string)addr["long_name"];
                        var types = addr["types"].Children();
                        if (types.Contains("point_of_interest") || types.Contains("establishment"))
                        {
                            PointOfInterest = longName;
                        }
                        else if (types.Contains("neighborhood"))
                        {
                            Neighborhood = longName;
                        }
                        else if (types.Contains("street_number"))
                        {
                            StreetNumber = longName;
                        }
                        else if (types.Contains("route"))
                        {
                            StreetName = longName;
                        }
                        else if (types.Contains("locality"))
                        {
                            City = longName;
                        }
                        else if (types.Contains("administrative_area_level_1"))
                        {
                            State = longName;
                            StateShort = shortName;
                        }
                        else if (types.Contains("administrative_area_level_2"))
                        {
                            District = longName;
                        }
                        else if (types.Contains("country"))
                        {
                            Country = longName;
                            CountryShort = shortName;
                        }
                        else if (types.Contains("postal_code"))
                        {
                            PostalCode = longName;
                        }
                    }

                }

                // The null-conditional chain lets a result without geometry or location simply
                // leave the coordinates unset instead of throwing.
                var geometry = jObj?["geometry"];
                var location = geometry?["location"];
                var lat = location?["lat"];
                var lng = location?["lng"];
                if (lat != null && lng != null)
                {
                    Latitude = Double.Parse(lat.ToString());
                    Longitude = Double.Parse(lng.ToString());
                    // Location repeats the same pair as a tuple, with Item1 as latitude and Item2
                    // as longitude.
                    Location = new Tuple<double, double>(Latitude, Longitude);
                }
            }
        }

        public string PointOfInterest
        {
            get
            {
                return _PointOfInterest;
            }
            set
            {
                _PointOfInterest = value;
            }
        }

        public string Neighborhood
        {
            get
            {
                return _Neighborhood;
            }
            set
            {
                _Neighborhood = value;
            }
        }

        public string Address
        {
            get
            {
                return _Address;
            }
            set
            {
                _Address = value;
            }
        }

        public string StreetNumber
        {
            get
            {
                return _StreetNumber;
            }
            set
            {
                _StreetNumber = value;
            }
        }

        public string StreetName
        {
            get
            {
                return _StreetName;
            }
            set
            {
                _StreetName = value;
            }
        }

        public string City
        {
            get
            {
                return _City;
            }
            set
            {
                _City = value;
            }
        }

        public string District
        {
            get
            {
                return _District;
            }
            set
            {
                _District = value;
            }
        }

        public string State
        {
            get
            {
                return _State;
            }
            set
            {
                _State = value;
            }
        }

        public string StateShort
        {
            get
            {
                return _StateShort;
            }
            set
            {
                _StateShort = value;
            }
        }

        public string Country
        {
            get
            {
                return _Country;
            }
            set
            {
                _Country = value;
            }
        }

        public string CountryShort
        {
            get
            {
                return _CountryShort;
            }
            set
            {
                _CountryShort = value;
            }
        }

        public string PostalCode
        {
            get
            {
                return _PostalCode;
            }
            set
            {
                _PostalCode = value;
            }
        }

        public Tuple<double, double> Location
        {
            get
            {
                return _Location;
            }
            set
            {
                _Location = value;
            }
        }

        /// <summary>
        /// These stay 0 when the result has no coordinates, so 0,0 here cannot be told apart from a
        /// missing location.
        /// </summary>
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string LatLong
        {
            get
            {
                // InvariantCulture keeps '.' as the decimal point, so 51.5 and -0.1 give "51.5,-0.1".
                return string.Format(CultureInfo.InvariantCulture, "{0},{1}", Latitude, Longitude);
            }
        }
    }
}
