/*
 * A Xamarin.Forms view that shows a "no network" or "loading shop data" panel with two images, and
 * moves itself far offscreen when nothing is missing. CheckConnectionState chooses the caption,
 * message and visible image, and sets TranslationX. A change of TranslationX to 0 reaches the
 * PropertyChanged handler, which restarts the image at full opacity. Orientation changes reset the
 * column widths and re-measure the text heights. CleanUp unhooks both handlers, and the finalizer
 * also calls it.
 */
namespace VTA_UserControl
{
  using System;
  using Xamarin.Forms;
  using Xamarin.Forms.Xaml;
  using System.ComponentModel;
  using VTA;

  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class NoConnectionControl : VTA.CMyContentView
  {
    public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create(propertyName: "MasterGridLeftRight", returnType: typeof(GridLength), declaringType: typeof(NoConnectionControl), defaultValue: default(GridLength), defaultBindingMode: BindingMode.OneWay);
    public GridLength MasterGridLeftRight
    {
      get
      {
        return (GridLength)GetValue(MasterGridLeftRightProperty);
      }
      set
      {
        SetValue(MasterGridLeftRightProperty, value);
      }
    }
    public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create(propertyName: "MasterGridMiddle", returnType: typeof(GridLength), declaringType: typeof(NoConnectionControl), defaultValue: default(GridLength), defaultBindingMode: BindingMode.OneWay);
    public GridLength MasterGridMiddle
    {
      get
      {
        return (GridLength)GetValue(MasterGridMiddleProperty);
      }
      set
      {
        SetValue(MasterGridMiddleProperty, value);
      }
    }

    public NoConnectionControl()
    {
      InitializeComponent();
      // Landscape gives star ratios 3:4:3, so the middle image column gets 40% of the width. Any
      // other orientation gives 2:6:2, or 60%.
      aImageGrid.ColumnDefinitions[0].Width = new GridLength(width: (App.Orientation == Orientation.DeviceOrientations.Landscape) ? 3.0 : 2.0, GridUnitType.Star);
      aImageGrid.ColumnDefinitions[1].Width = new GridLength(width: (App.Orientation == Orientation.DeviceOrientations.Landscape) ? 4.0 : 6.0, GridUnitType.Star);
      aImageGrid.ColumnDefinitions[2].Width = new GridLength(width: (App.Orientation == Orientation.DeviceOrientations.Landscape) ? 3.0 : 2.0, GridUnitType.Star);
      PropertyChanged += NoConnectionControl_PropertyChanged;
      // This handler stays registered with App until CleanUp removes it.
      App.AddOrientationChangedHandler(NoConnectionControl_OnOrientationChanged);
      // The cast throws if the resource key is missing or is not a GridLength.
      MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
      MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
    }
    #region "Destructor"

    ~NoConnectionControl()
    {
      CleanUp();
    }

    /// <summary>
    /// Makes the unsubscribing in CleanUp run once, whether it is called directly or from the
    /// finalizer.
    /// </summary>
    private bool m_bCleanUpDone = false;
    public void CleanUp()
    {
      if (m_bCleanUpDone == true)
      {
        return;
      }
      m_bCleanUpDone = true;
      PropertyChanged -= NoConnectionControl_PropertyChanged;
      App.RemoveOrientationChangedHandler(NoConnectionControl_OnOrientationChanged);
    }
    #endregion "Destructor"

    private void NoConnectionControl_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Reacts only when the panel returns into view. CheckConnectionState sets TranslationX to 0
      // to show it and 5000 to hide it.
      if (e.PropertyName == nameof(TranslationX) && TranslationX == 0.0)
      {
        DoAnimation();
      }
    }

    private void NoConnectionControlPage_SizeChanged(object sender, EventArgs e)
    {
      DoAnimation();
    }

