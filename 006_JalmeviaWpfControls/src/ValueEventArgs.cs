using System;
using System.Windows;

namespace Jalmevia.WpfControls
{
	public class ValueChangedEventArgs: RoutedEventArgs
	{
		// True when the user changed the value, false when it was set by code.
		public bool WasChangedByUserAction { get; set; }
	}//class

	public class ValueExceptionEventArgs: RoutedEventArgs
	{
		// The exception thrown while reading the value; a handler may replace it, or clear it to ignore it.
		public Exception Exception { get; set; }
	}//class
}//ns
