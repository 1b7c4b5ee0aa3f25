/*
 * Button kinds with fixed values from 0 to 6; None = 0 is the default.
 */
namespace VTA
{
    public enum ButtonStateControl_ButtonTypes
    {
        None = 0,
        Primary = 1,
        PrimaryInvers = 2,
        Secondary = 3,
        SecondaryInvers = 4,
        PlainSelection = 5,
        SpecialIcon = 6
    }
}
