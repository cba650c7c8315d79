/*
 * Exception naming a required backend type; ToString puts a request to supply that backend before
 * the standard exception text.
 */
using System;

namespace RALVEREL.Sensor
{
	public class SensorBackendMissingException : Exception
	{
		private Type type;

		public SensorBackendMissingException(Type type)
		{
			this.type = type;
		}

		public override string ToString()
		{
			return string.Format("{0} required. Please provide this backend to the ViewMain sensor backend factory.\n", type) + base.ToString();
		}
	}
}
