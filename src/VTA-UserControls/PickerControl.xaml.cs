/*
 * Implements a dropdown picker: a framed header shows a title label and icon, and tapping it
 * expands an inline list below. Touch events from a touch effect go through HandleState, and only
 * a release inside the control's bounds toggles the list via ShowListView. ShowListView resizes
 * the control and raises PickerControlStateChanged. Choosing an item copies it into the title
 * label, closes the list and raises PickerControlSelectionChanged. The items are held as the
 * BindingContext of both aLV and aPicker. aPicker is hidden at construction, but its
 * SelectedIndexChanged path also updates the title and raises the selection event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VTA;
using VTA.Droid;
using Android.OS;

namespace VTA_UserControl
{
    /// <summary>
    /// Raised with the chosen item after the title label has been updated; the item is passed as
    /// object, though the shown code treats it as a string.
    /// </summary>
    public delegate void PickerControlSelectionChanged(object sender, object SelectedItem);
    /// <summary>
    /// Raised with true when the list is shown and false when it is hidden.
    /// </summary>
    public delegate void PickerControlStateChanged(object sender, bool IsVisible);

    /// <summary>
    /// Eigene Picker Control
    /// Zustände: 
    ///     Normal
    ///     Pressed
    ///     Highlighted
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PickerControl : CMyFrame
    {
        public event PickerControlSelectionChanged PickerControlSelectionChanged;
        public event PickerControlStateChanged PickerControlStateChanged;
        private ValleviaShadowEffect.ShadowEffect m_ShadowEffect = null;
        /// <summary>
        /// Defaults to the VTA_Black resource color; the setter pushes every new value straight to
        /// aText.
        /// </summary>
        private Color m_TextColorTitle = App.GetResColor("VTA_Black");

        /// <summary>
        /// Textfarben
        /// </summary>
        public Color TextColorTitle
        {
            get
            {
                return m_TextColorTitle;
            }
            set
            {
                m_TextColorTitle = value;
                aText.TextColor = value;
            }
        }

        /// <summary>
        /// A bindable, one-way property, so the item text color can be set from XAML or a binding;
        /// its default is also the VTA_Black resource.
        /// </summary>
        public static readonly BindableProperty TextColorItemsProperty =
                BindableProperty.Create("TextColorItems",
                                        typeof(Color),
                                        typeof(PickerControl),
                                        App.GetResColor("VTA_Black"),
                                        defaultBindingMode: BindingMode.OneWay);


        public Color TextColorItems
        {
            get { return (Color)GetValue(TextColorItemsProperty); }
            set
            {
                SetValue(TextColorItemsProperty, value);
            }
        }

        /// <summary>
        /// Schriftstil des Titels
        /// </summary>
        private CMyLabelFontSizesStyles m_FontStyleTitle = CMyLabelFontSizesStyles.LB;
        public CMyLabelFontSizesStyles FontStyleTitle
        {
            get
            {
                return m_FontStyleTitle;
            }
            set
            {
                // The value is stored and forwarded at once to aText.MyFontStyle, so the title
                // restyles immediately.
                m_FontStyleTitle = value;
                aText.MyFontStyle = value;
            }
        }

        /// <summary>
        /// Schriftstil der Items
        /// </summary>
        private CMyLabelFontSizesStyles m_FontStyleItems = CMyLabelFontSizesStyles.MR;
       
        public CMyLabelFontSizesStyles FontStyleItems
        {
            get
            {
                return m_FontStyleItems;
            }
            set
            {
                m_FontStyleItems = value;
            }
        }


        /// <summary>
        /// Text des Titels der an die Text-View gebunden wird
        /// </summary>
        public string Title
        {
            get
            {
                return m_Title;
            }
            set
            {
                // aText.Text has several writers: Title, TitleID, list selection and aPicker
                // selection. Whichever runs last decides what is shown.
                m_Title = value;
                aText.Text = value;
            }
        }

        /// <summary>
        /// ID des Textes am Control der für den Titel verwendet werden soll
        /// </summary>
        string m_Title = "Caption";
        string m_TitleID = "";
        public string TitleID
        {
            get
            {
                return m_TitleID;
            }
            set
            {
                m_TitleID = value;
                // The text shown is resolved through App.GetResString, but m_Title is left
                // unchanged, so the Title getter keeps returning its previous value.
                aText.Text = App.GetResString(value, true);
            }
        }

        string m_Icon = "";
        /// <summary>
        /// Bild das im Titel neben dem Text dargestellt wird
        /// </summary>
        public string Icon
        {
            get
            {
                return m_Icon;
            }
            set
            {
                m_Icon = value;
                aIcon.MySource = value;
            }
        }

        Color m_IconTintColor = App.GetResColor("VTA_Black");
        /// <summary>
        /// Tint-Color des Icons im Titel
        /// </summary>
        public Color IconTintColor
        {
            get
            {
                return m_IconTintColor;
            }
            set
            {
                m_IconTintColor = value;
                aIcon.TintColor = value;
            }
        }

        double m_ListHeight = 150;
        /// <summary>
        /// Höhe der ListView wenn sie angezeigt wird
        /// </summary>
        public double ListHeight
        {
            get
            {
                return m_ListHeight;
            }
            set
            {
                // ShowListView writes m_ListHeight to aLV.HeightRequest each time the list opens
                // and 0 each time it closes, so this value mainly takes effect on the next open.
                m_ListHeight = value;
                aLV.HeightRequest = value;
            }
        }

        int m_ListRowHeight = -1;
        public int ListRowHeight
        {
            get
            {
                return m_ListRowHeight;
            }
            set
            {
                // The value is passed unchanged to aLV.RowHeight.
                m_ListRowHeight = value;
                aLV.RowHeight = value;
            }
        }

        /// <summary>
        /// Itemliste die in der Listview angezeigt wird
        /// </summary>
        public IEnumerable ItemsSource
        {
            get
            {
                return (IEnumerable)aLV.BindingContext;
            }
            set
            {
                // The items are stored as BindingContext rather than an ItemsSource property.
                // GetItemIndex and ALV_ItemTapped cast the entries to string, so non-string items
                // end in App.HandleError.
                aLV.BindingContext = value;
                aPicker.BindingContext = value;
            }
        }


        public PickerControl()
        {
            try
            {
                InitializeComponent();
                // Clipping aContent keeps content outside its bounds from drawing while the
                // control is collapsed to its header height.
                aContent.IsClippedToBounds = true;
                HasShadow = true;
                aPicker.IsVisible = false;
            }
            catch (Exception ex)
            {
                // A failure during construction is reported through App.HandleError instead of
                // being thrown to the page that creates the control.
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Fremdobjektfreigabe und Eventdeaktivierung
        /// </summary>
        ~PickerControl()
        {
            try
            {
                // Handlers and binding contexts are detached first. The event invocation lists are
                // then cleared in a lambda posted to the main thread, and every exception is
                // swallowed so nothing escapes the finalizer.
                BindingContext = null;
                aLV.ItemTapped -= ALV_ItemTapped;
                aLV.ItemSelected -= ALV_ItemSelected;
                aLV.ItemsSource = null;
                aLV.BindingContext = null;

                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (PickerControlSelectionChanged != null)
                        {
                            foreach (PickerControlSelectionChanged d in PickerControlSelectionChanged.GetInvocationList())
                            {
                                PickerControlSelectionChanged -= d;
                            }
                            PickerControlSelectionChanged = null;
                        }

                        if (PickerControlStateChanged != null)
                        {
                            foreach (PickerControlStateChanged d in PickerControlStateChanged.GetInvocationList())
                            {
                                PickerControlStateChanged -= d;
                            }
                            PickerControlStateChanged = null;
                        }
                    }
                    catch
                    {
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Interne Statusbehandlung
        /// 0 = CMyControl_State_Normal
        /// 1 = CMyControl_State_Highlighted
        /// 2 = CMyControl_State_Pressed
        /// </summary>
        /// <param name="nState">Der zu setzende Stat</param>
        private void HandleState(int nState, bool bDoEvent = true)
        {
            try
            {
                switch (nState)
                {
                    case VTA.CMyControl.CMyControl_State_Pressed:
                        break;
                    case VTA.CMyControl.CMyControl_State_Highlighted:
                        break;
                }

                // Only calls with bDoEvent true toggle the list. TouchEffect_TouchAction passes
                // false for press, enter, exit and cancel, so a release inside the bounds is the
                // only touch that opens or closes it.
                if (bDoEvent)
                {
                    // ListView ein/ausblenden
                    ShowListView(!aLV.IsVisible);
                    MyTag = "PickerPressed";
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// CMyControlEffect Aktionsevent für Touch-Funktionalität
        /// </summary>
        /// <param name="sender">Effekt</param>
        /// <param name="args">Aktionsargumente</param>
        /// <param name="button">Auslösender Button</param>
        private void TouchEffect_TouchAction(object sender, TouchTracking.TouchActionEventArgs args, TouchTracking.TouchActionButtonType button)
        {
            try
            {
                switch (args.Type)
                {
                    case TouchTracking.TouchActionType.Pressed:
                        HandleState(VTA.CMyControl.CMyControl_State_Pressed, false);
                        break;

                    case TouchTracking.TouchActionType.Entered:
                        HandleState(VTA.CMyControl.CMyControl_State_Highlighted, false);
                        break;

                    case TouchTracking.TouchActionType.Released:
                        {
                            // A release exactly on an edge counts as outside. For a control 200
                            // wide, a release at X = 200 or X = 0 only resets the state and does
                            // not toggle.
                            if ((args.Location.X <= 0) || (args.Location.Y <= 0) || (args.Location.X >= this.Bounds.Width) || (args.Location.Y >= this.Bounds.Height))
                            {
                                HandleState(VTA.CMyControl.CMyControl_State_Normal, false);
                            }
                            else
                            {
                                // Both branches pass bDoEvent as true, so any release inside the
                                // bounds toggles the list, whatever the button type.
                                if (button != default(TouchTracking.TouchActionButtonType))
                                {
                                    HandleState(VTA.CMyControl.CMyControl_State_Highlighted);
                                }
                                else
                                {
                                    HandleState(VTA.CMyControl.CMyControl_State_Normal);
                                }
                            }
                            break;
                        }

                    case TouchTracking.TouchActionType.Exited:
                    case TouchTracking.TouchActionType.Cancelled:
                        HandleState(VTA.CMyControl.CMyControl_State_Normal, false);
                        break;

                    case TouchTracking.TouchActionType.Holding:
                        break;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public bool IsOpen
        {
            get
            {
                // IsOpen mirrors the list's visibility, which only ShowListView changes in this
                // class.
                return aLV.IsVisible;
            }
        }

        public void CloseListView()
        {
            ShowListView(false);
        }

        private void ShowListView(bool bShow)
        {
            try
            {
                // The icon is flipped about its X axis while the list is open, as an open/closed
                // indicator.
                aIcon.RotationX = bShow ? 180 : 0;
                // When open, -1 lets the control size to its content. When closed, the height is
                // unboxed from the PickerControl_HeightRequest application resource; if that
                // resource is missing or not a double, the cast throws and the failure goes to
                // App.HandleError.
                HeightRequest = bShow ? -1 : (double)Application.Current.Resources["PickerControl_HeightRequest"];
                aLV.IsVisible = bShow;
                aLV.HeightRequest = bShow ? m_ListHeight : 0;

                // The control is laid out again at its current position with the new requested
                // height, so the resize shows without waiting for a parent layout pass.
                Rectangle o_Rect = this.Bounds;
                o_Rect.Height = this.HeightRequest;
                this.Layout(o_Rect);

                {
                    // Raised on every call, even when the visibility did not change; CloseListView
                    // on a closed picker still reports false.
                    this.PickerControlStateChanged?.Invoke(this, bShow);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Item in ListView finden und Index retournieren
        /// </summary>
        public int GetItemIndex()
        {
            try
            {
                // The index is found by matching the displayed title text against the items. With
                // items A, B, C and title B the result is 1. A title such as a TitleID caption
                // that is not an item gives -1, and so does having no items.
                var vItemsSource = (aLV.BindingContext as IEnumerable)?.Cast<string>().ToList();
                if (vItemsSource != null)
                {
                    return vItemsSource.IndexOf(aText.Text);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return -1;
        }

        private void ALV_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                // A null SelectedItem, such as after a deselection, leaves the label with no text
                // and is passed on to the event as null.
                aText.Text = (string)e.SelectedItem;

                ShowListView(false);
                // The event is raised last, so handlers already see the new title and IsOpen as
                // false.
                PickerControlSelectionChanged?.Invoke(this, e.SelectedItem);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        private void ALV_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                var vItemsSource = ((IEnumerable)aLV.BindingContext).Cast<string>().ToList();
                // Tapping reuses the selection path with aLV's current SelectedItem. A tap on the
                // already selected item does not change the selection, so without this path it
                // would neither close the list nor raise the event.
                ALV_ItemSelected(sender, new SelectedItemChangedEventArgs(aLV.SelectedItem, vItemsSource.IndexOf((string)aLV.SelectedItem)));
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Image HeightRequest setzen auf Höhe des Textlabels
        /// 
        /// Setzt auch für die Breite alles für ein korrektes Aspect
        /// </summary>
        /// <param name="sender"></param>
        private void CMyImage_ImagePixelSizeChanged(object sender)
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The icon height is the title label's measured height minus the icon's
                    // vertical margin, and the width is scaled by the same ratio. For example,
                    // label 30 and margin 4 give height 26; a 100×50 pixel image then gives ratio
                    // 0.52 and width 52.
                    aIcon.HeightRequest = aText.Measure(1000, 1000).Request.Height - aIcon.Margin.VerticalThickness;
                    double nRatio = aIcon.HeightRequest / aIcon.PixelHeight;
                    aIcon.WidthRequest = aIcon.PixelWidth * nRatio;
                });
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        private void APicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Unlike the list path, this leaves aLV's visibility unchanged; it only updates the
            // title and raises the selection event.
            aText.Text = (string)aPicker.SelectedItem;
            PickerControlSelectionChanged?.Invoke(this, aPicker.SelectedItem);
        }

        public void SetItem(string sItem)
        {
            try
            {
                // Setting SelectedItem to a different item raises aLV's ItemSelected event, which
                // runs ALV_ItemSelected: the title is updated, the list closes and the selection
                // event is raised.
                aLV.SelectedItem = sItem;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// ListView muss Breite vom Container bekommen
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AContent_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                // The list's width follows the container's width each time the container resizes.
                aLV.WidthRequest = aContent.Width;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        private void ViewCell_Appearing(object sender, EventArgs e)
        {
            try
            {
                // Each cell's view is expected to be a CMyLabel whose BindingContext is the item
                // string. Any other view type gives a null reference, which App.HandleError
                // receives.
                var o_View = ((ViewCell)sender).View as CMyLabel;
                o_View.Text = (string)(o_View.BindingContext);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }
    }
}
