/*
 * A static relay for log text: setting LogMessage stores it and raises LogInfoChanged with a null
 * sender.
 */
namespace Jaldalix
{
	public static class LogWriter
	{

		static string _logMessage;

		public static event StringChangedHandler LogInfoChanged;

		public static string LogMessage
		{
			set
			{
				_logMessage = value;
				if (LogInfoChanged != null) LogInfoChanged(null, new StringChangedEvent(value));
			}
		}


	}
}
