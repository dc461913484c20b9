/*
 * Two-value enum; No is 0, so it is the default of an unset YesNo.
 */
namespace WpfControlFactorySample
{
    public enum YesNo
    {
        No,
        Yes,
    }
}
