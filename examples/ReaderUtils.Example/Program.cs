// Reports a "G" status through AgentStatus2 and prints the id of a source through SourceTracking.
// Usage: mono ReaderUtils.Example.exe SERVER PORT DATABASE USER PASSWORD SOURCE_NAME SOURCE_TYPE
using System;
using System.Threading.Tasks;

namespace ReaderUtils.Example
{
	public static class Program
	{
		public static async Task<int> Main(string[] args)
		{
			if (args.Length != 7)
			{
				Console.Error.WriteLine("Usage: ReaderUtils.Example.exe SERVER PORT DATABASE USER PASSWORD SOURCE_NAME SOURCE_TYPE");
				return 2;
			}

			MySqlDbHelper db = new MySqlDbHelper(args[0], args[1], args[2], args[3], args[4]);

			AgentStatus2 status = new AgentStatus2(db, () => 300);
			if (await status.CheckIfSupportedAsync())
			{
				await status.UpdateStatusAsync(true, "Example ran");
				Console.WriteLine(status.HasError ? "Status not written: " + status.LastException.Message : "Status written");
			}

			SourceTracking tracking = new SourceTracking(db);
			SourceTracking.SourceType type = (SourceTracking.SourceType)Enum.Parse(typeof(SourceTracking.SourceType), args[6], true);
			int id = tracking.GetSourceId(args[5], args[5], type);
			Console.WriteLine("Source id {0} ({1})", id, tracking.IsNew ? "new" : "already stored");
			return 0;
		}
	}
}
