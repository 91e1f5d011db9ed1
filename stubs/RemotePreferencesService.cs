// Stand-in for the Flow server's RemotePreferences service: hands out the items of
// flow-preferences.txt (group, name and value, tab-separated; no value gives null), read at each call.
using System;
using System.IO;
using System.Linq;
using ReaderUtils.FlowRemotePreferences;

namespace ReaderUtils.Stubs
{
	public class RemotePreferencesService : IRemotePreferences
	{
		public RemotePreferenceItem[] GetPreferenceKeys()
		{
			return File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flow-preferences.txt"))
				.Where(line => line.Length > 0 && !line.StartsWith("#"))
				.Select(line => line.Split('\t'))
				.Select(parts => new RemotePreferenceItem { KeyGroupName = parts[0], KeyName = parts[1], KeyValue = parts.Length > 2 ? parts[2] : null })
				.ToArray();
		}
	}
}
