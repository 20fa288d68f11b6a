using System;
namespace Jaldalix
{
	/// <summary>
	/// Carries the log text passed to LogInfoChanged subscribers.
	/// </summary>
	public class StringChangedEvent : EventArgs
	{
		public string InfoString { get; set; }
		public StringChangedEvent(string infoString)
		{
			InfoString = infoString;
		}
	}
}
