/*
 * Handler signature that takes only the sender when the menu order is toggled.
 */
namespace VTA_UserControl
{
    public delegate void MenuControlOrderToggled(object sender);
}
