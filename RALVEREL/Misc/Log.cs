/*
 * Process-wide logger whose static methods forward to one private instance. Each message reaches
 * the console when its level is at or above the threshold. After start, it also goes to a UTF-8
 * file under the user's application data folder, named by the start time, and that file gets every
 * message regardless of level. app_name is read only by start, so set it first.
 */
using System;
using System.Text;
using System.IO;

namespace RALVEREL.Misc
{
	public class Log
	{
		private static Log _instance = new Log();
		/// <summary>
		/// Levels run from lowest to highest, and the threshold starts at VERV, the default value,
		/// so every message prints until the threshold is raised.
		/// </summary>
		public enum Level{ VERV, INFO, WARN, ERROR};

		private Level _level;
		private string _app_name;

		private Log()
		{
			_app_name = "RALVEREL";
		}

		public static void verb(string msg)
		{
			_instance._log (msg, Level.VERV);
		}

		public static void info(string msg)
		{
			_instance._log (msg, Level.INFO);
		}

		public static void warn(string msg)
		{
			_instance._log (msg, Level.WARN);
		}

		public static void error(string msg)
		{
			_instance._log (msg, Level.ERROR);
		}

		private StreamWriter stream;

        bool warn_not_started = true;
		private void _log (string msg, Level level)
		{
            // Prints a one-time banner when a message is logged before start has been called.
            if(warn_not_started)
            {
                warn_not_started = false;
                Console.WriteLine("========================================");
                Console.WriteLine("--- WARNING: Log to file NOT started ---");
                Console.WriteLine("========================================");
            }
			if(level >= this._level)
				Console.WriteLine (msg);
			try{
				stream?.WriteLine (msg);
				stream?.Flush ();
            }catch(ObjectDisposedException)
			{
				Console.WriteLine("[Logger] Already disposed");
			}
		}

		public static void start()
		{
            _instance.warn_not_started = false;

            string base_dir = Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData) + @"\Pelrebex Technologies\" + _instance._app_name + @"\logs";
			Directory.CreateDirectory (base_dir);
			string log_filename = string.Format ( @"{0}\{1:yyyy_M_d__HH_mm_ss}.log", base_dir, DateTime.Now);
			// Closes any previous file, so calling start again switches logging to a new file.
			_instance.stream?.Close ();
			_instance.stream = new StreamWriter (log_filename, false, Encoding.UTF8);
		}

		public static void stop()
		{
			Console.WriteLine ("---Logging Stopped---");
			_instance.stream?.Close ();
		}

		public static Level level
		{
			set{ _instance._level = value; }
			get{ return _instance._level; }
		}

		public static string app_name
		{
			set{ _instance._app_name = value.Replace (' ', '_');}
			get{ return _instance._app_name;}
		}
	}
}
