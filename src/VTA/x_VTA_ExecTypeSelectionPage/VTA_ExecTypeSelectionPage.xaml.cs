/*
 * Lets the user pick warm-up, training or battle as the execution mode, saves the choice and moves
 * on. With a hosting parent page (aParent) it navigates to VTA_ExecPage as usual; without one it
 * sits inside a VTA_ExecPage, where a click either closes that page's dialog or restarts it. Image
 * grid widths depend on orientation and are recomputed by a handler that OnAppearing registers and
 * OnDisappearing removes. The click handler sets TranslationX to 5000, and when TranslationX
 * returns to 0 the PropertyChanged handler runs OnAppearing again, which reapplies colors and
 * restarts the animation.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Lottie.Forms;
using VTA_UserControl;


/*========================================================================*/
namespace VTA
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public sealed partial class VTA_ExecTypeSelectionPage : CPageBaseGrid
  {
    #region "Eigenschaften"
    /*----------------------------------------------------------------------*/
    public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create("MasterGridLeftRight", typeof(GridLength), typeof(VTA_ExecTypeSelectionPage), default(GridLength), BindingMode.TwoWay);
    /// <summary>
    /// Both widths are read from the application resources, in the constructor and again on every
    /// orientation change; TwoWay lets bound layout elements pick them up.
    /// </summary>
    public GridLength MasterGridLeftRight { get { return (GridLength)GetValue(MasterGridLeftRightProperty); } set { SetValue(MasterGridLeftRightProperty, value); } }

    public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create("MasterGridMiddle", typeof(GridLength), typeof(VTA_ExecTypeSelectionPage), default(GridLength), BindingMode.TwoWay);
    public GridLength MasterGridMiddle { get { return (GridLength)GetValue(MasterGridMiddleProperty); } set { SetValue(MasterGridMiddleProperty, value); } }
    #endregion


    #region "Felder"

    /// <summary>
    /// Created in the constructor and set to null in CleanUp.
    /// </summary>
    CVTA_ExecTypeSelectionPageLogic m_Logic;

    #endregion


    #region "Konstruktor/Destruktor"
    /*-----------------------------------------------------------------------*/
    public VTA_ExecTypeSelectionPage()
    {
      // Any exception here goes to App.HandleError and construction carries on, so later steps may
      // be skipped and the page left partly set up.
      try
      {
        InitializeComponent();

        // Needed for the slide-in cycle: when the host moves the page back to TranslationX 0,
        // OnAppearing runs again.
        PropertyChanged += VTA_ExecTypeSelectionPage_PropertyChanged;

        MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
        MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];


        //hier, weil das meistens bei der Erstinstallation aufgerufen wird und die aparent hier nicht immer zugeordnet ist
        aImageGrid.ColumnDefinitions[0].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1, GridUnitType.Star);
        // Star sizing gives the middle column its share of the width: landscape 3:4:3 gives it
        // 4/10 = 40%, portrait 1:8:1 gives it 8/10 = 80%.
        aImageGrid.ColumnDefinitions[1].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 4 : 8, GridUnitType.Star);
        aImageGrid.ColumnDefinitions[2].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1, GridUnitType.Star);

        // The battle button is shown only when IndexOf finds "3" in allowedExecTypes.
        aBtnBattle.IsVisible = App.DataProvider.PackageMetaData.PackageMetaData.m_NewMetaData.allowedExecTypes.IndexOf("3") > -1;
        // This branch wins over the check above: the battle button is hidden whatever
        // allowedExecTypes holds, and the info box gets a different text.
        if(App.DataProvider.IsVBTA)
        {
          aBtnBattle.IsVisible = false;
          aInfoBoxControl.TextID = "VTA_Verben_ExecTypeSelectionPage_HintText";
        }

        m_Logic = new CVTA_ExecTypeSelectionPageLogic();
      }
      catch(Exception e)
      {
        App.HandleError(e);
      }
    }
    //-----------------------------------------------------------------------*/
    ~VTA_ExecTypeSelectionPage()
    {
      // CleanUp returns at once when m_bCleanUpDone is already true, so after OnDisappearing this
      // finalizer call adds nothing.
      CleanUp();
    }
    /*-----------------------------------------------------------------------*/
    override public void CleanUp()
    {
      if(m_bCleanUpDone == true)
        return;


      m_Logic = null;

      base.CleanUp();
    }
    #endregion
    /*-----------------------------------------------------------------------*/


    #region "Events"


    /*-----------------------------------------------------------------------*/
    void VTA_ExecTypeSelectionPage_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if(e.PropertyName == "TranslationX")
      {
        // Only a return to exactly 0 counts as appearing again; other values in the slide
        // animation, such as the 5000 set on click, are ignored.
        if(TranslationX == 0)
          OnAppearing();
      }
    }
    /*-----------------------------------------------------------------------*/
    void DoChangeColor()
    {
      try
      {
        // The animation is paused before its source is swapped and played again afterwards, so the
        // new level-screen animation starts cleanly.
        aImage.Pause();
        aImage.Animation = (string)Application.Current.Resources["VTA_Main_Animation_Level_Screen"];
        aImage.Play();

        aInfoBoxControl.IsVisible = false;

        aLabelCaption.TextID = "VTA_ExecTypeSelectionPage_CaptionLevel";

        Color aWhite = App.GetResColor("VTA_White");
        Color aBlack = App.GetResColor("VTA_Black");
        Color aBlue = App.GetResColor("VTA_Himmel");

        // bInvers true gives a Primary button with a white icon, false gives a Secondary button
        // with a blue icon. Example: when nLastExecMode is Training, only aBtnTraining becomes
        // Secondary/blue and the other two become Primary/white.
        void Helper(ButtonStateControl aBtn, bool bInvers)
        {
          aBtn.ButtonType = bInvers ? ButtonStateControl_ButtonTypes.Primary : ButtonStateControl_ButtonTypes.Secondary;
          aBtn.IconTintColor = bInvers ? aWhite : aBlue;
          aBtn.IsEnabled = true;
        }

        // The white background needs an inverted header: white background, black text, white tint.
        // This overrides the defaults that OnAppearing sets just before.
        if(aParent != null)
        {
          //der Screen hat falsraches Farbschema, also anpassen der Parent-Farben
          aParent.PageHeader.BackgroundColor = App.GetResColor("VTA_White");
          aParent.PageHeader.TextColor = App.GetResColor("VTA_Black");
          aParent.PageHeader.TintColor = App.GetResColor("VTA_White");
        }

        BackgroundColor = aWhite;
        aLabelCaption.TextColor = aBlack;

        Helper(aBtnWarmUp, App.DataProvider.UserData.ProductSettingsData.nLastExecMode != (int)CurrentExecMode.WarmUp);
        Helper(aBtnTraining, App.DataProvider.UserData.ProductSettingsData.nLastExecMode != (int)CurrentExecMode.Training);
        Helper(aBtnBattle, App.DataProvider.UserData.ProductSettingsData.nLastExecMode != (int)CurrentExecMode.Battle);
      }
      catch(Exception e)
      {
        App.HandleError(e);
      }
    }
    /*-----------------------------------------------------------------------*/
    protected override void OnAppearing()
    {
      try
      {
        // The header defaults are set first and DoChangeColor may override them right after, so
        // these two steps must stay in this order.
        base.OnAppearing();

        if(aParent != null)
        {
          //Standard-Farben in der Page-Header herstellen, da einige Screens diese veränden.
          aParent.PageHeader.BackgroundColor = App.GetResColor("VTA_Himmel");
          aParent.PageHeader.TextColor = App.GetResColor("VTA_White");
          aParent.PageHeader.TintColor = App.GetResColor("VTA_Himmel");
        }

        //WarmUp? Dann direkt hier schon andere Farbe, obwohl diese erst durch die Animation beginnt
        if(aParent == null || aParent.ParamObject.sStartCommand == "white")
          DoChangeColor();

        // Paired with the removal in OnDisappearing so the handler does not outlive the page's
        // visible phase.
        App.AddOrientationChangedHandler(VTA_ExecTypeSelectionPage_OnOrientationChanged);
        App.NavigateCompleted(PageType.VTA_ExecTypeSelectionPage);

        // The header is hidden; its text is the product name and the back text joined by "#".
        if(aParent != null)
          aParent.PageHeader.SetHeaderElements(HeaderElementTypes.HideHeader, App.DataProvider.ProductData.MetaData.sProductName + "#" + App.GetResString("VTA_ExecTypeSelectionPage_BackText", true), null, null);

        // Records this selection screen as the last learning mode and saves it at once.
        App.DataProvider.UserData.OverviewData.SetLastLearningMode(UserDataSaveMode.ExecTypeSelectionMode, UserDataSaveMode.ExecTypeSelectionMode);
        App.DataProvider.UserData.SaveOverviewData();

        //leicht verzögert starten
        App.TimerAddObject(this, OnAnimTimer, 100, true, 1);

        //Tracking
        App.Tracking.TrackEvent(TrackingFlags.Tracking_ExecTypeSelectionPage_Visited, "1");
      }
      catch(Exception e)
      {
        App.HandleError(e);
      }
    }
    /*-----------------------------------------------------------------------*/
    void OnAnimTimer(int nID)
    {
      // Timer callback set up in OnAppearing; the animation starts after a short delay rather than
      // during appearing.
      aImage.Play();
    }
    /*-----------------------------------------------------------------------*/
    protected override void OnDisappearing()
    {
      try
      {
        // Removed in its own try so that base.OnDisappearing and CleanUp still run if removal
        // throws.
        App.RemoveOrientationChangedHandler(VTA_ExecTypeSelectionPage_OnOrientationChanged);
      }
      catch(Exception e)
      {
        App.HandleError(e);
      }

      base.OnDisappearing();

      // CleanUp nulls m_Logic; the finalizer's later call then returns early.
      CleanUp();
    }
    /*-----------------------------------------------------------------------*/
    protected override bool AParent_VTA_BasePage_BackActionEvent()
    {
      // The return value comes from BackAction, which is always true, so the default back handling
      // never runs.
      return BackAction();
    }
    /*-----------------------------------------------------------------------*/
    bool BackAction()
    {
      try
      {
        // Same navigation flags in both branches; only the target content-selection page depends
        // on IsVBTA.
        if(App.DataProvider.IsVBTA == false)
          App.Navigate(PageType.VTA_ContentSelectionPage, aParent.ParamObject, false, false, false, true, true);
        else
          App.Navigate(PageType.VTA_Verben_ContentSelectionPage, aParent.ParamObject, false, false, false, true, true);
      }
      catch(Exception e)
      {
        App.HandleError(e);
      }

      //Die Page übernimmt die Zurück-Aktion. Somit das eigentliche Zurück sperren.
      return true;
    }
    /*-----------------------------------------------------------------------*/
    protected override void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
    {
      try
      {
        // Other header element types are ignored.
        if(type == HeaderElementTypes.Back)
          BackAction();
      }
      catch(Exception e)
      {
        App.HandleError(e);
      }
    }
    /*-----------------------------------------------------------------------*/
    void VTA_ExecTypeSelectionPage_OnOrientationChanged(System.Object sender, System.EventArgs e)
    {
      try
      {
        // Same resource reads and column ratios as in the constructor, repeated here because
        // orientation can change after construction.
        MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
        MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];

        aImageGrid.ColumnDefinitions[0].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1, GridUnitType.Star);
        aImageGrid.ColumnDefinitions[1].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 4 : 8, GridUnitType.Star);
        aImageGrid.ColumnDefinitions[2].Width = new GridLength(App.Orientation == Orientation.DeviceOrientations.Landscape ? 3 : 1, GridUnitType.Star);
      }
      catch(Exception ex)
      {
        App.HandleError(ex);
      }
    }

    #endregion


    #region "Events 2"


    /*-----------------------------------------------------------------------*/
    void AButtonStateControlClicked(object sender)
    {
      try
      {
        // The info box is closed before the mode is saved or any navigation starts.
        aInfoBoxControl.ExternalCloseBox();

        //merken des Mode für das nächste Öffnen
        if(sender == aBtnWarmUp)
          App.DataProvider.UserData.ProductSettingsData.nLastExecMode = (int)CurrentExecMode.WarmUp;
        else
          if(sender == aBtnTraining)
          App.DataProvider.UserData.ProductSettingsData.nLastExecMode = (int)CurrentExecMode.Training;
        else
          if(sender == aBtnBattle)
          App.DataProvider.UserData.ProductSettingsData.nLastExecMode = (int)CurrentExecMode.Battle;
        
        // The chosen mode is saved before navigating so the next opening highlights the right
        // button.
        App.DataProvider.UserData.SaveProductSettingsData();

        if(aParent != null)
        {
          //Hier erfolgt die normale Navigation
          App.Navigate(PageType.VTA_ExecPage, new CNaviParamsObj(), true, false, false, false, false);
        }
        else
        {
          //Tabs: Finden der VTA_ExecPage im Parent
          Element aHlp = Parent;
          // Walks up the parents to the nearest VTA_ExecPage; if none exists, aHlp ends up null
          // and the casts below throw into the catch block.
          while(aHlp != null && aHlp.GetType() != typeof(VTA_ExecPage))
            aHlp = aHlp.Parent;

          //Soll der Dialog geschlossen werden (Zurück-Pfeil im Header gedrückt)
          if(((ButtonStateControl)sender).ButtonType == ButtonStateControl_ButtonTypes.Secondary)
            ((VTA_ExecPage)aHlp).HeaderClose();
          else
          {
            //Transform verschieben, damit die Animation neu erfolgen kann
            DoChangeColor();
            // ButtonType was checked before DoChangeColor, which now uses the mode just saved and
            // makes the clicked button Secondary, so clicking it again closes the dialog. The
            // large offset moves the page off screen; when it returns to 0, the PropertyChanged
            // handler reruns OnAppearing.
            TranslationX = 5000;

            //Neustart aufrufen
            ((VTA_ExecPage)aHlp).Restart();
          }
        }
      }
      catch(Exception e)
      {
        App.HandleError(e);
      }
    }
    #endregion
  }
}
