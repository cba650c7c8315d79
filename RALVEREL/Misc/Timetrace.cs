/*
 * Static tracer that records labelled millisecond offsets on one stopwatch and prints each with
 * the gap since the previous label. The clock starts at the first Trace after Restart, so that
 * label reads 0 ms. End prints without clearing, so Restart is what begins a new run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RALVEREL.Misc
{
	public class Timetrace
	{
		private static Timetrace instance = new Timetrace();

		private bool started;
		private Stopwatch watch = new Stopwatch();
		private LinkedList<Tuple<string, int>> traces = new LinkedList<Tuple<string, int>>();

		private Timetrace()
		{
		}

		public static void Restart()
		{
			instance.traces.Clear();
			instance.watch.Reset();
			instance.started = false;
		}

		public static void Trace(string label)
		{
			if (!instance.started)
			{
				instance.started = true;
				instance.watch.Restart();
			}
			instance.traces.AddLast(Tuple.Create(label, (int)instance.watch.ElapsedMilliseconds));
		}

		public static void End()
		{
			Console.WriteLine("--- Timetrace --");
			int previous = 0;
			foreach (Tuple<string, int> trace in instance.traces)
			{
				// The first delta equals its own offset.
				Console.WriteLine(string.Format("{0} @{1}ms delta={2}ms", trace.Item1, trace.Item2, trace.Item2 - previous));
				previous = trace.Item2;
			}
			Console.WriteLine("------------");
		}
	}
}
