// Stand-ins for the hosts that ReaderUtils calls and that can't be had here: the Flow server's
// RemotePreferences service and the Google Geocoding API. Both serve 127.0.0.1 only.
// Usage: mono ReaderUtils.Stubs.exe FLOW_PORT GEO_PORT
using System;
using System.ServiceModel;
using ReaderUtils.FlowRemotePreferences;

namespace ReaderUtils.Stubs
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			ServiceHost flowHost = new ServiceHost(typeof(RemotePreferencesService));
			flowHost.AddServiceEndpoint(typeof(IRemotePreferences), new BasicHttpBinding(),
				string.Format("http://127.0.0.1:{0}/FlowCode/Preferences/RemotePreferences.svc", args[0]));
			flowHost.Open();
			Console.WriteLine("Flow stand-in on port {0}, geocoding stand-in on port {1}", args[0], args[1]);

			GeocodingServer.Run(args[1]);
		}
	}
}
