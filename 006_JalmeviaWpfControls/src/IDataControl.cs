/*
 * Declares small contracts for value editors: callbacks for data-source and read-only changes, a
 * display name, a preferred data type, a ValueChanged routed event, and IValueControl, which adds
 * Clear and IsReadOnly to a value container.
 */
using System;
using System.Windows;

namespace Jalmevia.WpfControls
{
	public interface IDataSourceChangedHandler
	{
		void OnDataSourceChanged(DependencyPropertyChangedEventArgs args);
	}

	public interface IHasDisplayName
	{
		string DisplayName { get; set; }
	}

	public interface IHasPreferredDataType
	{
		Type PreferredDataType { get; set; }
	}

	public interface IHasValueChanged
	{
		event RoutedEventHandler ValueChanged;
	}

	public interface IIsReadOnlyChangedHandler
	{
		void OnIsReadOnlyChanged(DependencyPropertyChangedEventArgs args);
	}

	public interface IValueControl: Jalmevia.DataTypes.IValueContainer
	{
		void Clear();
		bool IsReadOnly { get; set; }
	}
}//ns
