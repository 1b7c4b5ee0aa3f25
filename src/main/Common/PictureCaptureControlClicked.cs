/*
 * Parameterless callback for a click on a picture capture control.
 */
namespace VTA_UserControl
{
    public delegate void PictureCaptureControlClicked();
}
