/*
 * Tests Log in worker mode, where a LogClient in this process creates the ring and Log's worker
 * writes records into it. StartWorker clears Log, creates the client with the given map size and
 * readies it with a fixed MAC and level. Only then does it start Log. Each test stops Log before
 * disposing the client, so the client's last read sees everything sent.
 */
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LogInstance.Stubs;
using Xunit;

namespace LogInstance.Tests {
	public class WorkerModeTests {
		private static readonly byte[] mac = { 0x02, 0x11, 0x22, 0x33, 0x44, 0x55 };

		private static LogClient StartWorker(int capacity, byte level) {
			FreshLog.Reset();
			LogClient client = new LogClient(capacity);
			client.SetReady(mac, level);
			Log.Start(Log.PROCESS_LOG_SERVICE);
			return client;
		}

		[Fact]
		public void RecordsReachTheRingBetweenCreateAndDestroy() {
			// Stop right after Start races the worker's start, so a few rounds are run.
			for (int round = 0; round < 10; ++round) {
				LogClient client = StartWorker(65536, Log.INFO);
				Log.I("one");
				Log.W("two");
				Log.E("three");
				Log.Stop();
				client.Dispose();

				// The worker frames the text records with a 0x16 record before them and a 0x18
				// record after.
				Assert.Equal(new byte[] { 0x16, Log.INFO, Log.WARNING, Log.ERROR, 0x18 }, client.Records.Select(record => record.Kind));
				Assert.Equal(new[] { null, "one", "two", "three", null }, client.Records.Select(record => record.Text));
				Assert.All(client.Records, record => Assert.Equal(mac, record.Mac));
				Assert.All(client.Records, record => Assert.Equal(Log.PROCESS_LOG_SERVICE, record.ProcessNameId));
			}
		}

		[Fact]
		public void LevelComesFromTheRingOnceARecordIsSent() {
			LogClient client = StartWorker(65536, Log.ERROR);
			Log.E("one");
			// The level is taken from the ring only once a record is sent, so this waits up to 5 s
			// for ERROR to take effect.
			Assert.True(SpinWait.SpinUntil(() => !Log.IsLogW(), 5000));
			Log.W("dropped at ERROR");
			// Level 5 is above FATAL, so once "two" is sent even F records are dropped.
			client.SetReady(mac, 5);
			Log.E("two");
			Assert.True(SpinWait.SpinUntil(() => !Log.IsLogF(), 5000));
			Log.F("dropped above FATAL");
			Log.Stop();
			client.Dispose();

			Assert.Equal(new[] { "one", "two" }, client.Records.Where(record => record.Text != null).Select(record => record.Text));
		}

		[Theory]
		[InlineData(Log.INFO, 299)]
		[InlineData(Log.DEBUG, 305)]
		public void AboveDebugAtMost299RecordsAreSent(byte level, int count) {
			LogClient client = StartWorker(65536, level);
			for (int i = 0; i < 305; ++i) {
				Log.I("record " + i);
			}
			Log.Stop();
			client.Dispose();

			// At INFO only 299 of the 305 records are expected, while at DEBUG all 305 are.
			Assert.Equal(count, client.Records.Count(record => record.Text != null));
		}

		[Fact]
		public void RecordsWaitForSpaceAndWrapAcrossTheEndOfTheRing() {
			// A 4096-byte map leaves 4080 for data. Each 100-character record takes 32 + 200 + 2 =
			// 234 bytes, so about 17 fit. Sending 400 forces the worker to wait for the reader and
			// to wrap past the end.
			LogClient client = StartWorker(4096, Log.DEBUG);
			// The three-digit prefix makes each text distinct, so the comparison also checks
			// order.
			string[] texts = Enumerable.Range(0, 400).Select(i => i.ToString("D3") + new string((char) ('a' + i % 26), 97)).ToArray();
			foreach (string text in texts) {
				Log.I(text);
			}
			Log.Stop();
			client.Dispose();

			Assert.Equal(texts, client.Records.Where(record => record.Text != null).Select(record => record.Text));
		}

		[Theory]
		[InlineData(0x00)]
		[InlineData(0x80)]
		public void StopReturnsWhenNoOneReadsTheRing(byte header) {
			// A ring that is never made ready, or that is full with no reader left.
			FreshLog.Reset();
			// The map is made directly, with no LogClient, so there are no events and no reader.
			using (MemoryMappedFile mmf = MemoryMappedFile.CreateNew("log-client-A6EA4A16-0ADE-4F62-ABA9-67206D182245", 4096))
			using (MemoryMappedViewAccessor mmfa = mmf.CreateViewAccessor()) {
				// 0x00 leaves the ring not ready. 0x80 sets the ready bit with no reader, so the
				// 50 records (50 × 234 bytes) overfill 4080 bytes.
				mmfa.Write(15, header);
				Log.Start(Log.PROCESS_LOG_SERVICE);
				for (int i = 0; i < 50; ++i) {
					Log.I(new string('x', 100));
				}
				Assert.True(Task.Run(() => Log.Stop()).Wait(5000));
			}
		}

		[Fact]
		public void GetMacGivesTheRingsMacOnceItIsReady() {
			FreshLog.Reset();
			LogClient client = new LogClient(4096);
			Log.Start(Log.PROCESS_LOG_SERVICE);
			byte[] buffer = new byte[6];
			// GetMac reports false until the header's ready bit is set, then copies the ring's
			// MAC.
			Assert.False(Log.GetMac(buffer, 0));
			client.SetReady(mac, Log.INFO);
			Assert.True(Log.GetMac(buffer, 0));
			Assert.Equal(mac, buffer);
			Log.Stop();
			client.Dispose();
		}
	}
}
