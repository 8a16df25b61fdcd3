// Stand-in for the log client service, the program that owns the shared ring that Log's worker
// writes into. That service is not in this repository. This file is written from Log.cs's side
// of the protocol: it creates the ring, its events and mutex, reads the records out of the ring
// and decodes them. Under Mono the names are seen only inside one process, so it runs in the
// caller's process.
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace LogInstance.Stubs {
	public class LogClient : IDisposable {
		public class Record {
			public byte Kind;
			public byte[] Mac;
			public DateTime Time;
			public short ProcessNameId;
			public string Text;
		}

		/// <summary>
		/// Every record read out of the ring, in order. Complete once Dispose has returned.
		/// </summary>
		public readonly List<Record> Records = new List<Record>();

		private readonly MemoryMappedFile mmf;
		private readonly MemoryMappedViewAccessor mmfa;
		private readonly EventWaitHandle get_event;
		private readonly EventWaitHandle put_event;
		private readonly Mutex mutex;
		private readonly int data_capacity;
		private readonly Thread thread;
		private volatile bool is_run = true;

		/// <summary>
		/// capacity: size of the map, a multiple of 4096. Starts not ready.
		/// </summary>
		public LogClient(int capacity) {
			mmf = MemoryMappedFile.CreateNew("log-client-A6EA4A16-0ADE-4F62-ABA9-67206D182245", capacity);
			mmfa = mmf.CreateViewAccessor();
			get_event = new EventWaitHandle(false, EventResetMode.AutoReset, "log-client-gevent-A6EA4A16-0ADE-4F62-ABA9-67206D182245");
			put_event = new EventWaitHandle(false, EventResetMode.AutoReset, "log-client-pevent-A6EA4A16-0ADE-4F62-ABA9-67206D182245");
			mutex = new Mutex(false, "log-instance-mutex-A6EA4A16-0ADE-4F62-ABA9-67206D182245");
			data_capacity = capacity - 16;
			thread = new Thread(() => {
				while (is_run) {
					get_event.WaitOne(100);
					Read();
				}
			});
			thread.Start();
		}

		/// <summary>
		/// Writes the MAC and the level into the header and sets the ready bit. Called again, it
		/// changes the level.
		/// </summary>
		public void SetReady(byte[] mac, byte level) {
			mmfa.WriteArray(8, mac, 0, 6);
			mmfa.Write(15, (byte) (0x80 | level));
		}

		/// <summary>
		/// Stops the reader after reading what is left in the ring.
		/// </summary>
		public void Dispose() {
			is_run = false;
			thread.Join();
			Read();
			mmfa.Dispose();
			mmf.Dispose();
			get_event.Dispose();
			put_event.Dispose();
			mutex.Dispose();
		}

		private void Read() {
			byte[] data;
			try {
				mutex.WaitOne();
			} catch (AbandonedMutexException) {
			}
			try {
				int get = mmfa.ReadInt32(0);
				int put = mmfa.ReadInt32(4);
				data = new byte[(put < get ? data_capacity : 0) + put - get];
				int first = Math.Min(data.Length, data_capacity - get);
				mmfa.ReadArray(16 + get, data, 0, first);
				mmfa.ReadArray(16, data, first, data.Length - first);
				mmfa.Write(0, put);
			} finally {
				mutex.ReleaseMutex();
			}
			if (data.Length == 0) {
				return;
			}
			put_event.Set();
			int index = 0;
			while (index < data.Length) {
				Record record = new Record {
					Kind = data[index],
					Mac = new byte[6],
					Time = new DateTime((BitConverter.ToInt64(data, index + 8) & 0xffffffffffff) << 16, DateTimeKind.Utc),
					ProcessNameId = BitConverter.ToInt16(data, index + 14)
				};
				Buffer.BlockCopy(data, index + 2, record.Mac, 0, 6);
				if (record.Kind >= 0x16 && record.Kind <= 0x1b) {
					index += 24;
				} else {
					int end = index + 32;
					while (data[end] != 0 || data[end + 1] != 0) {
						end += 2;
					}
					record.Text = Encoding.Unicode.GetString(data, index + 32, end - index - 32);
					index = end + 2;
				}
				Records.Add(record);
			}
		}
	}
}
