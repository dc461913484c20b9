/*
 * Declares a sealed Label subclass that adds no members or behaviour of its own.
 */
using System.Windows.Controls;
using System.Windows;

namespace Jalmevia.WpfControls.BoundGridParts
{
	public sealed class HeaderLabel: Label
	{
		public HeaderLabel()
		{
		}
	}//class
}//ns
