using System;
using System.Reflection;

namespace Jalmevia.Extensions.DisplayNameExtensions {
	/// <summary>
	/// The name a property or enum value is shown with. The samples write it [DisplayName("...")].
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class JalmeviaDisplayNameAttribute : Attribute {
		public JalmeviaDisplayNameAttribute(string displayName) {
			DisplayName = displayName;
		}

		public string DisplayName { get; }
	}

	public static class JalmeviaDisplayNameExtensions {
		/// <summary>
		/// The text of the member's JalmeviaDisplayNameAttribute, else the member's name.
		/// </summary>
		public static string GetDisplayName(this MemberInfo member) {
			var attribute = member.GetCustomAttribute<JalmeviaDisplayNameAttribute>();
			return attribute == null ? member.Name : attribute.DisplayName;
		}
	}
}
