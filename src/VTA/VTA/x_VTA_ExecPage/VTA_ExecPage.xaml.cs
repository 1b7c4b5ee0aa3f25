/*
 * Runs a flash-card exercise session: it walks the selected vocabulary items for the current mode
 * (warm-up, training or battle), shows each item on a card, flips the card to reveal the back, and
 * records a per-mode state string for the item. Two scroll views take turns as the visible card
 * and the incoming card, so one can slide out while the next slides in. InitialzeCard fills the
 * incoming card and calls InitializeExec to pick an exercise control. DoNextCard is the single
 * step driver, reached from touches, the solution button and exercise events, and guarded by a
 * busy flag. When GetNextItem finds nothing left, a result view is layered over the page; back
 * requests show a pause view instead while the session is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TouchTracking;
using VTA_UserControl;
using Xamarin.Forms;

namespace VTA
{
    public sealed partial class VTA_ExecPage : CPageBaseGrid
    {
        /// <summary>
        /// Set on a press and cleared on release, exit or cancel, so swipe distance is only
        /// measured within one gesture.
        /// </summary>
        private bool m_bTouchInprogress;
        /// <summary>
        /// Press location; a release or exit at least 50 units away horizontally counts as a swipe.
        /// </summary>
        private Point m_aStartPt;
        /// <summary>
        /// Full item list of the product; SetUserData writes results here as well as into the
        /// selected list.
        /// </summary>
        private List<CUserDataListObj> m_UserDataAll;
        /// <summary>
        /// Items of this session, kept across Restart so their states carry over; filled from the
        /// product's selected list only while empty, and set to null by CleanUp.
        /// </summary>
        private List<CUserDataListObj> m_UserDataSelected;
        /// <summary>
        /// Re-entrancy guard for DoNextCard, which awaits animations and can be triggered again by
        /// touches or exercise events while it runs.
        /// </summary>
        private bool m_bCardBlocked;
        private View m_LevelSelection;
        private View m_ResultScreen;
        private View m_PauseScreen;
        /// <summary>
        /// Exercise type to force on the same item after a wrong battle answer; while not None,
        /// GetNextItem keeps the current item.
        /// </summary>
        private ExerciseTypes m_NextExecTypeTrainingOnFalse;
        private string m_sOldInstructionAudio = "";
        /// <summary>
        /// Digit string of the exercise types this package allows, with types 1 and 6 and the
        /// commas removed in the constructor.
        /// </summary>
        private string m_sAvailExecTypes = "";
        /// <summary>
        /// Number of the current exercise type: 1 for warm-up cards, otherwise one digit drawn in
        /// InitializeExec; -1 until the first card.
        /// </summary>
        private int m_nCurExecType = -1;
        /// <summary>
        /// True while the visible card shows its front; DoHandleInfoBox uses it to pick the front
        /// or back hint.
        /// </summary>
        private bool m_bIsFrontView = true;
        /// <summary>
        /// Tells which card control class sits in both scroll views, so the casts throughout match
        /// it: ContentCardControl when true, ContentCardControl_WarmUp when false.
        /// </summary>
        private bool m_bIsNormalCard = true;

        /// <summary>
        /// Width of the outer grid columns, bound from XAML and reloaded from the app resources on
        /// each orientation change.
        /// </summary>
        public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create("MasterGridLeftRight", typeof(GridLength), typeof(VTA_ExecPage), default(GridLength), BindingMode.OneWay);
        public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create("MasterGridMiddle", typeof(GridLength), typeof(VTA_ExecPage), default(GridLength), BindingMode.OneWay);

        public GridLength MasterGridLeftRight
        {
            get { return (GridLength)GetValue(MasterGridLeftRightProperty); }
            set { SetValue(MasterGridLeftRightProperty, value); }
        }

        public GridLength MasterGridMiddle
        {
            get { return (GridLength)GetValue(MasterGridMiddleProperty); }
            set { SetValue(MasterGridMiddleProperty, value); }
        }

        public Color TextColor { get; set; }

        public Color BkColor { get; set; }

        /// <summary>
        /// Reads colours and allowed exercise types before InitializeComponent, then the column
        /// widths and an orientation handler after it; any failure goes to App.HandleError and
        /// leaves the page partly set up.
        /// </summary>
        public VTA_ExecPage()
        {
            try
            {
                BkColor = App.GetResColor("VTA_Grey_F5");
                TextColor = App.GetResColor("VTA_Black");
                // For example "1,2,3,4,5,6" becomes "2345", one character per exercise type
                // InitializeExec may draw from.
                m_sAvailExecTypes = App.DataProvider.PackageMetaData.PackageMetaData.m_NewMetaData.allowedExecTypes.Replace("1", "").Replace("6", "").Replace(",", "");
                InitializeComponent();
                MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_ScreenCard_GridColumn_LeftRight"];
                MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_ScreenCard_GridColumn_Middle"];
                App.AddOrientationChangedHandler(new EventHandler(VTA_ExecPagePage_SizeChanged));
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// The finalizer also runs CleanUp; the m_bCleanUpDone check makes the second call after
        /// OnDisappearing a no-op.
        /// </summary>
        ~VTA_ExecPage()
        {
            CleanUp();
        }

        /// <summary>
        /// Unhooks the orientation handler, empties and drops the session list and cleans up any
        /// overlay views created on demand, then hands over to the base class.
        /// </summary>
        public override void CleanUp()
        {
            if (m_bCleanUpDone)
                return;

            // A new delegate to the same instance method compares equal to the one added, so this
            // removes the constructor's registration.
            App.RemoveOrientationChangedHandler(new EventHandler(VTA_ExecPagePage_SizeChanged));
            if (m_UserDataSelected != null)
                m_UserDataSelected.Clear();
            m_UserDataSelected = null;

            if (m_LevelSelection != null)
                ((VTA_ExecTypeSelectionPage)m_LevelSelection).CleanUp();
            m_LevelSelection = null;

            if (m_ResultScreen != null)
                ((VTA_ResultPage)m_ResultScreen).CleanUp();
            m_ResultScreen = null;

            if (m_PauseScreen != null)
                ((VTA_PausePage)m_PauseScreen).CleanUp();
            m_PauseScreen = null;

            base.CleanUp();
        }

        /// <summary>
        /// Reloads the column widths because the resource values can change with the orientation.
        /// </summary>
        private void VTA_ExecPagePage_SizeChanged(object sender, EventArgs e)
        {
            MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_ScreenCard_GridColumn_LeftRight"];
            MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_ScreenCard_GridColumn_Middle"];
        }

        /// <summary>
        /// Starts or restarts a session: sets the header colours, puts the right card control type
        /// into both scroll views, loads the item lists and shows the first card, or the result
        /// view when no item is open. Restart calls it again directly.
        /// </summary>
        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();
                App.Tracking.TrackEvent(TrackingFlags.Tracking_ExecPage_Visited, "1");
                aParent.PageHeader.BackgroundColor = BkColor;
                aParent.PageHeader.TintColor = TextColor;
                aParent.PageHeader.TextColor = TextColor;

                // Drops the touch handlers before they are added again further down, so calling
                // this method a second time leaves one subscription per card instead of two.
                if (aSV.Content != null)
                {
                    ((CMyGrid)aSV.Content).TouchActionEventHandler -= TouchEffect_TouchAction;
                    ((CMyGrid)aSV1.Content).TouchActionEventHandler -= TouchEffect_TouchAction;
                }

                switch (App.DataProvider.UserData.ProductSettingsData.nLastExecMode)
                {
                    case (int)CurrentExecMode.WarmUp:
                        App.Tracking.TrackEvent(TrackingFlags.Tracking_WarmUpDone, App.DataProvider.CurrentProductID);
                        break;
                    case (int)CurrentExecMode.Training:
                        App.Tracking.TrackEvent(TrackingFlags.Tracking_TrainingDone, App.DataProvider.CurrentProductID);
                        break;
                    case (int)CurrentExecMode.Battle:
                        App.Tracking.TrackEvent(TrackingFlags.Tracking_BattleDone, App.DataProvider.CurrentProductID);
                        break;
                }

                // Warm-up always gets fresh warm-up cards; other modes replace the cards only when
                // they still hold warm-up controls, so normal cards are reused otherwise.
                if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.WarmUp)
                {
                    aSV.Content = null;
                    aSV1.Content = null;
                    aSV.Content = new ContentCardControl_WarmUp() { VerticalOptions = LayoutOptions.StartAndExpand, CardMode = 0, Margin = (Thickness)Application.Current.Resources["VTA_ExecPage_aContentCardControl_Margin"] };
                    aSV1.Content = new ContentCardControl_WarmUp() { VerticalOptions = LayoutOptions.StartAndExpand, CardMode = 0, Margin = (Thickness)Application.Current.Resources["VTA_ExecPage_aContentCardControl_Margin"] };
                    m_bIsNormalCard = false;
                }
                else if (!m_bIsNormalCard)
                {
                    aSV.Content = null;
                    aSV1.Content = null;
                    aSV.Content = new ContentCardControl() { VerticalOptions = LayoutOptions.StartAndExpand, CardMode = 0, Margin = (Thickness)Application.Current.Resources["VTA_ExecPage_aContentCardControl_Margin"] };
                    aSV1.Content = new ContentCardControl() { VerticalOptions = LayoutOptions.StartAndExpand, CardMode = 0, Margin = (Thickness)Application.Current.Resources["VTA_ExecPage_aContentCardControl_Margin"] };
                    m_bIsNormalCard = true;
                }

                ((CMyGrid)aSV.Content).TouchActionEventHandler += TouchEffect_TouchAction;
                ((CMyGrid)aSV1.Content).TouchActionEventHandler += TouchEffect_TouchAction;

                if (Device.Idiom == TargetIdiom.Phone)
                {
                    aSV.Content.VerticalOptions = LayoutOptions.Fill;
                    aSV1.Content.VerticalOptions = LayoutOptions.Fill;
                }
                else
                {
                    aSV.Content.VerticalOptions = LayoutOptions.Fill;
                    aSV1.Content.VerticalOptions = LayoutOptions.Fill;
                }

                m_UserDataAll = App.DataProvider.ProductData.UserDataList;
                if (m_UserDataSelected == null)
                    m_UserDataSelected = new List<CUserDataListObj>();
                // Fills the list only when it is empty, so a Restart keeps the states of the
                // current session's items.
                if (m_UserDataSelected.Count == 0)
                    m_UserDataSelected.AddRange(App.DataProvider.ProductData.UserDataListSelected);

                if (m_UserDataSelected != null && m_UserDataAll != null)
                {
                    // Sets the header and opens the first card; if that card's exercise cannot be
                    // built, DoNextCard moves on to another item.
                    aExecHeader.Text = GetCaptionText();
                    aExecHeader.AutoUpdateProgress = true;
                    if (GetNextItem())
                    {
                        // The exercise area is hidden in warm-up, which only flips cards.
                        aGridExec.IsVisible = App.DataProvider.UserData.ProductSettingsData.nLastExecMode != (int)CurrentExecMode.WarmUp;
                        if (!InitialzeCard(true))
                            DoNextCard(false);

                        if (m_bIsNormalCard)
                            ((ContentCardControl)aSV.Content).PlayAudio(1);
                        else
                            ((ContentCardControl_WarmUp)aSV.Content).PlayAudio(1);
                    }
                    else
                    {
                        // Nothing open in this mode: the progress shows all items and the number
                        // in state "2", then the result view is added.
                        aExecHeader.CardsMax = m_UserDataSelected.Count;
                        aExecHeader.CardsDone = m_UserDataSelected.FindAll(x => x.sState[App.DataProvider.UserData.ProductSettingsData.nLastExecMode] == "2").Count;
                        aExecHeader.UpdateProgress(true);
                        HandleAlItemsDone();
                    }
                }

                App.NavigateCompleted(PageType.VTA_ExecPage);
                // The header text holds two resource strings joined by "#".
                aParent.PageHeader.SetHeaderElements(HeaderElementTypes.HideHeader, App.GetResString("VTA_ProductMainPage_ChapterCard_Learning", true) + "#" + App.GetResString("VTA_ExecPage_HeaderBack_Text", true), null, null);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Returns the mode's caption resource, or an empty string for any other mode value.
        /// </summary>
        private string GetCaptionText()
        {
            string sCaption = "";
            if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.WarmUp)
                sCaption = App.GetResString("VTA_ResultPage_BtnWarmUp", true);
            else if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Training)
                sCaption = App.GetResString("VTA_ResultPage_BtnTraining", true);
            else if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Battle)
                sCaption = App.GetResString("VTA_ResultPage_BtnBattle", true);
            return sCaption;
        }

        /// <summary>
        /// Removes the level selection view and the touch handlers, then runs CleanUp, so the page
        /// does not keep its session once it is left.
        /// </summary>
        protected override void OnDisappearing()
        {
            try
            {
                if (m_LevelSelection != null)
                    aContent.Children.Remove(m_LevelSelection);
                m_LevelSelection = null;

                if (m_bIsNormalCard)
                {
                    ((ContentCardControl)aSV.Content).TouchActionEventHandler -= TouchEffect_TouchAction;
                    ((ContentCardControl)aSV1.Content).TouchActionEventHandler -= TouchEffect_TouchAction;
                }
                else
                {
                    ((ContentCardControl_WarmUp)aSV.Content).TouchActionEventHandler -= TouchEffect_TouchAction;
                    ((ContentCardControl_WarmUp)aSV1.Content).TouchActionEventHandler -= TouchEffect_TouchAction;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            base.OnDisappearing();
            CleanUp();
        }

        /// <summary>
        /// Back is always handled here; returning true keeps the base page from running its own
        /// back handling.
        /// </summary>
        protected override bool AParent_VTA_BasePage_BackActionEvent()
        {
            HandleCloseRequest();
            return true;
        }

        /// <summary>
        /// Goes to the content selection page of the matching product kind; the result is always
        /// true.
        /// </summary>
        private bool BackAction()
        {
            try
            {
                if (!App.DataProvider.IsVBTA)
                    App.Navigate(PageType.VTA_ContentSelectionPage, new CNaviParamsObj(), false, false, false, true, true);
                else
                    App.Navigate(PageType.VTA_Verben_ContentSelectionPage, new CNaviParamsObj(), false, false, false, true, true);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return true;
        }

        protected override void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
        {
            try
            {
                if (type == HeaderElementTypes.Back)
                    HandleCloseRequest();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Opens the pause view while a session is running, meaning no result view exists and the
        /// level selection is absent or moved off screen. In every other case it navigates back.
        /// </summary>
        private void HandleCloseRequest()
        {
            try
            {
                try
                {
                    if (m_LevelSelection == null || m_LevelSelection.TranslationX > 0)
                    {
                        if (m_ResultScreen == null)
                        {
                            if (m_PauseScreen == null)
                            {
                                // The pause view is created once and shown again later; it covers
                                // rows 1 and 2 and all three columns.
                                m_PauseScreen = (View)Activator.CreateInstance(App.NaviHelper.PageTypeToType(PageType.VTA_PausePage));
                                m_PauseScreen.Opacity = 1;
                                m_PauseScreen.Margin = new Thickness(0, -10, 0, 0);
                                m_PauseScreen.SetValue(Grid.RowProperty, 1);
                                m_PauseScreen.SetValue(Grid.RowSpanProperty, 2);
                                m_PauseScreen.SetValue(Grid.ColumnProperty, 0);
                                m_PauseScreen.SetValue(Grid.ColumnSpanProperty, 3);
                                // Inserting before the last child keeps the level selection view,
                                // added last, drawn on top of the pause view.
                                if (m_LevelSelection == null)
                                    aContent.Children.Add(m_PauseScreen);
                                else
                                    aContent.Children.Insert(aContent.Children.Count - 1, m_PauseScreen);
                            }
                            else
                            {
                                m_PauseScreen.IsVisible = true;
                            }
                            return;
                        }
                    }

                    BackAction();
                }
                catch (Exception ex)
                {
                    App.HandleError(ex);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Stores a state string for the current item in the current mode's slot, in both the
        /// session list and the full list, and saves each list that held the item.
        /// </summary>
        private void SetUserData(string sData)
        {
            try
            {
                CUserDataListObj aUserData = m_UserDataSelected.FirstOrDefault(x => x.sID == aParent.ParamObject.sItemID);
                if (aUserData != null)
                {
                    aUserData.sState[App.DataProvider.UserData.ProductSettingsData.nLastExecMode] = sData;
                    App.DataProvider.ProductData.SaveUserDataSelected();
                }

                aUserData = m_UserDataAll.FirstOrDefault(x => x.sID == aParent.ParamObject.sItemID);
                if (aUserData != null)
                {
                    aUserData.sState[App.DataProvider.UserData.ProductSettingsData.nLastExecMode] = sData;
                    App.DataProvider.ProductData.SaveUserDataAll();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Picks the next item ID into aParent.ParamObject.sItemID and returns true, or false when
        /// no item is open. Items in state "0" come first; only when none are left are items in
        /// state "1" offered again.
        /// </summary>
        private bool GetNextItem()
        {
            try
            {
                // A pending battle retry keeps the current item so the forced exercise runs on it.
                if (m_NextExecTypeTrainingOnFalse != ExerciseTypes.None)
                    return true;

                List<CUserDataListObj> aOpenItems = m_UserDataSelected.Where(x => x.sState[App.DataProvider.UserData.ProductSettingsData.nLastExecMode] == "0").ToList();
                if (aOpenItems.Count == 0)
                    aOpenItems = m_UserDataSelected.Where(x => x.sState[App.DataProvider.UserData.ProductSettingsData.nLastExecMode] == "1").ToList();

                // Shuffles by moving a random element to the end once for each element in the
                // list.
                if (App.DataProvider.UserData.ProductSettingsData.bRandomTrainingOrder)
                {
                    int nIndex = 0;
                    for (int i = 0; i < aOpenItems.Count; i++)
                    {
                        nIndex = App.Random.Next(aOpenItems.Count);
                        CUserDataListObj aItem = aOpenItems[nIndex];
                        aOpenItems.RemoveAt(nIndex);
                        aOpenItems.Add(aItem);
                    }
                }

                if (aOpenItems.Count == 0)
                    return false;

                // Avoids showing the same item twice in a row where possible: with open items [A,
                // B] and A current, B is chosen. With only [A] left, A is shown again.
                if (aParent.ParamObject.sItemID != aOpenItems[0].sID)
                    aParent.ParamObject.sItemID = aOpenItems[0].sID;
                else
                    aParent.ParamObject.sItemID = aOpenItems[aOpenItems.Count - 1].sID;
                return true;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return false;
        }

        /// <summary>
        /// Advances one step. On a card still showing its front it checks and records the exercise,
        /// then flips the card. On a card already flipped it records the final result, updates
        /// progress, chooses the next item and slides the next card in. With bSkip true the flip is
        /// left out.
        /// </summary>
        private async void DoNextCard(bool bSkip = false)
        {
            try
            {
                uint nTime = App.AnimationTime;
                if (m_bCardBlocked)
                    return;
                // Every path that leaves early clears this flag again, and the line after the
                // catch clears it once more.
                m_bCardBlocked = true;

                if (m_bIsNormalCard)
                {
                    ((ContentCardControl)aSV.Content).ExternalCloseExtentedInfo();
                    ((ContentCardControl)aSV1.Content).ExternalCloseExtentedInfo();
                }
                aInfoBoxControl.SetButtonToDefaultState();

                // Index 0 is the card now on screen (TranslationX 0) and index 1 is the card
                // waiting off screen; the two views swap roles after each slide.
                ScrollView[] aSVArray = new ScrollView[2];
                if (aSV.TranslationX == 0)
                {
                    aSVArray[0] = aSV;
                    aSVArray[1] = aSV1;
                }
                else
                {
                    aSVArray[1] = aSV;
                    aSVArray[0] = aSV1;
                }

                bool bFrontSide = false;
                if (m_bIsNormalCard)
                    bFrontSide = ((ContentCardControl)aSVArray[0].Content).CardMode == 0;
                else
                    bFrontSide = ((ContentCardControl_WarmUp)aSVArray[0].Content).CardMode == 0 && ((ContentCardControl_WarmUp)aSVArray[0].Content).HasContext;

                if (bFrontSide && !bSkip)
                {
                    aInfoBoxControl.ExternalCloseBox();
                    // Yes/No (2) and gap (3) are not checked here: the exercise is only shown.
                    // Other types must be ready to evaluate, or nothing happens.
                    if (m_nCurExecType != 2 && m_nCurExecType != 3)
                    {
                        if (aExec.Content != null)
                        {
                            if (!((ExecControl_Base)aExec.Content).CanEvaluate())
                            {
                                m_bCardBlocked = false;
                                return;
                            }
                            // Evaluate result 2 leaves the card unflipped and records nothing; 0
                            // or 1 is stored as "1" or "2".
                            int nEval = ((ExecControl_Base)aExec.Content).Evaluate();
                            // The forced layout and short delay let the evaluated control redraw
                            // before the flip animation starts.
                            ForceLayout();
                            await Task.Delay(10);
                            if (nEval == 2)
                            {
                                m_bCardBlocked = false;
                                return;
                            }
                            SetUserData((nEval + 1).ToString());
                        }
                    }
                    else
                    {
                        aExec.Content.IsVisible = true;
                    }

                    aGridButton.IsVisible = false;
                    // The flip shrinks the card to 0.6 while turning it to -90 degrees, changes to
                    // the back side while it is edge-on, jumps to -270 and turns on to -360 at
                    // full size, then resets the rotation to 0.
                    await Task.WhenAll(
                        aSVArray[0].ScaleTo(0.6, nTime, Easing.CubicIn),
                        aSVArray[0].RotateYTo(-90, nTime, Easing.CubicIn));

                    if (m_bIsNormalCard)
                        ((ContentCardControl)aSVArray[0].Content).CardMode = 1;
                    else
                        ((ContentCardControl_WarmUp)aSVArray[0].Content).CardMode = 1;

                    aSVArray[0].RotationY = -270;
                    await Task.WhenAll(
                        aSVArray[0].ScaleTo(1, nTime, Easing.CubicOut),
                        aSVArray[0].RotateYTo(-360, nTime, Easing.CubicOut));
                    aSVArray[0].RotationY = 0;

                    if (m_bIsNormalCard)
                        ((ContentCardControl)aSVArray[0].Content).PlayAudio(2);
                    else
                        ((ContentCardControl_WarmUp)aSVArray[0].Content).PlayAudio(2);

                    m_bCardBlocked = false;
                    m_bIsFrontView = false;
                    DoHandleInfoBox();

                    // For multiple choice and unscramble the result was stored before the flip, so
                    // the progress is refreshed now.
                    if (m_nCurExecType == 5 || m_nCurExecType == 4)
                    {
                        aExecHeader.CardsMax = m_UserDataSelected.Count;
                        aExecHeader.CardsDone = m_UserDataSelected.FindAll(x => x.sState[App.DataProvider.UserData.ProductSettingsData.nLastExecMode] == "2").Count;
                        aExecHeader.UpdateProgress(true);
                    }
                    return;
                }

                // Records whether this card was a forced unscramble retry, so a wrong answer to it
                // does not set up another retry.
                bool bWasUnscrambleRetry = m_NextExecTypeTrainingOnFalse == ExerciseTypes.Unscramble;
                m_NextExecTypeTrainingOnFalse = ExerciseTypes.None;

                if (m_nCurExecType == 1 || m_nCurExecType == 5 || m_nCurExecType == 2 || m_nCurExecType == 3 || m_nCurExecType == 4)
                {
                    // Warm-up (type 1) and a missing exercise always count as "2"; otherwise the
                    // exercise's Evaluate result plus one is stored.
                    string sResult = "2";
                    if (aExec.Content != null && m_nCurExecType != 1)
                        sResult = (((ExecControl_Base)aExec.Content).Evaluate() + 1).ToString();
                    SetUserData(sResult);

                    // In battle, a wrong answer on any type except Yes/No forces a retry of the
                    // same item: unscramble after other types, Yes/No after unscramble. In
                    // training, the item moves to the end of the session list.
                    if (sResult == "1")
                    {
                        if (!bWasUnscrambleRetry && m_nCurExecType != 2 && App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Battle)
                            m_NextExecTypeTrainingOnFalse = m_nCurExecType != 4 ? ExerciseTypes.Unscramble : ExerciseTypes.YesNo;

                        if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Training)
                        {
                            CUserDataListObj aUserData = m_UserDataSelected.First(x => x.sID == aParent.ParamObject.sItemID);
                            m_UserDataSelected.Remove(aUserData);
                            m_UserDataSelected.Add(aUserData);
                        }
                    }
                }

                aExecHeader.CardsMax = m_UserDataSelected.Count;
                aExecHeader.CardsDone = m_UserDataSelected.FindAll(x => x.sState[App.DataProvider.UserData.ProductSettingsData.nLastExecMode] == "2").Count;
                aExecHeader.UpdateProgress(true);

                // Speech, audio and the info box are stopped before the next card is prepared.
                App.TTS.StopSpeaking();
                App.DataProvider.StopAudio();
                aInfoBoxControl.ExternalCloseBox();

                if (GetNextItem())
                {
                    // If the next card's exercise cannot be built, the session ends with the
                    // result view.
                    if (InitialzeCard(false))
                    {
                        double dWidth = App.RootFrame.Width;
                        double dAngle = 15;
                        double dOffsetOld = aSVArray[0].Content.Height * Math.Sin(dAngle);
                        double dOffsetNew = aSVArray[1].Content.Height * Math.Sin(dAngle);

                        // The incoming card starts beyond the right edge and tilted; the outgoing
                        // card slides off the left edge and tilts the other way while the new one
                        // moves and turns to zero.
                        aSVArray[1].TranslationX = dWidth + dOffsetNew;
                        aSVArray[1].Rotation = -1 * dAngle;
                        await Task.WhenAll(
                            aSVArray[0].TranslateTo((dWidth + dOffsetOld) * -1, 0, nTime, Easing.CubicInOut),
                            aSVArray[1].TranslateTo(0, 0, nTime, Easing.CubicInOut),
                            aSVArray[0].RotateTo(dAngle, nTime, Easing.CubicInOut),
                            aSVArray[1].RotateTo(0, nTime, Easing.CubicInOut));

                        // The card that left is turned back to its front so it is ready for reuse,
                        // and the new card plays its first audio.
                        if (m_bIsNormalCard)
                        {
                            ((ContentCardControl)aSVArray[0].Content).CardMode = 0;
                            ((ContentCardControl)aSVArray[1].Content).PlayAudio(1);
                        }
                        else
                        {
                            ((ContentCardControl_WarmUp)aSVArray[0].Content).CardMode = 0;
                            ((ContentCardControl_WarmUp)aSVArray[1].Content).PlayAudio(1);
                        }
                        DoHandleInfoBox();
                    }
                    else
                    {
                        HandleAlItemsDone();
                    }
                }
                else
                {
                    HandleAlItemsDone();
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            m_bCardBlocked = false;
        }

        /// <summary>
        /// Resets the front-view flag and progress and initialises whichever scroll view is off
        /// screen for the current item, then builds its exercise. Returns false if the exercise
        /// cannot be built or an error occurs.
        /// </summary>
        private bool InitialzeCard(bool bFirst = false)
        {
            try
            {
                m_bIsFrontView = true;
                // The solution button row is shown only in training.
                aGridButton.IsVisible = App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Training;
                aExecHeader.CardsMax = m_UserDataSelected.Count;
                aExecHeader.CardsDone = m_UserDataSelected.FindAll(x => x.sState[App.DataProvider.UserData.ProductSettingsData.nLastExecMode] == "2").Count;
                aExecHeader.UpdateProgress(true);

                if (bFirst)
                {
                    // The first card sits on screen untilted, and the second waits far off to the
                    // right.
                    aSV.TranslationX = 0;
                    aSV.Rotation = 0;
                    aSV1.TranslationX = 3000;
                    aSV1.Rotation = 0;
                }

                // aSV is filled when this is the first card or when aSV is the one off screen;
                // otherwise aSV1 is.
                if (bFirst || aSV.TranslationX != 0)
                {
                    if (m_bIsNormalCard)
                    {
                        ((ContentCardControl)aSV.Content).CurrentExecMode = (CurrentExecMode)App.DataProvider.UserData.ProductSettingsData.nLastExecMode;
                        ((ContentCardControl)aSV.Content).Initialize(aParent.ParamObject.sItemID);
                        ((ContentCardControl)aSV.Content).CardMode = 0;
                    }
                    else
                    {
                        ((ContentCardControl_WarmUp)aSV.Content).CurrentExecMode = (CurrentExecMode)App.DataProvider.UserData.ProductSettingsData.nLastExecMode;
                        ((ContentCardControl_WarmUp)aSV.Content).Initialize(aParent.ParamObject.sItemID);
                        ((ContentCardControl_WarmUp)aSV.Content).CardMode = 0;
                    }
                }
                else if (m_bIsNormalCard)
                {
                    ((ContentCardControl)aSV1.Content).CurrentExecMode = (CurrentExecMode)App.DataProvider.UserData.ProductSettingsData.nLastExecMode;
                    ((ContentCardControl)aSV1.Content).CardMode = 0;
                    ((ContentCardControl)aSV1.Content).Initialize(aParent.ParamObject.sItemID);
                }
                else
                {
                    ((ContentCardControl_WarmUp)aSV1.Content).CurrentExecMode = (CurrentExecMode)App.DataProvider.UserData.ProductSettingsData.nLastExecMode;
                    ((ContentCardControl_WarmUp)aSV1.Content).CardMode = 0;
                    ((ContentCardControl_WarmUp)aSV1.Content).Initialize(aParent.ParamObject.sItemID);
                }

                if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode != (int)CurrentExecMode.WarmUp)
                {
                    bool bResult = false;
                    // Only battle passes the pending retry type through as the preferred exercise.
                    if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Battle)
                        bResult = InitializeExec(ExerciseTypes.None, m_NextExecTypeTrainingOnFalse);
                    else
                        bResult = InitializeExec(ExerciseTypes.None, ExerciseTypes.None);

                    if (bFirst)
                        DoHandleInfoBox();
                    return bResult;
                }

                // Warm-up uses no exercise control and counts as type 1.
                m_nCurExecType = 1;
                if (bFirst)
                    DoHandleInfoBox();
                return true;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return false;
        }

        /// <summary>
        /// Loads the current item, removes the old exercise control and its events, draws an
        /// exercise type and builds its control. When unscramble or multiple choice does not fit
        /// the item it calls itself again with changed arguments or with another item.
        /// </summary>
        private bool InitializeExec(ExerciseTypes ExecTypeToIgnore = ExerciseTypes.None, ExerciseTypes ExecTypePreferred = ExerciseTypes.None)
        {
            try
            {
                CProductItemsListObj aItem = null;
                if (!App.DataProvider.IsVBTA)
                {
                    aItem = App.DataProvider.ProductData.GetItemByID(aParent.ParamObject.sItemID);
                }
                else
                {
                    // Doubling single quotes keeps the ID inside the quoted SQL literal.
                    string sItemID = (aParent.ParamObject.sItemID ?? "").Replace("'", "''");
                    List<DBT_Items> aDBItems = App.VBTA.DBQueryItems(string.Format("select * from Items where ID = '{0}'", sItemID), App.VBTA.DBPath(-1));
                    if (aDBItems != null)
                    {
                        // The first returned row carries the item as Base64 text holding UTF-8
                        // JSON.
                        byte[] aData = Convert.FromBase64String(aDBItems[0].DATA);
                        string sJson = Encoding.UTF8.GetString(aData, 0, aData.Length);
                        if (!string.IsNullOrEmpty(sJson))
                            aItem = JsonConvert.DeserializeObject<CProductItemsListObj>(sJson);
                    }
                }

                if (aExec.Content != null)
                {
                    ((ExecControl_Base)aExec.Content).ExecControlCanEvaluate -= ACtrl_ExecControlCanEvaluate;
                    ((ExecControl_Base)aExec.Content).ExecControlShowBackside -= ACtrl_ExecControlShowBackside;
                }
                aExec.Content = null;

                ExecControl_Base aCtrl = null;
                // Drops multiple choice (5) or unscramble (4) from the candidates when asked, and
                // gap (3) when gap exercises are turned off. With "2345", unscramble ignored and
                // gap off, the draw is from "25". An empty candidate string makes the index lookup
                // throw, and the catch then returns false.
                string sExecTypes = ExecTypeToIgnore != ExerciseTypes.MC ? m_sAvailExecTypes : m_sAvailExecTypes.Replace("5", "");
                sExecTypes = ExecTypeToIgnore != ExerciseTypes.Unscramble ? sExecTypes : sExecTypes.Replace("4", "");
                if (!App.DataProvider.UserData.ProductSettingsData.bWithGapExec)
                    sExecTypes = sExecTypes.Replace("3", "");

                int nIndex = App.Random.Next(sExecTypes.Length);
                m_nCurExecType = Convert.ToInt32(sExecTypes[nIndex].ToString());
                // A preferred type overrides the random draw, and training always uses type 2.
                if (ExecTypePreferred != ExerciseTypes.None)
                    m_nCurExecType = (int)ExecTypePreferred;
                if (App.DataProvider.UserData.ProductSettingsData.nLastExecMode == (int)CurrentExecMode.Training)
                    m_nCurExecType = 2;

                switch (m_nCurExecType)
                {
                    // The Yes/No control starts hidden; DoNextCard shows it when the card is
                    // flipped, and the solution button is visible.
                    case 2:
                        aCtrl = new ExecControl_YesNo();
                        aCtrl.IsVisible = false;
                        aGridButton.IsVisible = true;
                        break;

                    case 3:
                        aCtrl = new ExecControl_Gap();
                        break;

                    case 4:
                        {
                            aCtrl = new ExecControl_Unscramble();
                            ExecControl_Unscramble aUnscramble = (ExecControl_Unscramble)aCtrl;
                            // The solution text comes from the data pool entry whose index is the
                            // item's first correct answer.
                            string sSolution = App.DataProvider.DataPool[Convert.ToInt32(App.DataProvider.ProductData.GetItemByID(aParent.ParamObject.sItemID).m_Target.m_CorrectAnswers[0].sWordOrStimulus)].sText;
                            List<string> aWords = aUnscramble.ReplaceAndSplitForGap(sSolution.Trim());
                            List<string> aParts = new List<string>();
                            aParts.Add("");
                            int nWords = 0;
                            string sText = "";
                            for (int i = 0; i < aWords.Count; i++)
                            {
                                // Only non-blank words without any of the control's StringsNotEval
                                // markers are counted and joined for splitting.
                                if (aUnscramble.IndexOfAnyString(aWords[i], aUnscramble.StringsNotEval) < 0 && !string.IsNullOrEmpty(aWords[i].Trim()))
                                {
                                    sText = sText + aWords[i] + " ";
                                    nWords++;
                                }
                            }
                            // DoSplit gets 1 when there are at least four words, otherwise 2, and
                            // fills aParts.
                            int nPartCount = aUnscramble.DoSplit(sText.Trim(), nWords >= 4 ? 1 : 2, ref aParts);

                            // A solution containing "/" or splitting into more than 10 parts is
                            // not used for unscramble. With one allowed type the next item is
                            // tried; a retry falls back to Yes/No; otherwise the draw is repeated
                            // without unscramble. If the single-type path finds no next item, the
                            // unscramble control is kept.
                            if (sSolution.IndexOf("/") > -1 || nPartCount > 10)
                            {
                                if (m_sAvailExecTypes.Length < 2)
                                {
                                    if (GetNextItem())
                                        return InitializeExec(ExerciseTypes.None, ExerciseTypes.None);
                                }
                                else if (ExecTypePreferred != ExerciseTypes.None)
                                {
                                    return InitializeExec(ExerciseTypes.Unscramble, ExerciseTypes.YesNo);
                                }
                                else
                                {
                                    return InitializeExec(ExerciseTypes.Unscramble, ExerciseTypes.None);
                                }
                            }
                            break;
                        }

                    case 5:
                        {
                            aCtrl = new ExecControl_MC();
                            ExecControl_MC aMC = (ExecControl_MC)aCtrl;
                            // Extra wrong answers are collected only when the item has fewer than
                            // two distractors of its own.
                            if (aItem.m_Target.m_Distractors.Count < 2)
                            {
                                List<CUserDataListObj> aCandidates = App.DataProvider.ProductData.CreateUserDataListLessThan(aItem);
                                string sSolution = App.DataProvider.DataPool[Convert.ToInt32(App.DataProvider.ProductData.GetItemByID(aParent.ParamObject.sItemID).m_Target.m_CorrectAnswers[0].sWordOrStimulus)].sText;
                                // At most 50 random draws; the item itself and answers already
                                // chosen are skipped.
                                int nTries = 0;
                                while (aMC.Distractors.Count < 2 && nTries < 50)
                                {
                                    nTries++;
                                    int nCandidate = App.Random.Next(aCandidates.Count);
                                    if (aCandidates[nCandidate].sID == aParent.ParamObject.sItemID)
                                        continue;

                                    CProductItemsListObj aOther = App.DataProvider.ProductData.GetItemByID(aCandidates[nCandidate].sID);
                                    if (aMC.Distractors.IndexOf(aOther.m_Target.m_CorrectAnswers[0].sWordOrStimulus) > -1)
                                        continue;

                                    string sOther = App.DataProvider.DataPool[Convert.ToInt32(aOther.m_Target.m_CorrectAnswers[0].sWordOrStimulus)].sText;
                                    List<char> aSolutionChars = sSolution.ToList();
                                    List<char> aOtherChars = sOther.ToList();
                                    List<char> aDiffChars;
                                    // Except gives the distinct characters of the longer text that
                                    // do not occur in the shorter one. For "house" and "mouse"
                                    // that is only "h", so it is rejected; for "house" and "table"
                                    // it is h, o, u, s, and both have length 5, so it passes.
                                    if (aOtherChars.Count > aSolutionChars.Count)
                                        aDiffChars = aOtherChars.Except(aSolutionChars).ToList();
                                    else
                                        aDiffChars = aSolutionChars.Except(aOtherChars).ToList();

                                    if (aDiffChars.Count >= 3 && sOther.Length >= sSolution.Length - 2 && sOther.Length <= sSolution.Length + 2)
                                    {
                                        string[] aOtherWords = sOther.Split(' ');
                                        string[] aSolutionWords = sSolution.Split(' ');
                                        // A solution of several words allows one word more or
                                        // fewer; a single-word solution needs a single word.
                                        if (aSolutionWords.Length > 1)
                                        {
                                            if (aOtherWords.Length < aSolutionWords.Length - 1 || aOtherWords.Length > aSolutionWords.Length + 1)
                                                continue;
                                        }
                                        else if (aOtherWords.Length != aSolutionWords.Length)
                                        {
                                            continue;
                                        }

                                        aMC.Distractors.Add(aOther.m_Target.m_CorrectAnswers[0].sWordOrStimulus);
                                        if (aMC.Distractors.Count >= 2)
                                            break;
                                    }
                                }

                                // Without two distractors the same fallback as for unscramble
                                // applies: next item with one allowed type, or a new draw without
                                // multiple choice.
                                if (aMC.Distractors.Count < 2)
                                {
                                    if (m_sAvailExecTypes.Length < 2)
                                    {
                                        if (GetNextItem())
                                            return InitializeExec(ExerciseTypes.None, ExerciseTypes.None);
                                    }
                                    else
                                    {
                                        return InitializeExec(ExerciseTypes.MC, ExerciseTypes.None);
                                    }
                                }
                            }
                            break;
                        }
                }

                // Events are hooked before Initialize so an event raised during initialisation
                // already reaches this page.
                aCtrl.ExecControlCanEvaluate += ACtrl_ExecControlCanEvaluate;
                aCtrl.ExecControlShowBackside += ACtrl_ExecControlShowBackside;
                aCtrl.Initialize(aParent.ParamObject.sItemID);
                aExec.Content = aCtrl;
                return true;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return false;
        }

        /// <summary>
        /// Chooses the hint page index and text for the current type and card side, then lets the
        /// info box decide whether it must open; warm-up, unscramble and multiple choice have no
        /// back-side text.
        /// </summary>
        private void DoHandleInfoBox()
        {
            try
            {
                switch (m_nCurExecType)
                {
                    case 1:
                        aInfoBoxControl.UserDataType = m_bIsFrontView ? CUserDataGlobalAppDataPageIndexEnum.ExecPage_WarmUp_1 : CUserDataGlobalAppDataPageIndexEnum.ExecPage_WarmUp_2;
                        if (!App.DataProvider.IsVBTA)
                            aInfoBoxControl.TextID = m_bIsFrontView ? "VTA_ExecPage_HintText_WarmUp_1" : "";
                        else
                            aInfoBoxControl.TextID = m_bIsFrontView ? "VTA_Verben_ExecPage_HintText_WarmUp_1" : "";
                        aInfoBoxControl.CheckMustOpen();
                        break;
                    case 2:
                        aInfoBoxControl.UserDataType = m_bIsFrontView ? CUserDataGlobalAppDataPageIndexEnum.ExecPage_Training_1 : CUserDataGlobalAppDataPageIndexEnum.ExecPage_Training_2;
                        aInfoBoxControl.TextID = m_bIsFrontView ? "VTA_ExecPage_HintText_Training_1" : "VTA_ExecPage_HintText_Training_2";
                        aInfoBoxControl.CheckMustOpen();
                        break;
                    case 3:
                        aInfoBoxControl.UserDataType = m_bIsFrontView ? CUserDataGlobalAppDataPageIndexEnum.ExecPage_Gap_1 : CUserDataGlobalAppDataPageIndexEnum.ExecPage_Gap_2;
                        aInfoBoxControl.TextID = m_bIsFrontView ? "VTA_ExecPage_HintText_Gap_1" : "VTA_ExecPage_HintText_Gap_2";
                        aInfoBoxControl.CheckMustOpen();
                        break;
                    case 4:
                        aInfoBoxControl.UserDataType = m_bIsFrontView ? CUserDataGlobalAppDataPageIndexEnum.ExecPage_DTG_1 : CUserDataGlobalAppDataPageIndexEnum.ExecPage_DTG_2;
                        aInfoBoxControl.TextID = m_bIsFrontView ? "VTA_ExecPage_HintText_DTG_1" : "";
                        aInfoBoxControl.CheckMustOpen();
                        break;
                    case 5:
                        aInfoBoxControl.UserDataType = m_bIsFrontView ? CUserDataGlobalAppDataPageIndexEnum.ExecPage_MC_1 : CUserDataGlobalAppDataPageIndexEnum.ExecPage_MC_2;
                        aInfoBoxControl.TextID = m_bIsFrontView ? "VTA_ExecPage_HintText_MC_1" : "";
                        aInfoBoxControl.CheckMustOpen();
                        break;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Builds the result view in the same grid cells as the pause view and keeps the level
        /// selection view above it. Restart removes it again.
        /// </summary>
        private void HandleAlItemsDone()
        {
            try
            {
                try
                {
                    m_ResultScreen = (View)Activator.CreateInstance(App.NaviHelper.PageTypeToType(PageType.VTA_ResultPage));
                    m_ResultScreen.Opacity = 1;
                    m_ResultScreen.Margin = new Thickness(0, -10, 0, 0);
                    m_ResultScreen.SetValue(Grid.RowProperty, 1);
                    m_ResultScreen.SetValue(Grid.RowSpanProperty, 2);
                    m_ResultScreen.SetValue(Grid.ColumnProperty, 0);
                    m_ResultScreen.SetValue(Grid.ColumnSpanProperty, 3);
                    if (m_LevelSelection == null)
                        aContent.Children.Add(m_ResultScreen);
                    else
                        aContent.Children.Insert(aContent.Children.Count - 1, m_ResultScreen);
                }
                catch (Exception ex)
                {
                    App.HandleError(ex);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Only types 2 to 5 advance when their control reports it can be evaluated. The call is
        /// posted back to the main thread so DoNextCard runs after the control's own handler has
        /// returned.
        /// </summary>
        private void ACtrl_ExecControlCanEvaluate(object sender)
        {
            if (m_nCurExecType == 2 || m_nCurExecType == 3 || m_nCurExecType == 4 || m_nCurExecType == 5)
            {
                Task.Run(() =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DoNextCard(false);
                    });
                });
            }
        }

        /// <summary>
        /// Showing the back side is handled as a normal step of DoNextCard, also posted to the main
        /// thread.
        /// </summary>
        private void ACtrl_ExecControlShowBackside(object sender)
        {
            Task.Run(() =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DoNextCard(false);
                });
            });
        }

        /// <summary>
        /// Turns touches on a card into DoNextCard calls. A release always triggers one step,
        /// whether it is a swipe of at least 50 units or a tap; exit or cancel triggers one only
        /// after such a swipe.
        /// </summary>
        public void TouchEffect_TouchAction(object sender, TouchActionEventArgs args, TouchActionButtonType button)
        {
            bool DoHandleEvent()
            {
                if (m_bTouchInprogress)
                {
                    double dDistance = m_aStartPt.X - args.Location.X;
                    if (Math.Abs(dDistance) >= 50)
                    {
                        DoNextCard(false);
                        return true;
                    }
                }
                return false;
            }

            try
            {
                // Touches in the exercise area belong to the exercise control and do not move the
                // card.
                if (sender == aGridExec)
                    return;

                // With the operators as written, touches are ignored while the Yes/No control is
                // visible, whenever the type is gap, and for multiple choice that cannot be
                // evaluated yet.
                if (m_nCurExecType == 2 && aExec.Content.IsVisible || (m_nCurExecType == 3 || m_nCurExecType == 5 && !((ExecControl_Base)aExec.Content).CanEvaluate()))
                    return;

                switch (args.Type)
                {
                    case TouchActionType.Pressed:
                        m_bTouchInprogress = true;
                        m_aStartPt = args.Location;
                        break;
                    case TouchActionType.Released:
                        if (!DoHandleEvent())
                            DoNextCard(false);
                        m_bTouchInprogress = false;
                        break;
                    case TouchActionType.Exited:
                    case TouchActionType.Cancelled:
                        DoHandleEvent();
                        m_bTouchInprogress = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        private void AExecHeader_ExerciseHeaderControl_ButtonCloseClicked(object sender)
        {
            App.Navigate(PageType.VTA_StatisticsPage, new CNaviParamsObj(), false, false, false, true, true);
        }

        /// <summary>
        /// Creates the level selection view once and shows it when the header is open by moving it
        /// to 0, or hides it by moving it 5000 units aside. The result view's animation is switched
        /// the other way.
        /// </summary>
        public void AExecHeader_ExerciseHeaderControl_ButtonMoreClicked(object sender)
        {
            try
            {
                if (m_LevelSelection == null)
                {
                    m_LevelSelection = (View)Activator.CreateInstance(App.NaviHelper.PageTypeToType(PageType.VTA_ExecTypeSelectionPage));
                    m_LevelSelection.Opacity = 1;
                    m_LevelSelection.Margin = new Thickness(0, -10, 0, 0);
                    m_LevelSelection.SetValue(Grid.RowProperty, 1);
                    m_LevelSelection.SetValue(Grid.RowSpanProperty, 2);
                    m_LevelSelection.SetValue(Grid.ColumnProperty, 0);
                    m_LevelSelection.SetValue(Grid.ColumnSpanProperty, 3);
                    aContent.Children.Add(m_LevelSelection);
                }

                if (aExecHeader.IsOpen)
                {
                    if (m_ResultScreen != null)
                        ((VTA_ResultPage)m_ResultScreen).DoAnimation(false);
                    m_LevelSelection.TranslationX = 0;
                }
                else
                {
                    m_LevelSelection.TranslationX = 5000;
                    if (m_ResultScreen != null)
                        ((VTA_ResultPage)m_ResultScreen).DoAnimation(true);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public void HeaderClose()
        {
            aExecHeader.ExternalClose();
        }

        /// <summary>
        /// Removes the result view, clears the exercise, the pending retry and the item ID, closes
        /// the header and runs OnAppearing again. Clearing the ID keeps GetNextItem from treating
        /// the old item as current.
        /// </summary>
        public void Restart()
        {
            try
            {
                if (m_ResultScreen != null)
                {
                    ((VTA_ResultPage)m_ResultScreen).CleanUp();
                    aContent.Children.Remove(m_ResultScreen);
                }
                m_ResultScreen = null;
                aExec.Content = null;
                m_NextExecTypeTrainingOnFalse = ExerciseTypes.None;
                aParent.ParamObject.sItemID = "";
                aExecHeader.ExternalClose();
                OnAppearing();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Only the show-solution button advances the card.
        /// </summary>
        private void aBtn_ButtonStateControlClicked(object sender)
        {
            try
            {
                if (sender == aBtnShowSolution)
                    DoNextCard(false);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
    }
}
