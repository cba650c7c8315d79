/*
 * Event arguments carrying one integer progress value, fixed at construction.
 */
using System;

namespace RALVEREL.Flasher
{
	public class ProgressEvent : EventArgs
	{
		private int progress;

		public ProgressEvent(int progress)
		{
			this.progress = progress;
		}

		public int Progress
		{
			get { return progress; }
		}
	}
}
