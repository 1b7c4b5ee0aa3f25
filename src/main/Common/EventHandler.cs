/*
 * Redeclares EventHandler inside VTA, so an unqualified EventHandler there resolves to this
 * delegate, not to System.EventHandler.
 */
using System;

namespace VTA
{
    public delegate void EventHandler(Object sender, EventArgs e);
}
