/*
 * Background receive loop that owns the protocol link: each pass sends at most one queued command,
 * then performs one read. A reply is handed to the packet engine to release a waiting write. A
 * reading is committed to the circular buffer for the next stage, and a drop is counted when the
 * buffer refuses it. About once per second the loop raises read, drop and slowest-read rates plus
 * the peak buffer fill through BeginInvoke. SuspendRX and ResumeRX let another thread pause the
 * loop between passes.
 */
using System;
using System.Diagnostics;
using System.Threading;
using RALVEREL.Protocol;
using RALVEREL.DataStructs;
using RALVEREL.Misc;
using RALVEREL.Sensor;

namespace RALVEREL.Threads
{
	public class FrequencyInfoEvent : EventArgs
	{
		public FrequencyInfoEvent (double frequency)
		{
			this.frequency = frequency;
		}
        public double frequency { get; private set; }
    }

    public class BufferSizeInfoEvent : EventArgs
    {
        public BufferSizeInfoEvent(uint size)
        {
            this.size = size;
        }
        public double size { get; private set; }
    }

    public class ThreadRX0
	{
		private IProtocol protocol;
		private CircularBufferPacket buffer;
		private Thread th;
		private volatile bool run;
        private ulong _num_dropped;
        private ulong _num_read;
        /// <summary>
        /// Suspend handshake: the first handle set means running, and the second is set by the loop
        /// once it has paused.
        /// </summary>
        private readonly ManualResetEventSlim read_suspend_disabled_handle = new ManualResetEventSlim(true);
		private readonly ManualResetEventSlim read_suspend_enabled_handle = new ManualResetEventSlim(false);
		private PacketEngine packet_engine;
		private object queue_write_lock = new object();
		/// <summary>
		/// Single-slot outbox: a packet not yet sent is replaced by a newer one.
		/// </summary>
		private volatile Packet queue_write_packet = null;
		private Stopwatch watch_buffer_size = new Stopwatch();
		private uint buffer_max_period;

		public event EventHandler<FrequencyInfoEvent> ReadFrequency;
		public event EventHandler<FrequencyInfoEvent> DropFrequency;
		public event EventHandler<FrequencyInfoEvent> ReadLongFrequency;
		public event EventHandler<BufferSizeInfoEvent> BufferSize;

		public ThreadRX0(IProtocol protocol, PacketEngine packet_engine, CircularBufferPacket buffer)
		{
			this.protocol = protocol;
			this.buffer = buffer;
			this.packet_engine = packet_engine;
            this._num_dropped = 0;

            th = new Thread (work);
			th.IsBackground = true;
			th.Name = "RX Stage 0";
			watch_buffer_size.Start();
		}

		public void SuspendRX()
		{
			// Blocks until the loop reaches its pause point, so the link is idle on return; a
			// repeat call while suspended returns at once. Calling it from the loop thread, or
			// before Start, waits forever.
			if (read_suspend_disabled_handle.IsSet)
			{
				read_suspend_disabled_handle.Reset();
				read_suspend_enabled_handle.Wait();
			}
		}

		public void ResumeRX()
		{
			if (!read_suspend_disabled_handle.IsSet)
			{
				// Clears the paused signal first, so the next SuspendRX waits for a fresh pause.
				read_suspend_enabled_handle.Reset();
				read_suspend_disabled_handle.Set();
			}
		}

		public void QueueWritePacker(Packet packet_write)
		{
			lock (queue_write_lock) {
				queue_write_packet = packet_write;
				if (packet_write.Header == 203)	Timetrace.Trace ("[GUI]queue");
			}
		}

