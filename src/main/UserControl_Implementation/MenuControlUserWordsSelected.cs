/*
 * Handler signature that passes the sender and the caption of the selected user words entry.
 */
using System;

namespace VTA_UserControl
{
    public delegate void MenuControlUserWordsSelected(object sender, String sCaption);
}
