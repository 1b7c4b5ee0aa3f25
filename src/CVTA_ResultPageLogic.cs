/*
 * Defines a bindable class with no members of its own beyond an empty constructor and finalizer.
 */
using System.ComponentModel;

using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;

using Plugin.SimpleAudioPlayer;

using Runtime = Android.Runtime;
using Java.Interop;
using Java.Util;

using SkiaSharp;

using Xamarin.Forms;


using VTA.RES;



namespace VTA
{
    /// <summary>
    /// Property-change events come from the inherited BindableObject, which already implements
    /// INotifyPropertyChanged.
    /// </summary>
    public class CVTA_ResultPageLogic : BindableObject, INotifyPropertyChanged
    {
        public CVTA_ResultPageLogic()
        {
        }

        ~CVTA_ResultPageLogic()
        {
        }
    }
}
