/*
 * Declares an empty bindable class for the statistics page; it has no state, and its constructor
 * and finalizer do nothing.
 */
using System.ComponentModel;
using Lottie.Forms;
using Newtonsoft.Json;
using SkiaSharp;
using SkiaSharp.Extended.Svg;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Xaml;

namespace VTA
{
  /// <summary>
  /// BindableObject already implements INotifyPropertyChanged, so naming it again adds no members.
  /// </summary>
  public class CVTA_StatisticsPageLogic : BindableObject, INotifyPropertyChanged
  {
    public CVTA_StatisticsPageLogic()
    {
    }

    ~CVTA_StatisticsPageLogic()
    {
    }
  }
}
