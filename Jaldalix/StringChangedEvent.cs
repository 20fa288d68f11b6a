/*
 * Defines the handler and argument types that carry a changed string to event subscribers.
 */
using System;
namespace Jaldalix
{
	public delegate void StringChangedHandler(object sender, StringChangedEvent args);

	public class StringChangedEvent : EventArgs
	{
		public string InfoString { get; set; }
		public StringChangedEvent(string infoString)
		{
			InfoString = infoString;
		}
	}
}
