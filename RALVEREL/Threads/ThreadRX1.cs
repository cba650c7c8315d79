/*
 * Second receive stage: a background thread takes readings from the circular buffer and passes
 * each to the packet engine, which hands it to the claiming backend. About once per second it
 * reports consumed packets per second through an optional callback.
 */
using System;
using System.Diagnostics;
using System.Threading;
using RALVEREL.DataStructs;
using RALVEREL.Sensor;

namespace RALVEREL.Threads
{
	public class ThreadRX1
	{
		private PacketEngine _packet_engine;
		private CircularBufferPacket buff_binding;
		private ulong num_consumed_total;
		private volatile bool run;
		private Action<double> _consume_rate_delegate;
		private Thread th;

		public ThreadRX1(PacketEngine packet_engine, CircularBufferPacket buff_binding)
		{
			this._packet_engine = packet_engine;
			this.buff_binding = buff_binding;
			this._consume_rate_delegate = null;

			th = new Thread(work);
			th.IsBackground = true;
			th.Name = "RX Stage 1";
		}

		private void work()
		{
			Stopwatch watch_period = new Stopwatch();
			ulong num_consumed_period = 0;
			watch_period.Start();

			while (true)
			{
				// Peek runs before the run check, so a stop request takes effect only after Peek
				// returns; a false Peek also ends the loop.
				bool peeked = buff_binding.Peek();
				if (!run || !peeked)
					break;

				_packet_engine.packet_handle_reading(buff_binding.buff_out);
				num_consumed_period++;
				num_consumed_total++;

				long ms = watch_period.ElapsedMilliseconds;
				if (ms >= 1000)
				{
					// For example, 500 packets over 1250 ms report 400.
					_consume_rate_delegate?.Invoke(num_consumed_period / (ms / 1000.0));
					watch_period.Restart();
					num_consumed_period = 0;
				}
			}
		}

		public void start()
		{
			// The thread cannot be restarted: calling start after request_stop calls Thread.Start
			// a second time, which throws.
			if (!run)
			{
				run = true;
				th.Start();
			}
		}

		public void request_stop()
		{
			if (run)
				run = false;
		}

		public void join()
		{
			th.Join();
		}

		public Action<double> consume_rate_delegate
		{
			set { _consume_rate_delegate = value; }
		}

		public ulong packets_consumed_total
		{
			get { return num_consumed_total; }
		}
	}
}
