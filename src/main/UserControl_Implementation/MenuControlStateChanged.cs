/*
 * Handler signature that takes only the sender when the menu state changes.
 */
namespace VTA_UserControl
{
    public delegate void MenuControlStateChanged(object sender);
}
