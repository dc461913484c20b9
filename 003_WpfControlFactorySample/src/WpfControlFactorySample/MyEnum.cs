/*
 * Enum whose values carry readable label text through the aliased JalmeviaDisplayNameAttribute.
 */
using Jalmevia;
using DisplayName = Jalmevia.Extensions.DisplayNameExtensions.JalmeviaDisplayNameAttribute;

namespace WpfControlFactorySample
{
    public enum MyEnum
    {
        [DisplayName("This is an enum value")]
        ThisIsAnEnumValue,

        [DisplayName("And this is another enum value")]
        OtherEnumValue,
    }
}
