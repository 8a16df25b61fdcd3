/*
 * Runs Log against a LogClient in this process: the client creates the ring and is readied with a
 * MAC and INFO level, each argument is logged at info, and both are stopped. Every record the
 * client decoded is then printed.
 */
using System;
using LogInstance;
using LogInstance.Stubs;

namespace Example {
	public static class Program {
		private static readonly string[] level_names = { "DEBUG", "INFO", "WARNING", "ERROR", "FATAL" };

		public static void Main(string[] args) {
			// The log client stand-in owns the ring and must exist, ready, before Log starts.
			LogClient client = new LogClient(65536);
			client.SetReady(new byte[] { 0x02, 0x00, 0x5e, 0x10, 0x20, 0x30 }, Log.INFO);
			Log.Start(Log.PROCESS_MINE_CLIENT);
			foreach (string arg in args) {
				Log.I(arg);
			}
			Log.D("filtered out at INFO");
			byte[] mac = new byte[6];
			Console.WriteLine("GetMac: " + (Log.GetMac(mac, 0) ? BitConverter.ToString(mac) : "none"));
			Log.Stop();
			// Disposed after Log.Stop so the client's last read picks up whatever the worker
			// wrote. Records is complete only after Dispose returns.
			client.Dispose();

			foreach (LogClient.Record record in client.Records) {
				// Kinds 0 to 4 are levels; 0x16 prints as CREATE and any other kind as DESTROY.
				string kind = record.Kind < level_names.Length ? level_names[record.Kind] : record.Kind == 0x16 ? "CREATE" : "DESTROY";
				Console.WriteLine(kind + " " + BitConverter.ToString(record.Mac) + " " + record.Time.ToString("o") + " " + record.ProcessNameId + " " + record.Text);
			}
		}
	}
}
