/*
 * Parameterless callback raised when the orientation changes.
 */
namespace VTA
{
    public delegate void VTA_BasePage_OrientationChangedEvent();
}
