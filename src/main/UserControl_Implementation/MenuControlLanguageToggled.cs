/*
 * Handler signature that takes only the sender when the menu language is toggled.
 */
namespace VTA_UserControl
{
    public delegate void MenuControlLanguageToggled(object sender);
}
