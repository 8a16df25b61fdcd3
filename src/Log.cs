/*
 * Queues log records as byte arrays and, when started with a worker thread, copies them into a
 * named shared-memory ring buffer that a separate log-client process reads. LogMessage builds each
 * record from a 32-byte header followed by UTF-16 text, appends it to a linked list under lock and
 * pulses that list to wake the worker. LogWorker opens the shared mapping and waits for its ready
 * bit. It then sends a process-create record and drains the list through SendLogData under a named
 * mutex and named events, and sends a process-destroy record once Stop is called. The minimum
 * level is read back from header byte 15 of the mapping for each dequeued record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace LogInstance {
	public class Log {
		/// <summary>
		/// IsLog and LogMessage compare these values numerically, so their order matters, and any
		/// value above FATAL is rejected.
		/// </summary>
		public const byte DEBUG = 0x00;
		public const byte INFO = 0x01;
		public const byte WARNING = 0x02;
		public const byte ERROR = 0x03;
		public const byte FATAL = 0x04;

		public const short PROCESS_LOG_SERVICE = 10000;
		public const short PROCESS_DATA_CENTER = 10100;
		public const short PROCESS_FILE_SERVER = 10200;
		public const short PROCESS_POLICY_SERVER = 10300;
		public const short PROCESS_BROADCAST_SERVER = 10400;
		public const short PROCESS_LOG_CLIENT = 20000;
		public const short PROCESS_FILE_CLIENT = 20100;
		public const short PROCESS_MINE_CLIENT = 20200;
		public const short PROCESS_OVERCLOCK_CENTER = 30000;
		public const short PROCESS_OVERCLOCK_CLIENT = 30100;
		/// <summary>
		/// Lifecycle record types occupy byte 0 of a record, the same byte that holds a level in
		/// text records; only create and destroy are built here.
		/// </summary>
		protected const byte PROCESS_CREATE = 0x16;
		protected const byte PROCESS_REGISTER = 0x17;
		protected const byte PROCESS_DESTROY = 0x18;
		protected const byte THREAD_CREATE = 0x19;
		protected const byte THREAD_REGISTER = 0x1a;
		protected const byte THREAD_DESTROY = 0x1b;

		/// <summary>
		/// Producers, Stop and the worker lock this list, and it is also the monitor the worker
		/// waits on and is pulsed through.
		/// </summary>
		protected static LinkedList<byte[]> log_data_list;
		protected static MemoryMappedFile mmf;
		protected static MemoryMappedViewAccessor mmfa;
		/// <summary>
		/// The upper bits come from the UTC tick count with its low 26 bits cleared, and the low 26
		/// bits hold the process id shifted right by two. For example, process id 1000 contributes
		/// 250.
		/// </summary>
		protected static byte[] process_id = BitConverter.GetBytes(((ulong) DateTime.UtcNow.Ticks & 0xfffffffffc000000) | ((ulong) Process.GetCurrentProcess().Id >> 2 & 0x3ffffff));
		protected static byte[] mac = null;
		protected static short process_name_id;
		/// <summary>
		/// Stop writes this flag while the worker and SendLogData read it in their loops on another
		/// thread.
		/// </summary>
		protected static volatile bool is_run;
		/// <summary>
		/// Each logging thread builds its own id lazily on its first LogMessage call.
		/// </summary>
		[ThreadStatic] protected static byte[] thread_id;
		protected static Thread thread = null;

		public static byte Level { get; private set; }

		/// <summary>
		/// LogMessage locks the list, so logging before either Start overload runs throws on the
		/// null list.
		/// </summary>
		public static void Start(short process_name_id) {
			Log.process_name_id = process_name_id;
			log_data_list = new LinkedList<byte[]>();
			Level = INFO;
			is_run = true;
			thread = new Thread(LogWorker);
			thread.Start();
		}

		/// <summary>
		/// This overload starts no worker, so records only accumulate in the caller's list. Because
		/// thread is still null, GetMac scans network interfaces, and LogMessage then stamps the
		/// MAC into bytes 2..7 of each record.
		/// </summary>
		public static void Start(short process_name_id, LinkedList<byte[]> log_data_list) {
			Log.process_name_id = process_name_id;
			Log.log_data_list = log_data_list;
			Level = INFO;
			byte[] mac_data = new byte[6];
			if (GetMac(mac_data, 0)) {
				mac = mac_data;
			}
			is_run = true;
		}

		public static void Stop() {
			is_run = false;
			if (thread != null) {
				lock (log_data_list) {
					// Wakes the worker at once instead of after its 100 ms wait. Join returns only
					// after the queue is drained and the destroy record is sent, or once the log
					// client is found not ready or not reading.
					Monitor.Pulse(log_data_list);
				}
				thread.Join();
			}
		}

		/// <summary>
		/// The cached MAC is used first. Without a worker, the first Ethernet-type interface that
		/// is up and has a 6-byte address is copied. With a worker, header bytes 8..13 are copied
		/// only once the ready bit is set. Any exception yields false.
		/// </summary>
		public static bool GetMac(byte[] mac_data, int index) {
			try {
				if (mac != null) {
					mac.CopyTo(mac_data, index);
					return true;
				} else {
					if (thread == null) {
						NetworkInterface[] network_interface_array = NetworkInterface.GetAllNetworkInterfaces();
						foreach (NetworkInterface network_interface in network_interface_array) {
							if (network_interface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
								network_interface.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit ||
								network_interface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT ||
								network_interface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx) {
								if (network_interface.OperationalStatus == OperationalStatus.Up) {
									byte[] network_interface_mac = network_interface.GetPhysicalAddress().GetAddressBytes();
									if (network_interface_mac != null && network_interface_mac.Length == 6) {
										network_interface_mac.CopyTo(mac_data, index);
										return true;
									}
								}
							}
						}
						return false;
					} else {
						using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting("log-client-A6EA4A16-0ADE-4F62-ABA9-67206D182245"))
						using (MemoryMappedViewAccessor mmfa = mmf.CreateViewAccessor(0, 16)) {
							if ((mmfa.ReadByte(15) & 0x80) == 0) {
								return false;
							} else {
								mmfa.ReadArray(8, mac_data, index, 6);
								return true;
							}
						}
					}
				}
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Equivalent to Level &lt;= level &lt;= FATAL.
		/// </summary>
		public static bool IsLog(byte level) {
			return level <= FATAL && !(level < Level);
		}

		public static bool IsLogD() {
			return IsLog(DEBUG);
		}
		public static bool IsLogI() {
			return IsLog(INFO);
		}
		public static bool IsLogW() {
			return IsLog(WARNING);
		}
		public static bool IsLogE() {
			return IsLog(ERROR);
		}
		public static bool IsLogF() {
			return IsLog(FATAL);
		}

		public static void LogMessage(DateTime time, byte level, string text) {
			if (level > FATAL || level < Level) {
				return;
			}
			// 34 is the 32-byte header plus two trailing bytes; "abc" gives 6 + 34 = 40 bytes.
			// Records over 8192 bytes are dropped silently.
			int data_size = Encoding.Unicode.GetByteCount(text) + 34;
			if (data_size > 256 * 32) {
				return;
			}
			if (thread_id == null) {
				// Uses the same scheme as process_id, with the low 26 bits taken from the managed
				// thread id.
				thread_id = BitConverter.GetBytes(((ulong) DateTime.UtcNow.Ticks & 0xfffffffffc000000) | ((ulong) Thread.CurrentThread.ManagedThreadId & 0x3ffffff));
			}
			byte[] log_data = new byte[data_size];
			log_data[0x00] = level;
			log_data[0x01] = 0x90;
			// When a worker is running, SendLogData fills these bytes from the shared header
			// instead.
			if (thread == null && mac != null) {
				Buffer.BlockCopy(mac, 0, log_data, 2, 6);
			}
			// Ticks >> 16 fits in six bytes, so the process_name_id written next at 0x0e
			// overwrites only zero high bytes; the two writes must stay in this order.
			BitConverter.GetBytes(time.Ticks >> 16).CopyTo(log_data, 0x08);
			BitConverter.GetBytes(process_name_id).CopyTo(log_data, 0x0e);
			Buffer.BlockCopy(process_id, 0, log_data, 0x10, 8);
			Buffer.BlockCopy(thread_id, 0, log_data, 0x18, 8);
			Encoding.Unicode.GetBytes(text, 0, text.Length, log_data, 0x20);
			byte lrc = 0x00;
			// Both trailing bytes are always zero.
			log_data[log_data.Length - 2] = lrc;
			log_data[log_data.Length - 1] = lrc;
			lock (log_data_list) {
				log_data_list.AddLast(log_data);
				Monitor.Pulse(log_data_list);
			}
		}

		public static void D(string text) {
			if (IsLog(DEBUG)) {
				LogMessage(DateTime.UtcNow, DEBUG, text);
			}
		}
		public static void I(string text) {
			if (IsLog(INFO)) {
				LogMessage(DateTime.UtcNow, INFO, text);
			}
		}
		public static void W(string text) {
			if (IsLog(WARNING)) {
				LogMessage(DateTime.UtcNow, WARNING, text);
			}
		}
		public static void E(string text) {
			if (IsLog(ERROR)) {
				LogMessage(DateTime.UtcNow, ERROR, text);
			}
		}
		public static void F(string text) {
			if (IsLog(FATAL)) {
				LogMessage(DateTime.UtcNow, FATAL, text);
			}
		}

		/// <summary>
		/// The named events and the mutex are shared with the log client, which creates the
		/// mapping. Records stay queued until that mapping exists and is ready.
		/// </summary>
		private static void LogWorker() {
			EventWaitHandle get_event_handle = new EventWaitHandle(false, EventResetMode.AutoReset, "log-client-gevent-A6EA4A16-0ADE-4F62-ABA9-67206D182245");
			EventWaitHandle put_event_handle = new EventWaitHandle(false, EventResetMode.AutoReset, "log-client-pevent-A6EA4A16-0ADE-4F62-ABA9-67206D182245");
			Mutex mutex = new Mutex(false, "log-instance-mutex-A6EA4A16-0ADE-4F62-ABA9-67206D182245");
			// This is a ring of send timestamps with one slot kept empty so that front == rear
			// means empty. It holds at most 299 entries.
			long[] frequency_queue = new long[300];
			int frequency_queue_front = 0;
			int frequency_queue_rear = 0;

			do {
				try {
					// OpenExisting throws while the client has not created the mapping; the catch
					// below waits and the loop retries.
					using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting("log-client-A6EA4A16-0ADE-4F62-ABA9-67206D182245"))
					using (MemoryMappedViewAccessor mmfa = mmf.CreateViewAccessor()) {
						long capacity = mmfa.Capacity;
						while (is_run && (mmfa.ReadByte(15) & 0x80) == 0x00) {
							Thread.Sleep(100);
						}
						// Stopped before the ready bit was set: the queued records are dropped.
						if ((mmfa.ReadByte(15) & 0x80) == 0x00) {
							continue;
						}
						SendLogData(mutex, get_event_handle, put_event_handle, mmfa, capacity, GetProcessCreateData());

						while (true) {
							byte[] log_data;
							lock (log_data_list) {
								if (log_data_list.Count == 0) {
									Monitor.Wait(log_data_list, 100);
								}
								if (log_data_list.Count == 0) {
									if (is_run) {
										continue;
									} else {
										break;
									}
								}
								log_data = log_data_list.First.Value;
								log_data_list.RemoveFirst();
							}

							// The client controls the level. At DEBUG no throttling applies.
							Level = (byte) (mmfa.ReadByte(15) & 0x7f);
							if (Level > DEBUG) {
								long current_ticks = DateTime.UtcNow.Ticks;
								// Counts the queued entries across the wrap. For example, front
								// 298 and rear 3 give 303 - 298 = 5.
								int n = (frequency_queue_rear < frequency_queue_front ? frequency_queue_rear + frequency_queue.Length : frequency_queue_rear) - frequency_queue_front;
								int i;
								for (i = 0; i < n; ++i) {
									// 18,000,000,000 ticks is 30 minutes, and older timestamps are
									// discarded from the front.
									if (frequency_queue[frequency_queue_front] + 18000000000 > current_ticks) {
										break;
									}
									if (++frequency_queue_front >= frequency_queue.Length) {
										frequency_queue_front = 0;
									}
								}
								// When 299 records were sent within the last 30 minutes, this
								// record is dropped rather than sent.
								if (n - i >= frequency_queue.Length - 1) {
									continue;
								}
								frequency_queue[frequency_queue_rear] = current_ticks;
								if (++frequency_queue_rear >= frequency_queue.Length) {
									frequency_queue_rear = 0;
								}
							}
							SendLogData(mutex, get_event_handle, put_event_handle, mmfa, capacity, log_data);
						}
						SendLogData(mutex, get_event_handle, put_event_handle, mmfa, capacity, GetProcessDestroyData());
					}
				} catch (Exception exception) {
					// The worker waits up to 10 seconds in 100 ms steps, ending early when
					// stopped, then reopens the mapping. Records still in the list are kept for
					// the next attempt.
					Console.WriteLine(exception.Message + "\r\n" + exception.StackTrace);

					for (int i = 0; is_run && i < 100; ++i) {
						Thread.Sleep(100);
					}
				}
			} while (is_run);
			get_event_handle.Close();
			put_event_handle.Close();
			mutex.Close();
		}

		/// <summary>
		/// The header holds get at 0x00, put at 0x04, the MAC at 0x08..0x0d and the ready bit plus
		/// level at 0x0f, and ring data starts at 0x10. Offsets get and put are relative to the
		/// data area.
		/// </summary>
		protected static void SendLogData(Mutex mutex, EventWaitHandle get_event, EventWaitHandle put_event, MemoryMappedViewAccessor mmfa, long capacity, byte[] log_data) {
			// Overwrites record bytes 2..7 with the MAC published by the client.
			mmfa.ReadArray(8, log_data, 2, 6);
			long data_capacity = capacity - 16;
			try {
				try {
					mutex.WaitOne();
				} catch (AbandonedMutexException) {
				}
				int get = mmfa.ReadInt32(0x00);
				int put = mmfa.ReadInt32(0x04);
				// With a data capacity of 1000, get 100 and put 300 give 800 free bytes, while get
				// 300 and put 100 give 200.
				long free = (get > put ? 0 : data_capacity) + get - put;
				// Needs at least one byte to spare, so put == get always means empty. The mutex is
				// released while waiting so the reader can advance get. When stopping, a wait in
				// which the reader frees nothing ends the worker.
				while (log_data.Length >= free) {
					mutex.ReleaseMutex();
					bool is_read = put_event.WaitOne(100);
					try {
						mutex.WaitOne();
					} catch (AbandonedMutexException) {
					}
					if (!is_read && !is_run) {
						throw new TimeoutException("The log client reads no records.");
					}

					get = mmfa.ReadInt32(0x00);
					put = mmfa.ReadInt32(0x04);
					free = (get > put ? 0 : data_capacity) + get - put;
				}

				// The record wraps around. For example, with capacity 1000, put 990 and length 40,
				// 10 bytes go at the end and 30 at the start, and put becomes 30.
				if (put + log_data.Length > data_capacity) {
					mmfa.WriteArray(0x10 + put, log_data, 0, (int) (data_capacity - put));
					mmfa.WriteArray(0x10, log_data, (int) (data_capacity - put), (int) (log_data.Length + put - data_capacity));
					mmfa.Write(0x04, (int) (log_data.Length + put - data_capacity));
				} else {
					// An exact fit moves put back to 0 rather than to data_capacity.
					if (put + log_data.Length == data_capacity) {
						mmfa.WriteArray(0x10 + put, log_data, 0, log_data.Length);
						mmfa.Write(0x04, 0x00000000);
					} else {
						mmfa.WriteArray(0x10 + put, log_data, 0, log_data.Length);
						mmfa.Write(0x04, log_data.Length + put);
					}
				}
				// Signals the reader that new data is available.
				get_event.Set();
			} finally {
				mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// This 24-byte record holds the type, 0x08, the time, the process name id and the process
		/// id. SendLogData fills bytes 2..7.
		/// </summary>
		protected static byte[] GetProcessCreateData() {
			byte[] log_data = new byte[24];
			log_data[0x00] = PROCESS_CREATE;
			log_data[0x01] = 0x08;
			BitConverter.GetBytes(DateTime.UtcNow.Ticks >> 16).CopyTo(log_data, 0x08);
			BitConverter.GetBytes(process_name_id).CopyTo(log_data, 0x0e);
			Buffer.BlockCopy(process_id, 0, log_data, 0x10, 8);
			return log_data;
		}

		/// <summary>
		/// Same layout as the create record; only the type byte differs.
		/// </summary>
		protected static byte[] GetProcessDestroyData() {
			byte[] log_data = new byte[24];
			log_data[0x00] = PROCESS_DESTROY;
			log_data[0x01] = 0x08;
			BitConverter.GetBytes(DateTime.UtcNow.Ticks >> 16).CopyTo(log_data, 0x08);
			BitConverter.GetBytes(process_name_id).CopyTo(log_data, 0x0e);
			Buffer.BlockCopy(process_id, 0, log_data, 0x10, 8);
			return log_data;
		}
	}
}
