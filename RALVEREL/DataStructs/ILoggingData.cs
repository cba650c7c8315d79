namespace RALVEREL.DataStructs
{
	/// <summary>
	/// A log that the save dialog names, comments and writes to a file.
	/// </summary>
	public abstract class ILoggingData
	{
		public abstract string filename();
		public abstract void save_to_file(string filename);
		public abstract void set_comment(string comment);
	}
}