    private void NoConnectionControl_OnOrientationChanged(object sender, EventArgs e)
    {
      try
      {
        MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
        MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
        aImageGrid.ColumnDefinitions[0].Width = new GridLength(width: (App.Orientation == Orientation.DeviceOrientations.Landscape) ? 3.0 : 2.0, GridUnitType.Star);
        aImageGrid.ColumnDefinitions[1].Width = new GridLength(width: (App.Orientation == Orientation.DeviceOrientations.Landscape) ? 4.0 : 6.0, GridUnitType.Star);
        aImageGrid.ColumnDefinitions[2].Width = new GridLength(width: (App.Orientation == Orientation.DeviceOrientations.Landscape) ? 3.0 : 2.0, GridUnitType.Star);
        // Passes nulls because the handler ignores sender and args. It only re-measures the labels
        // for the new widths.
        ANoConnectionText_SizeChanged(sender: null, e: null);
      }
      catch (Exception ex)
      {
        App.HandleError(ex);
      }
    }

    public void DoAnimation()
    {
      // Both images are paused first, so only the one at full opacity plays. If neither is at 1.0,
      // none plays.
      aImage.Pause();
      aImage1.Pause();
      if (aImage.Opacity == 1.0)
      {
        aImage.Play();
      }
      else if (aImage1.Opacity == 1.0)
      {
        aImage1.Play();
      }
    }

    public bool CheckConnectionState()
    {
      try
      {
        // The two checks run in sequence. If both fail, the network check wins: its title, message
        // and aImage overwrite the loading ones.
        bool bReturnValue = true;
        if ((App.DataProvider.CatalogData.CatalogDataAvailable == false) ||
            (App.Shop.ShopDataAvailable == false))
        {
          TranslationX = 0.0;
          aNoConnectionCaption.Text = App.GetResString("VTA_ShopPage_LoadingShopData_Title", true);
					if (App.Shop.ShopDataAvailable == false)
					{
						// The trailing dot appears only when shop data is missing, not when only
						// catalog data is missing.
						aNoConnectionCaption.Text += ".";
					}
          aNoConnectionText.TextID = "VTA_ShopPage_LoadingShopData_Message";
          bReturnValue = false;
          aImage1.Opacity = 1.0;
          aImage.Opacity = 0.0;
        }
        if (App.CheckInternet.CheckAccess() == false)
        {
          TranslationX = 0.0;
          aNoConnectionCaption.TextID = "VTA_ShopPage_NotConnected_Network_Title";
          aNoConnectionText.TextID = "VTA_ShopPage_NotConnected_Network_Message";
          bReturnValue = false;
          aImage1.Opacity = 0.0;
          aImage.Opacity = 1.0;
        }
        if (bReturnValue == true)
        {
          // The control is hidden by shifting it 5000 units sideways rather than removing it.
          TranslationX = 5000.0;
        }
        return (bReturnValue);
      }
      catch (Exception ex)
      {
        App.HandleError(ex);
      }
      // Reached only after an exception, which is then reported as "not connected".
      return (false);
    }

    private void ANoConnectionText_SizeChanged(object sender, EventArgs e)
    {
      try
      {
        // Skips until the control has a parent and both labels have real sizes. Before the first
        // layout, their zero sizes would give wrong measurements.
        if ((Parent != null) &&
            (aNoConnectionCaption.Width > 0.0) &&
            (aNoConnectionCaption.Height > 0.0) &&
            (aNoConnectionText.Width > 0.0) &&
            (aNoConnectionText.Height > 0.0))
        {
          // Both labels are measured against the message's width, with a height limit of 500.
          SizeRequest size_request = aNoConnectionCaption.Measure(aNoConnectionText.Width, 500.0);
          aNoConnectionCaption.HeightRequest = size_request.Request.Height;
          size_request = aNoConnectionText.Measure(aNoConnectionText.Width, 500.0);
          aNoConnectionText.HeightRequest = size_request.Request.Height;
          // Row 1 gets what is left of the parent's height. For example, with a parent of 600, a
          // caption of 40 plus 10 margin and a message of 120 plus 20 margin, the row becomes 410
          // absolute units.
          aNoConnectionGrid.RowDefinitions[1].Height = new GridLength(((VisualElement)Parent).Height - aNoConnectionCaption.HeightRequest - aNoConnectionCaption.Margin.VerticalThickness - 
                                                                              aNoConnectionText.HeightRequest - aNoConnectionText.Margin.VerticalThickness);
        }
      }
      catch (Exception ex)
      {
        App.HandleError(ex);
      }
    }
  }
}
