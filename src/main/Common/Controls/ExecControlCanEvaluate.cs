/*
 * Handler signature that takes only the sender and signals that an exec control can evaluate.
 */
using System;

namespace VTA_UserControl
{
    public delegate void ExecControlCanEvaluate(Object sender);
}
