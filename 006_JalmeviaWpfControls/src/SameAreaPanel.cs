/*
 * Stacks all children over one shared rectangle. Measuring reports the largest desired width and
 * the largest desired height among them. Arranging gives each child the whole final size, offset
 * by its Canvas.Left and Canvas.Top values.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Jalmevia.WpfControls
{
	public class SameAreaPanel : Panel
	{
		protected override Size MeasureOverride(Size availableSize)
		{
			var maxHeight = 0.0d;
			var maxWidth = 0.0d;
			var children = base.Children;
			if (children.Count == 0)
				return base.MeasureOverride(availableSize);

			foreach( UIElement child in children)
			{
				child.Measure(availableSize);
				var size = child.DesiredSize;

				maxWidth = Math.Max(size.Width, maxWidth);
				maxHeight = Math.Max(size.Height, maxHeight);
			}

			return new Size(maxWidth, maxHeight);
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			// A zero final height is replaced by the parent's ActualHeight when the parent is a
			// FrameworkElement; otherwise it stays zero.
			if (finalSize.Height == 0)
			{
				var parent = base.Parent as FrameworkElement;
				if (parent != null)
				{
					finalSize = new Size(finalSize.Width, parent.ActualHeight);
				}
			}

			foreach (UIElement child in base.Children)
			{
				// An unset Canvas offset reads as NaN and is treated as 0.
				var left = System.Windows.Controls.Canvas.GetLeft(child);
				if (Double.IsNaN(left))
					left = 0.0d;

				var top = System.Windows.Controls.Canvas.GetTop(child);
				if (Double.IsNaN(top))
					top = 0.0d;

				child.Arrange(new Rect(left, top, finalSize.Width, finalSize.Height));
			}

			return finalSize;
		}
	}
}
