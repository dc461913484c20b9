/*
 * Lays children out row by row in a grid whose column widths and row heights come from two
 * observable GridLength lists, and starts a new row after each full set of columns. Measuring and
 * arranging both derive the column and row counts from those lists and the child count. They then
 * call _GetColumnWidths and _GetRowHeights, which fill the shared _finalWidths and _finalHeights
 * arrays that the cell walk reads. Edits to either list invalidate measurement through handlers
 * hooked up in the constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using Jalmevia.WpfControls.TypeConverters;

namespace Jalmevia.WpfControls
{
	public sealed class WrapGrid : Panel
	{
		public WrapGrid()
		{
			// These handlers tie layout to in-place edits of the lists. The setters rely on them,
			// because they copy items into the same collection instead of replacing it.
			_columnWidths.CollectionChanged += (a, b) => InvalidateMeasure();
			_rowHeights.CollectionChanged += (a, b) => InvalidateMeasure();
		}

		/// <summary>
		/// Lets markup give the columns as text such as "100, Auto, *". The setter clears the
		/// existing collection and copies the items in, so the instance returned by the getter
		/// stays the one being watched.
		/// </summary>
		[System.ComponentModel.TypeConverter(typeof(ObservableLengthsConverter))]
		public ObservableCollection<GridLength> ColumnWidths
		{
			get
			{
				return _columnWidths;
			}
			set
			{
				_columnWidths.Clear();

				if (value != null)
				{
					foreach (var column in value)
						_columnWidths.Add(column);
				}
			}
		}

		private ObservableCollection<GridLength> _columnWidths = new ObservableCollection<GridLength>();


		/// <summary>
		/// When sizes are computed, rows beyond the listed entries reuse the last entry.
		/// </summary>
		[System.ComponentModel.TypeConverter(typeof(ObservableLengthsConverter))]
		public ObservableCollection<GridLength> RowHeights
		{
			get
			{
				return _rowHeights;
			}
			set
			{
				_rowHeights.Clear();

				if (value != null)
				{
					foreach (var row in value)
						_rowHeights.Add(row);
				}
			}
		}
		private ObservableCollection<GridLength> _rowHeights = new ObservableCollection<GridLength>();

		private UIElementCollection InternalChildren
		{
			get
			{
				return base.Children;
			}
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			var children = InternalChildren;
			var totalChildren = children.Count;

			// With no children the base panel's result is returned and the size arrays are left
			// untouched.
			if (totalChildren == 0)
				return base.MeasureOverride(availableSize);

			// Children are first measured with the full available size, so DesiredSize is current
			// for the Auto column and row sizing below.
			foreach (UIElement child in children)
				child.Measure(availableSize);

			int columnCount, expectedRowCount;
			int expectedColumnCount = columnCount = _columnWidths.Count;
			// With N listed columns, the row count is the ceiling of the child count over N; for
			// example, 7 children in 3 columns give (7+3-1)/3 = 3 rows. With no columns and no
			// rows, all children share one row. With no columns but some rows, each child gets its
			// own row in a single column.
			if (columnCount > 0)
			{
				expectedRowCount = (totalChildren + columnCount - 1)/columnCount;
			}
			else if (_rowHeights.Count == 0)
			{
				expectedColumnCount = totalChildren;
				expectedRowCount = 1;
			}
			else
			{
				expectedColumnCount = 1;
				expectedRowCount = totalChildren;
			}

			_GetColumnWidths(columnCount, availableSize.Width);
			_GetRowHeights(expectedRowCount, expectedColumnCount, availableSize.Height);

			// The reported desired size is the sum of all computed column widths and all computed
			// row heights.
			var panelWidth = 0.0d;
			foreach (var width in _finalWidths)
				panelWidth += width;
			var panelHeight = 0.0d;
			foreach (var height in _finalHeights)
				panelHeight += height;

			// Do a second measurement round to let the children know the final sizes
			columnCount = _columnWidths.Count;
			expectedRowCount = 1;
			expectedColumnCount = columnCount;
			if (columnCount > 0)
			{
				expectedRowCount = (totalChildren + columnCount - 1)/columnCount;
			}
			else if (_rowHeights.Count == 0)
			{
				expectedColumnCount = totalChildren;
			}
			else
			{
				expectedColumnCount = 1;
				expectedRowCount = totalChildren;
			}

			_GetColumnWidths(columnCount, availableSize.Width);
			_GetRowHeights(expectedRowCount, expectedColumnCount, availableSize.Height);

			// Starting one column before the end makes the first child wrap, so it lands in row 0,
			// column 0. Each later wrap adds the finished row's height to currentY.
			var currentColumn = expectedColumnCount - 1;
			var currentRow = -1;

			var currentX = 0.0d;
			var currentY = 0.0d;

			foreach (UIElement child in children)
			{
				currentColumn++;
				if (currentColumn == expectedColumnCount)
				{
					currentColumn = 0;
					if (currentRow >= 0)
						currentY += _finalHeights[currentRow];

					currentRow++;
					currentX = 0.0d;
				}

				var width = _finalWidths[currentColumn];
				var height = _finalHeights[currentRow];
				// Each child is measured again with exactly its cell size.
				child.Measure(new Size(width, height));

currentX += width;
			}

return new Size(panelWidth, panelHeight);
		}

		/// <summary>
		/// Measure and arrange share these arrays. Each sizing call overwrites them and reallocates
		/// only when the column or row count changes.
		/// </summary>
		private double[] _finalWidths;
		private double[] _finalHeights;

		/// <summary>
		/// Fills _finalWidths in two passes. Pixel and Auto columns come first, and each deducts
		/// its width from availableWidth; star columns then share what remains. With n columns,
		/// column i holds children i, i+n, i+2n and so on.
		/// </summary>
		private void _GetColumnWidths(int realColumnCount, double availableWidth)
		{
			var children = InternalChildren;
			var totalChildren = children.Count;

			//FinalWidths array contains the widths of the actually rendered columns.
			int actualColumnCount = realColumnCount;
			if (actualColumnCount == 0)
			{
				//Create one column for each children
				if (_rowHeights.Count == 0)
				{
					actualColumnCount = totalChildren;
				}
				else
				{
					actualColumnCount = 1;
				}
			}

			// Ensure that the final width has an entry for each column
			if ((_finalWidths == null) || (_finalWidths.Length != actualColumnCount))
				_finalWidths = new double[actualColumnCount];

			var rawStarsTotal = 0.0d;
			var totalColumnsWidths = 0.0d;

			for (int i = 0; i < actualColumnCount; i++)
			{
				// An unlisted column becomes 1* when rows are listed. Otherwise it keeps the
				// default GridLength and falls into the content-sized branch.
				var columnWidth = new GridLength();
				if (i < realColumnCount)
				{
					columnWidth = _columnWidths[i];
				}
				else if (_rowHeights.Count > 0)
				{
					columnWidth = new GridLength(1, GridUnitType.Star);
				}

				if (columnWidth.IsStar)
				{
					rawStarsTotal += columnWidth.Value;
				}
				else if (columnWidth.IsAbsolute)
				{
					//Find the maximum width between the specified value and all its visible elements' minimum widths
					var columnLocalWidth = columnWidth.Value;

					//Element i, i+itemsPerRow, i+2*itemsPerRow, i+3*itemsPerRow...
					for (var k = i; k < totalChildren; k += actualColumnCount)
					{
						var child = children[k] as FrameworkElement;
						if (child != null)
							columnLocalWidth = Math.Max(columnLocalWidth, child.MinWidth);
					}

					totalColumnsWidths += columnLocalWidth;
					_finalWidths[i] = columnLocalWidth;
					availableWidth -= columnLocalWidth;
				}
				else
				{
					//Find the maximum desired width between all its visible elements
					//and their minimum widths
					var columnLocalWidth = 0.0d;

					//Element i, i+itemsPerRow, i+2*itemsPerRow, i+3*itemsPerRow...
					for (var k = i; k < totalChildren; k += actualColumnCount)
					{
						var child = children[k];
						columnLocalWidth = Math.Max(child.DesiredSize.Width, columnLocalWidth);

						var frameworkChild = child as FrameworkElement;
						if (frameworkChild != null)
							columnLocalWidth = Math.Max(columnLocalWidth, frameworkChild.MinWidth);
					}

					totalColumnsWidths += columnLocalWidth;
					_finalWidths[i] = columnLocalWidth;
					availableWidth -= columnLocalWidth;
				}
			}

			if (rawStarsTotal > 0.0d)
			{
				//Star widths are calculated dividing the available space between *
				// where * is the total number of stars. Each width is then kept
				//at least at the minimum width of its elements.

				var availableWidthForStars = availableWidth;
				// A negative or infinite leftover gives the stars nothing, so under unbounded
				// width star columns shrink to their children's MinWidth.
				if (availableWidthForStars < 0 || double.IsInfinity(availableWidthForStars))
					availableWidthForStars = 0.0d;

				//Set widths to star-widths
				for (var i = 0; i < actualColumnCount; i++)
				{
					// Unlisted columns reach this pass only when rows are listed, and the first
					// pass also took them as 1*.
					var columnWidth = new GridLength(1, GridUnitType.Star);
					if (i < realColumnCount)
					{
						columnWidth = _columnWidths[i];
					}

					if (columnWidth.IsStar)
					{
						//The width with GridLength 1* is not 1
						var columnLocalWidth = (columnWidth.Value * availableWidthForStars) / rawStarsTotal;

						//Element i, i+itemsPerRow, i+2*itemsPerRow, i+3*itemsPerRow...
						for (var k = i; k < totalChildren; k += actualColumnCount)
						{
							var child = children[k] as FrameworkElement;
							if (child != null)
								columnLocalWidth = Math.Max(columnLocalWidth, child.MinWidth);
						}

						_finalWidths[i] = columnLocalWidth;
					}
				}
			}
		}

		/// <summary>
		/// Works like _GetColumnWidths but over rows. Row i holds the consecutive children from
		/// i*expectedColumnCount up to the next row's start, capped at the child count. Rows past
		/// the listed heights reuse the last listed height, so heights [Auto, 50] with four rows
		/// give Auto, 50, 50, 50. With no heights listed, every row is sized to its content.
		/// </summary>
		private void _GetRowHeights(int rowCount, int expectedColumnCount, double availableHeight)
		{
			var children = InternalChildren;
			var totalChildren = children.Count;

			//For now, real row count is the number of row heights elements
			var realRowCount = _rowHeights.Count;

			var rawStarsTotal = 0.0d;
			var totalRowsHeights = 0.0d;

			// Ensure that the final height has an entry for each row
			if ((_finalHeights == null) || (_finalHeights.Length != rowCount))
				_finalHeights = new double[rowCount];

			for (int i = 0; i < rowCount; i++)
			{
				var rowHeight = new GridLength();
				if (i < realRowCount)
				{
					rowHeight = _rowHeights[i];
				}
				else if (realRowCount > 0)
				{
					rowHeight = _rowHeights[realRowCount - 1];
				}

				if (rowHeight.IsStar)
				{
					rawStarsTotal += rowHeight.Value;
				}
				else
				{
					var firstElement = i * expectedColumnCount;
					var afterLastElement = firstElement + expectedColumnCount;
					if (afterLastElement > totalChildren)
						afterLastElement = totalChildren;

					if (rowHeight.IsAbsolute)
					{
						//Find the maximum height between the specified value and all its visible elements' minimum heights
						var rowLocalHeight = rowHeight.Value;
						for (var k = firstElement; k < afterLastElement; k++)
						{
							var child = children[k] as FrameworkElement;
							if (child != null)
								rowLocalHeight = Math.Max(rowLocalHeight, child.MinHeight);
						}

						totalRowsHeights += rowLocalHeight;
						_finalHeights[i] = rowLocalHeight;
						availableHeight -= rowLocalHeight;
					}
					else
					{
						//Find the maximum desired height between all its visible elements
						//and their minimum heights
						var rowLocalHeight = 0.0d;
						for (var k = firstElement; k < afterLastElement; k++)
						{
							var child = children[k];
							rowLocalHeight = Math.Max(rowLocalHeight, child.DesiredSize.Height);

							var frameworkChild = child as FrameworkElement;
							if (frameworkChild != null)
								rowLocalHeight = Math.Max(rowLocalHeight, frameworkChild.MinHeight);
						}

						totalRowsHeights += rowLocalHeight;
						_finalHeights[i] = rowLocalHeight;
						availableHeight -= rowLocalHeight;
					}
				}
			}

			if (rawStarsTotal > 0.0d)
			{
				var availableHeightForStars = availableHeight;
				// Only positive infinity is cleared here. Both a negative leftover and unbounded
				// height leave star rows at their children's MinHeight.
				if (availableHeightForStars < 0 || availableHeightForStars == double.PositiveInfinity)
					availableHeightForStars = 0.0d;

				for (var i = 0; i < rowCount; i++)
				{
					var rowHeight = new GridLength();
					if (i < realRowCount)
					{
						rowHeight = _rowHeights[i];
					}
					else if (realRowCount > 0)
					{
						rowHeight = _rowHeights[realRowCount - 1];
					}

					if (rowHeight.IsStar)
					{
						var rowLocalHeight = (rowHeight.Value * availableHeightForStars) / rawStarsTotal;

						var firstElement = i * expectedColumnCount;
						var afterLastElement = firstElement + expectedColumnCount;
						if (afterLastElement > totalChildren)
							afterLastElement = totalChildren;

						for (var k = firstElement; k < afterLastElement; k++)
						{
							var child = children[k] as FrameworkElement;
							if (child != null)
								rowLocalHeight = Math.Max(rowLocalHeight, child.MinHeight);
						}

						_finalHeights[i] = rowLocalHeight;
					}
				}
			}
		}

		/// <summary>
		/// Recomputes the counts and sizes against finalSize instead of reusing the measure
		/// results, so star rows and columns divide the space actually granted.
		/// </summary>
		protected override Size ArrangeOverride(Size finalSize)
		{
			UIElementCollection children = InternalChildren;

			int totalChildren = children.Count;
			if (totalChildren == 0)
				return base.ArrangeOverride(finalSize);

			int columnCount, rowCount;
			int expectedColumnCount = columnCount = _columnWidths.Count;
			if (columnCount > 0)
			{
				rowCount = (totalChildren + columnCount - 1) / columnCount;
			}
			else if (_rowHeights.Count == 0)
			{
				expectedColumnCount = totalChildren;
				rowCount = 1;
			}
			else
			{
				expectedColumnCount = 1;
				rowCount = totalChildren;
			}

			_GetColumnWidths(columnCount, finalSize.Width);
			_GetRowHeights(rowCount, expectedColumnCount, finalSize.Height);

			var currentColumn = expectedColumnCount - 1;
			var currentRow = -1;

			var currentX = 0.0d;
			var currentY = 0.0d;

			foreach (UIElement child in children)
			{
				currentColumn++;
				if (currentColumn == expectedColumnCount)
				{
					currentColumn = 0;
					if (currentRow >= 0)
						currentY += _finalHeights[currentRow];

					currentRow++;
					currentX = 0.0d;
				}

				var width = _finalWidths[currentColumn];
				var height = _finalHeights[currentRow];

				// Each child fills its whole cell, and the cell's x is the sum of the earlier
				// column widths in its row.
				child.Arrange(new Rect(currentX, currentY, width, height));

				currentX += width;
			}

			var realWidth = 0.0d;
			foreach (var w in _finalWidths)
				realWidth += w;
			var realHeight = 0.0d;
			foreach (var h in _finalHeights)
				realHeight += h;

			// The returned size is the sum of the computed sizes, which can differ from finalSize.
			return new Size(realWidth, realHeight);
		}
	}
}
