/*
 * Averages the duration of code bracketed by tick and tock. After every iterations calls to tock
 * it prints mean milliseconds and rate per second, then starts over.
 */
using System;

namespace RALVEREL.Misc
{
	public class PerfWatch
	{
		private int iterations;
		private System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
		private TimeSpan timespan_total = new TimeSpan (0);
		private int count = 0;

		public PerfWatch (int iterations)
		{
			this.iterations = iterations;
		}

		public void tick()
		{
			watch.Restart ();
		}

		public void tock()
		{
			timespan_total += watch.Elapsed;
			count++;
			if(count >= iterations)
			{
				// For example, 10 iterations totalling 50 ms print 5ms and a frequency of 200.
				Console.WriteLine ("[PerfWatch] time/iteration=" + (timespan_total.TotalMilliseconds / count) + "ms" 
					+ " frequency=" + (iterations / timespan_total.TotalMilliseconds * 1000.0));
				timespan_total = new TimeSpan (0);
				count = 0;
			}
			
		}
	}
}
