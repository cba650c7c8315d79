/*
 * Event arguments carrying one decoded data frame as an untyped object.
 */
using System;

namespace RALVEREL.Sensor
{
	public class SensorDataEvent : EventArgs
	{
		public SensorDataEvent()
		{
			data = null;
		}

		public object data { get; set; }
	}
}
