/*
 * Tests Log in list mode, where Start is given a LinkedList and each record arrives in it as a
 * byte array. Each test clears Log through FreshLog before starting and stops it at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace LogInstance.Tests {
	public class ListModeTests {
		private static LinkedList<byte[]> StartList() {
			FreshLog.Reset();
			LinkedList<byte[]> list = new LinkedList<byte[]>();
			Log.Start(Log.PROCESS_FILE_CLIENT, list);
			return list;
		}

		[Fact]
		public void RecordLandsInListInTheRecordLayout() {
			LinkedList<byte[]> list = StartList();
			DateTime time = new DateTime(2026, 12, 13, 10, 20, 30, DateTimeKind.Utc);
			Log.LogMessage(time, Log.INFO, "hello");
			Log.D("dropped at INFO");
			// Single() below expects neither the DEBUG line nor this 4080-character text to add an
			// entry.
			Log.I(new string('x', 4080));
			Log.Stop();

			byte[] record = list.Single();
			// 32-byte header, then "hello" as UTF-16 (5 × 2 = 10 bytes), then a 2-byte zero
			// terminator, 44 in all.
			Assert.Equal(32 + 10 + 2, record.Length);
			Assert.Equal(Log.INFO, record[0]);
			Assert.Equal(0x90, record[1]);
			byte[] mac = new byte[6];
			Assert.True(Log.GetMac(mac, 0));
			Assert.Equal(mac, record.Skip(2).Take(6));
			// The time is kept as Ticks >> 16 in the low 48 bits at offset 8; LogClient undoes
			// this with a shift left by 16.
			Assert.Equal(time.Ticks >> 16, BitConverter.ToInt64(record, 8) & 0xffffffffffff);
			Assert.Equal(Log.PROCESS_FILE_CLIENT, BitConverter.ToInt16(record, 14));
			// Offset 16 holds the process id shifted right by 2 in its low 26 bits. Offset 24
			// holds the managed thread id in its low 26 bits.
			Assert.Equal((ulong) Process.GetCurrentProcess().Id >> 2 & 0x3ffffff, BitConverter.ToUInt64(record, 16) & 0x3ffffff);
			Assert.Equal((ulong) Thread.CurrentThread.ManagedThreadId, BitConverter.ToUInt64(record, 24) & 0x3ffffff);
			Assert.Equal("hello", Encoding.Unicode.GetString(record, 32, 10));
			Assert.Equal(new byte[2], record.Skip(42));
		}

		[Fact]
		public void LevelIsInfoAfterStart() {
			StartList();
			Assert.Equal(Log.INFO, Log.Level);
			Assert.False(Log.IsLogD());
			Assert.True(Log.IsLogI() && Log.IsLogW() && Log.IsLogE() && Log.IsLogF());
			Assert.False(Log.IsLog(5));
			Log.Stop();
		}

		[Fact]
		public void GetMacGivesTheUpEthernetInterface() {
			StartList();
			byte[] buffer = new byte[8];
			// The 6 MAC bytes go in at offset 2, so the first two bytes must stay zero.
			Assert.True(Log.GetMac(buffer, 2));
			Assert.Equal(new byte[2], buffer.Take(2));
			Assert.NotEqual(new byte[6], buffer.Skip(2));
			Log.Stop();
		}
	}
}