		private void work ()
		{
			Stopwatch watch_period_read = new Stopwatch();
			Stopwatch watch_read = new Stopwatch ();
			long read_duration_max = 0;
			ulong num_read_period = 0; // successfull reads done during one second
            ulong num_dropped_period = 0; // number of successful reads which has no space in the tail

			watch_period_read.Start();

			while(run)
			{
                // Pause point: announces the pause, then waits for ResumeRX or BeginStop.
                if (!read_suspend_disabled_handle.IsSet)
                {
                    read_suspend_enabled_handle.Set();
                    read_suspend_disabled_handle.Wait();
                }

		        long ms;
                Packet pw;
		        // Takes and clears the slot under the lock, so a packet queued concurrently is
		        // either sent now or kept for the next pass.
		        lock (queue_write_lock) { pw = queue_write_packet; queue_write_packet = null; }
		        if (pw != null)
		        {
                    if (pw.Header == 203)
                        Timetrace.Trace("[TH1]pre-write");
                    bool write_ret = protocol.write (pw);
                    Timetrace.Trace("[TH1]post-write");
                    // Only failure is signalled here; success waits for the reply read to release
                    // the engine.
                    if (!write_ret)
                        packet_engine.flag_write_failed();
		        }

					watch_read.Restart ();
					ResultRead res = protocol.Read (packet_engine.PacketReply, buffer.buff_in);
					read_duration_max = Math.Max (read_duration_max, watch_read.ElapsedMilliseconds);
					// A NONE result is not counted as a read and skips the handling below.
					if(ResultRead.NONE != res)
					{
						num_read_period++;
						_num_read++;
					}

				//Once every second do measurements
				ms = watch_period_read.ElapsedMilliseconds;
				// Rates are scaled by the real elapsed time. For example, 250 reads over 1250 ms
				// report 200 per second, and a 20 ms longest read reports 50 (one under 1 ms counts as 1 ms).
				if(ms > 1000)
				{
					FrequencyInfoEvent read_info = new FrequencyInfoEvent (Math.Truncate(num_read_period / (ms/1000f)));
					FrequencyInfoEvent drop_info = new FrequencyInfoEvent (Math.Truncate(num_dropped_period / (ms/1000f)));
					FrequencyInfoEvent read_long_info = new FrequencyInfoEvent ( 1000.0 / Math.Max(read_duration_max, 1));

					read_duration_max = 0;

					// BeginInvoke runs the handlers on pool threads, so slow subscribers do not
					// stall reception.
					if (ReadFrequency != null)
						ReadFrequency.BeginInvoke (this, read_info, null, null);
					if (DropFrequency != null)
						DropFrequency.BeginInvoke (this, drop_info, null, null);
					if (ReadLongFrequency != null)
						ReadLongFrequency.BeginInvoke (this, read_long_info, null, null);

					num_read_period = 0;
					num_dropped_period = 0;
					watch_period_read.Restart ();
				}

				if (res != ResultRead.NONE)
				{
					if (ResultRead.READING == res)
					{
                        // Peak buffer size, sampled only on readings and reported and reset about
                        // once per second.
                        this.buffer_max_period = (uint)Math.Max(this.buffer_max_period, buffer.Size);
                        if (this.watch_buffer_size.ElapsedMilliseconds > 1000)
                        {
                            if (this.BufferSize != null)
                                this.BufferSize.BeginInvoke(this, new BufferSizeInfoEvent(this.buffer_max_period), null, null);
                            this.buffer_max_period = 0;
                            this.watch_buffer_size.Restart();
                        }

                        // A false result from Add counts as a dropped reading.
                        if (!buffer.Add ())
						{
							_num_dropped++;
                            num_dropped_period++;
						}
                    }else
                    {
                        if (203 == packet_engine.PacketReply.Header)
                            Timetrace.Trace("[TH1] post-read pre-set");
                        // Every other non-NONE result is treated as a reply, and the engine
                        // releases write only on a matching header.
                        this.packet_engine?.packet_handle_reply(packet_engine.PacketReply);
                        if (203 == packet_engine.PacketReply.Header)
                            Timetrace.Trace("[TH1] post-set");
					}
                        
				}
			}
		}

        public ulong num_dropped { get { return this._num_dropped; } }
        public ulong num_read { get { return this._num_read; } }

		public void Start ()
		{
			run = true;
			th.Start ();
		}

        public void BeginStop ()
		{
			// Returns without waiting; call join afterwards to wait for the loop to exit.
			run = false;
			//If waiting in suspend, exit this state. run=false will stop the thread loop
			read_suspend_enabled_handle.Set();
			read_suspend_disabled_handle.Set();
		}

		public void join()
		{
			th.Join ();
		}
	}
}
