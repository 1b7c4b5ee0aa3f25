/*
 * Handler signature that takes only the sender when a state button is clicked.
 */
using System;

namespace VTA_UserControl
{
    public delegate void ButtonStateControlClicked(Object sender);
}
