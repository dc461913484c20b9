namespace Jalmevia.DataTypes {
	/// <summary>
	/// Something that holds a value, as the editors of the controls library do.
	/// </summary>
	public interface IValueContainer {
		object Value { get; set; }
	}

	/// <summary>
	/// Holds a value of type T; an editor that implements it edits T.
	/// </summary>
	public interface IValueContainer<T> : IValueContainer {
		new T Value { get; set; }
	}
}
