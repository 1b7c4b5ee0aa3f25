/*
 * Handler signature that takes only the sender when an exercise header button is clicked.
 */
using System;

namespace VTA_UserControl
{
    public delegate void ExerciseHeaderControl_ButtonClicked(Object sender);
}
