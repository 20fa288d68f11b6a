namespace Jaldalix
{
	/// <summary>
	/// A class that reports what it does through a log message.
	/// </summary>
	public interface ILog
	{
		string LogMessage { set; }
	}
}
