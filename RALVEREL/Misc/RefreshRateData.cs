using System;

namespace RALVEREL.Misc
{
	/// <summary>
	/// Throttles updates: update is true at most rate_in_hz times a second, and on the first read.
	/// </summary>
	public class RefreshRateData
	{
		private readonly long interval_ticks;
		private readonly System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
		private readonly object locker = new object();

		public RefreshRateData(double rate_in_hz)
		{
			interval_ticks = (long)(System.Diagnostics.Stopwatch.Frequency / rate_in_hz);
		}

		public bool update
		{
			get
			{
				lock (locker)
				{
					if (watch.IsRunning && watch.ElapsedTicks < interval_ticks)
					{
						return false;
					}
					watch.Restart();
					return true;
				}
			}
		}
	}
}
