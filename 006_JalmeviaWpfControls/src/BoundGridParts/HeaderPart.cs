/*
 * Declares an empty sealed Grid subclass that adds no members or behavior.
 */
using System.Diagnostics.Contracts;
using System.Windows;
using System.Windows.Controls;

using Jalmevia.Extensions;

namespace Jalmevia.WpfControls.BoundGridParts {
	public sealed class HeaderPart : Grid {

	}

}
