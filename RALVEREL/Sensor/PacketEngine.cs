/*
 * Sends command packets and waits for their replies, while routing reading packets to sensor
 * backends. write records the expected reply header, queues the packet on the receive thread and
 * blocks on an event. The receive thread sets that event through packet_handle_reply on a matching
 * header, or through flag_write_failed. init must run before PacketReply is read, and BindThRX0
 * before write.
 */
using System;
using System.Linq;
using System.Threading;
using RALVEREL.DataStructs;
using RALVEREL.Misc;
using RALVEREL.Protocol;
using RALVEREL.Threads;

namespace RALVEREL.Sensor
{
	public class PacketEngine
	{
		/// <summary>
		/// Header that write is waiting for, or null when none is pending; it is changed only under
		/// replay_match_chg_lock.
		/// </summary>
		protected int? _reply_expect_header;
		protected ulong _count_write_fail;
		protected ulong _count_reply_timeout;
		protected volatile bool write_failed;
		private IProtocol _protocol;
		private SensorBackend[] _sensor_backends;
		private Packet packet_reply;
		private ThreadRX0 thread_rx0;
		protected object write_lock = new object();
		protected object replay_match_chg_lock = new object();
		protected ManualResetEvent reply_wait_handle = new ManualResetEvent(false);

		public uint ReplyPayloadSizeMax { get; set; } = 100;
		public uint WriteAttempts { get; set; } = 2;
		public uint ReplyTimeout { get; set; } = 300;

		public PacketEngine()
		{
		}

		public void init()
		{
			packet_reply = new Packet(ReplyPayloadSizeMax);
		}

		public Packet PacketReply
		{
			get { return packet_reply; }
		}

		public SensorResultType write(Packet packet_cmd)
		{
			SensorResultType result = SensorResultType.OK;
			// Serializes callers, so only one command awaits a reply at a time.
			lock (write_lock)
			{
				lock (replay_match_chg_lock)
				{
					_reply_expect_header = packet_cmd.Header;
				}
				try
				{
					// Each attempt resends the packet, and after all attempts fail the last
					// failure is returned. For example, two timeouts add 2 to the timeout count
					// and return REPLY_TIMEOUT.
					for (int attempt = 0; attempt < WriteAttempts; attempt++)
					{
						if (packet_cmd.Header == 203)
							Timetrace.Trace("[GUI]pre-queue");
						write_failed = false;
						// Clears a signal that came after an earlier attempt had timed out.
						reply_wait_handle.Reset();
						thread_rx0.QueueWritePacker(packet_cmd);
						if (!reply_wait_handle.WaitOne((int)ReplyTimeout))
						{
							result = SensorResultType.REPLY_TIMEOUT;
							_count_reply_timeout++;
						}
						else
						{
							reply_wait_handle.Reset();
							if (write_failed)
							{
								result = SensorResultType.WRITE_FAIL;
								_count_write_fail++;
							}
							else
							{
								if (packet_cmd.Header == 203)
									Timetrace.Trace("[GUI]post-set");
								return SensorResultType.OK;
							}
						}
					}
					if (!SuspendErrorLogging)
						Log.error(string.Format("[PacketEngine] Packet={0} write error={1}", packet_cmd.Header, result));
					return result;
				}
				finally
				{
					lock (replay_match_chg_lock)
					{
						// Cleared on every exit, so a reply arriving after return cannot signal
						// the event.
						_reply_expect_header = null;
					}
				}
			}
		}

		/// <summary>
		/// Called from the receive thread when sending fails; it wakes write at once, so write
		/// reports WRITE_FAIL instead of waiting out ReplyTimeout.
		/// </summary>
		public void flag_write_failed()
		{
			write_failed = true;
			reply_wait_handle.Set();
		}

		public bool SuspendErrorLogging { get; set; }

		public void bind_protocol(IProtocol protocol)
		{
			_protocol = protocol;
		}

		public void BindThRX0(ThreadRX0 th)
		{
			thread_rx0 = th;
		}

		public void bind_backends(SensorBackend[] sensor_backend)
		{
			// Reversed, so the backend given last is asked first in the lookups below.
			_sensor_backends = sensor_backend.Reverse().ToArray();
		}

		public virtual bool packet_is_reading(int header)
		{
			foreach (SensorBackend backend in _sensor_backends)
			{
				if (backend.packet_is_reading(header))
					return true;
			}
			return false;
		}

		public virtual int packet_reading_payload_size(int header)
		{
			foreach (SensorBackend backend in _sensor_backends)
			{
				if (backend.packet_is_reading(header))
				{
					int size = backend.packet_reading_payload_size(header);
					// A claiming backend that gives a negative size lets the search continue; -1
					// means no backend gave a size.
					if (size >= 0)
						return size;
				}
			}
			return -1;
		}

		public virtual void packet_handle_reading(Packet packet)
		{
			foreach (SensorBackend backend in _sensor_backends)
			{
				if (backend.packet_is_reading(packet.Header))
				{
					// Only the first claiming backend handles the packet, and unclaimed packets
					// are ignored.
					backend.packet_handle_reading(packet);
					return;
				}
			}
		}

		public int? reply_expect_header
		{
			get { return _reply_expect_header; }
		}

		public virtual void packet_handle_reply(Packet packet)
		{
			lock (replay_match_chg_lock)
			{
				if (_reply_expect_header.HasValue && packet.Header == _reply_expect_header.Value)
				{
					// Clearing the expectation makes a duplicate reply do nothing.
					_reply_expect_header = null;
					reply_wait_handle.Set();
				}
			}
		}

		public ulong count_write_fail
		{
			get { return _count_write_fail; }
		}

		public ulong count_reply_timeout
		{
			get { return _count_reply_timeout; }
		}
	}
}
