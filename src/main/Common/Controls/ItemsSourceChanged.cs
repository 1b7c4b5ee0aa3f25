/*
 * Handler signature that takes only the sender and signals that an items source changed.
 */
using System;

namespace VTA
{
    public delegate void ItemsSourceChanged(Object sender);
}
