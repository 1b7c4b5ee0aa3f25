/*
 * Shows one item's source word and its translation as a card with two layouts: LayoutRoot_Front
 * (front) and LayoutRoot (back), switched by CardMode. Initialize(string) looks the item up by ID
 * and builds a CDictListObj. In non-VBTA mode it takes the values from data pool entries, and in
 * VBTA mode it takes them from the item's word objects. It then passes the result to
 * Initialize(CDictListObj), which fills the texts, images and buttons of both layouts. A
 * PictureCaptureControl is created lazily as a child, and its height follows the parent's height
 * through a hook set up when Parent changes. When that control reports done, the card rebuilds
 * itself from the stored m_Data and restores the layouts' opacity, translation and input.
 */
using System;
using VTA;
using TouchTracking;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using Xamarin.Essentials;
using Xamarin.Forms;
using SkiaSharp;
using System.IO;
using ValleviaShadowEffect;

namespace VTA_UserControl
{
    public partial class ContentCardControl : CMyGrid
    {
        /// <summary>
        /// Holds the last non-null data given to Initialize(CDictListObj), so
        /// APicCtrl_PictureCaptureControlDone can rebuild the card without looking the item up
        /// again.
        /// </summary>
        private CDictListObj m_Data;
        /// <summary>
        /// Stays null until CreatePictureCaptureControl runs, and every handler that touches it
        /// checks for null first.
        /// </summary>
        private PictureCaptureControl aPicCtrl;
        private ShadowEffect m_ShadowEffect;
        /// <summary>
        /// Records the ID most recently passed to Initialize(string), even when that ID is not
        /// found.
        /// </summary>
        private string m_sItemID = "";

        /// <summary>
        /// The finalizer removes every subscriber from this event.
        /// </summary>
        public event TouchActionEventHandler MyTouchActionEventHandler;
        public CurrentExecMode CurrentExecMode { get; set; }
        public string LocationString { get; set; }
        public bool IsDict { get; set; }

        /// <summary>
        /// A value of -1 means no minimum height, and the setter treats any value above -1 as a
        /// minimum.
        /// </summary>
        private double m_dblMinCardHeight = -1;
        public double MinCardHeight 
        {
            get
            {
                return m_dblMinCardHeight;
            }
            set
            {
                m_dblMinCardHeight = value;
                // A value of 0 still counts as a minimum, so both holders become visible with zero
                // height. A value of -1 or below hides both holders and still passes the value to
                // HeightRequest, where -1 means unset in Xamarin.Forms.
                if(value > -1)
                {
                    aMinSizeHolder_Front.IsVisible = true;
                    aMinSizeHolder_Front.HeightRequest = value;

                    aMinSizeHolder.IsVisible = true;
                    aMinSizeHolder.HeightRequest = value;
                }
                else
                {
                    aMinSizeHolder_Front.IsVisible = false;
                    aMinSizeHolder_Front.HeightRequest = value;

                    aMinSizeHolder.IsVisible = false;
                    aMinSizeHolder.HeightRequest = value;
                }
            }
        }

        /// <summary>
        /// The initializer alone changes no visibility; the layouts are switched only when the
        /// CardMode setter runs.
        /// </summary>
        private int m_nCardMode = 1;
        public int CardMode
        {
            get
            {
                return m_nCardMode;
            }
            set
            {
                m_nCardMode = value;
                // A value of 0 shows only the front layout, and any other value, such as 1 or 2,
                // shows only the back layout.
                if(value == 0)
                {
                    LayoutRoot_Front.IsVisible = true;
                    LayoutRoot.IsVisible = false;
                }
                else
                {
                    LayoutRoot_Front.IsVisible = false;
                    LayoutRoot.IsVisible = true;
                }
            }
        }


        public ContentCardControl()
        {
            try
            {
                InitializeComponent();

                this.PropertyChanged += ContentCardControl_PropertyChanged;
                this.SizeChanged += ContentCardControl_SizeChanged;

                // In VBTA mode, column 1 of each image grid is widened by half, so a width of 40
                // becomes 60. The single-argument GridLength constructor makes the new width
                // absolute, whatever unit the column had before.
                if (App.DataProvider.IsVBTA)
                {
                    aImgTargetGrid.ColumnDefinitions[1].Width = new GridLength(aImgTargetGrid.ColumnDefinitions[1].Width.Value * 1.5);
                    aImgSourceGrid.ColumnDefinitions[1].Width = new GridLength(aImgSourceGrid.ColumnDefinitions[1].Width.Value * 1.5);
                    aImgSource_FrontGrid.ColumnDefinitions[1].Width = new GridLength(aImgSource_FrontGrid.ColumnDefinitions[1].Width.Value * 1.5);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }


        /// <summary>
        /// Runs on the finalizer thread, so removing the event subscribers is posted to the main
        /// thread. The catch-all means that a failure at any step, such as casting Parent, silently
        /// skips every step after it.
        /// </summary>
        ~ContentCardControl()
        {
            try
            {
                this.UnapplyBindings();
                this.SizeChanged -= ContentCardControl_SizeChanged;
                ((View)this.Parent).SizeChanged -= ContentCardControl_ParentSizeChanged;
                if(aPicCtrl != null)
                {
                    aPicCtrl.PictureCaptureControlDone -= APicCtrl_PictureCaptureControlDone;
                }
                Device.BeginInvokeOnMainThread(() => 
                {
                    try
                    {
                        if(MyTouchActionEventHandler != null)
                        {
                            // GetInvocationList returns an array snapshot, so removing delegates
                            // inside the loop does not disturb the iteration.
                            foreach(var aDelegate in MyTouchActionEventHandler.GetInvocationList())
                            {
                                MyTouchActionEventHandler -= (TouchActionEventHandler)aDelegate;
                            }
                            MyTouchActionEventHandler = null;
                        }
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }
        }


        /// <summary>
        /// Reacts only to the first Parent change. It then unsubscribes itself, so the parent's
        /// SizeChanged hook is added only once.
        /// </summary>
        private void ContentCardControl_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "Parent")
                {
                    this.PropertyChanged -= ContentCardControl_PropertyChanged;
                    if (aPicCtrl != null)
                    {
                        // If the picture control already exists, it is sized to the new parent at
                        // once and does not wait for a resize.
                        aPicCtrl.HeightRequest = ((View)this.Parent).Height;
                    }
                    ((View)this.Parent).SizeChanged += ContentCardControl_ParentSizeChanged;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Keeps the picture control as tall as the view that raised SizeChanged, which is the
        /// parent hooked above.
        /// </summary>
        private void ContentCardControl_ParentSizeChanged(object sender, EventArgs e)
        {
            if (aPicCtrl != null)
            {
                aPicCtrl.HeightRequest = ((View)sender).Height;
            }
        }

        private void ContentCardControl_SizeChanged(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// Creates the picture control once; later calls do nothing. It takes the parent's current
        /// height and is added as a child of this grid.
        /// </summary>
        void CreatePictureCaptureControl()
        {
            try
            {
                if(aPicCtrl == null)
                {
                    aPicCtrl = new PictureCaptureControl();
                    aPicCtrl.PictureCaptureControlDone += APicCtrl_PictureCaptureControlDone;
                    aPicCtrl.HeightRequest = ((View)this.Parent).Height;
                    this.Children.Add(aPicCtrl);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }



        



        /// <summary>
        /// Builds the card's data from the item ID. If the ID is unknown, nothing changes. Any
        /// parse or lookup failure is reported through App.HandleError, and the card is then left
        /// unfilled.
        /// </summary>
        public void Initialize(string sID)
        {
            try
            {
                m_sItemID = sID;
                CDictListObj aData = new CDictListObj();
                CProductItemsListObj major = null;
                // Dictionary cards read the product data for the dictionary's current language
                // index, and other cards read the main product data.
                if (IsDict)
                {
                    major = App.DataProvider.GetProductData(App.DataProvider.DictLogicData.LangIndex).GetItemByID(sID);
                }
                else
                {
                    major = App.DataProvider.ProductData.GetItemByID(sID);
                }
                if (major != null)
                {
                    CProductDatapoolItem minor = null;
                    CProductDatapoolItem T;
                    // Outside VBTA mode, the word fields hold data pool indices as strings. For
                    // example, "42" selects DataPool[42], and a non-numeric value makes int.Parse
                    // throw.
                    if (!App.DataProvider.IsVBTA)
                    {
                        minor = App.DataProvider.DataPool[int.Parse(major.m_Source.sWord.sWordOrStimulus)];
                        // Only the first correct answer is used as the target.
                        T = App.DataProvider.DataPool[int.Parse(major.m_Target.m_CorrectAnswers[0].sWordOrStimulus)];
                    }
                    else
                    {
                        minor = MakeDPItem(major.m_Source.sWord);
                        T = MakeDPItem(major.m_Target.m_CorrectAnswers[0]);
                    }
                    aData.ID = sID;
                    aData.AudioSource = minor.sAudio;
                    // If the target has no audio, the source audio is used, so a target without
                    // audio still gets something to play.
                    aData.Audio = T.sAudio;
                    if (string.IsNullOrEmpty(aData.Audio))
                    {
                        aData.Audio = minor.sAudio;
                    }
                    aData.TranslationPlain = T.sText;
                    aData.PhoneticT = T.sPhon;
                    aData.WordPlain = minor.sText;
                    aData.PhoneticS = minor.sPhon;
                    // The context sentence comes from the first extended info entry. In VBTA mode
                    // it is taken even when that entry's text is empty.
                    if ((major.m_Source.m_ExtentedInfo != null) && (major.m_Source.m_ExtentedInfo.Count > 0))
                    {
                        if (!string.IsNullOrEmpty(major.m_Source.m_ExtentedInfo[0].sWordOrStimulus) || App.DataProvider.IsVBTA)
                        {
                            CProductDatapoolItem kontext = null;
                            if (!App.DataProvider.IsVBTA)
                            {
                                kontext = App.DataProvider.DataPool[int.Parse(major.m_Source.m_ExtentedInfo[0].sWordOrStimulus)];
                            }
                            else
                            {
                                kontext = MakeDPItem(major.m_Source.m_ExtentedInfo[0]);
                            }
                            aData.Kontextsatz_Text = kontext.sText;
                        }
                    }
                    // Each image falls back to the other one. For example, if only the target has
                    // a picture, both ImageSource and ImageTarget end up with that picture.
                    aData.ImageSource = minor.sPicture;
                    aData.ImageTarget = T.sPicture;
                    if (string.IsNullOrEmpty(aData.ImageSource))
                    {
                        aData.ImageSource = T.sPicture;
                    }
                    if (string.IsNullOrEmpty(aData.ImageTarget))
                    {
                        aData.ImageTarget = minor.sPicture;
                    }
                    // Only applies to packages whose product version is "0.7" and when both image
                    // paths are still empty. If the zip contains an entry at the picture path plus
                    // "<ID>.jpg", for example "123.jpg" for ID "123", that entry is used for both
                    // images.
                    if ((App.DataProvider.PackageMetaData.PackageMetaData.sProductVersion == "0.7") && (string.IsNullOrEmpty(aData.ImageSource) && (string.IsNullOrEmpty(aData.ImageTarget) && (App.DPFF.ReadZipStream(global::System.IO.Path.Combine(App.DataProvider.PackageMetaData.PackageMetaData.sPicturePath, aData.ID + ".jpg"), true) != null))))
                    {
                        aData.ImageSource = global::System.IO.Path.Combine(App.DataProvider.PackageMetaData.PackageMetaData.sPicturePath, aData.ID + ".jpg");
                        aData.ImageTarget = aData.ImageSource;
                    }
                    if (!App.DataProvider.IsVBTA)
                    {
                        // The location starts with the display text of the first occurrence's
                        // unit. Unless the second level is "none", it adds ", " and the page text,
                        // or the paragraph text when there is no page. For example, "U1" with page
                        // text "p. 5" gives "U1, p. 5".
                        this.LocationString = App.DataProvider.DataPool[int.Parse(major.m_Occurences[0].m_Unit.sDisplay)].sText;
                        if (App.DataProvider.ProductData.MetaData.sSecondLevel != "none")
                        {
                            if (major.m_Occurences[0].m_Page != null)
                            {
                                this.LocationString = this.LocationString + ", " + App.DataProvider.DataPool[int.Parse(major.m_Occurences[0].m_Page.sDisplay)].sText;
                            }
                            else
                            {
                                this.LocationString = this.LocationString + ", " + App.DataProvider.DataPool[int.Parse(major.m_Occurences[0].m_Paragraph.sDisplay)].sText;
                            }
                        }
                    }
                    else
                    {
                        this.LocationString = "";
                    }
                    Initialize(aData);
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            // Copies a word object's fields into a new data pool item, so the VBTA path and the
            // data pool path give the same fields to the code that follows.
            CProductDatapoolItem MakeDPItem(CProductItemWordObject aIn)
            {
                CProductDatapoolItem aDPItem = new CProductDatapoolItem();
                aDPItem.sAudio = aIn.sAudio;
                aDPItem.sBaseEntry = aIn.sBaseEntry;
                aDPItem.sInfinitiveID = aIn.sInfinitiveID;
                aDPItem.sPhon = aIn.sPhon;
                aDPItem.sPicture = aIn.sPicture;
                aDPItem.sSearchKey = aIn.sSearchKey;
                aDPItem.sSortKey = aIn.sSortKey;
                aDPItem.sText = aIn.sText;
                return aDPItem;
            }
        }

        /// <summary>
        /// Fills both layouts from the given data. A null argument is ignored and leaves the
        /// previous content and m_Data unchanged.
        /// </summary>
        public void Initialize(CDictListObj aData)
        {
            try
            {
                if (aData != null)
                {
                    m_Data = aData;
                    aTextTarget.Text = aData.TranslationPlain;
                    aPhoneticTarget.Text = aData.PhoneticT;
                    aPhoneticTarget.IsVisible = aData.PhoneticT_Visibility;
                    // A user picture saved as "<ID>_target.png" in the current picture path takes
                    // precedence over the package image. MySource receives only the file name, not
                    // the full path. The button shows the edit icon when a picture exists and the
                    // add icon when none does.
                    if (App.DPFF.ExistsIsolatedStorageFile(App.DPFF.GetCurrentPicPath() + aData.ID + "_target" + ".png"))
                    {
                        aImgTarget.IsVisible = true;
                        aImgTarget.MySource = aData.ID + "_target" + ".png";
                        aBtnImgTarget.SourceImageUp = (string)App.Current.Resources["VTA_Main_IconImageEdit"];
                    }
                    else if (!string.IsNullOrEmpty(aData.ImageTarget))
                    {
                        aImgTarget.IsVisible = true;
                        aImgTarget.MySource = aData.ImageTarget;
                        aBtnImgTarget.SourceImageUp = (string)App.Current.Resources["VTA_Main_IconImageEdit"];
                    }
                    else
                    {
                        aImgTarget.IsVisible = false;
                        aBtnImgTarget.SourceImageUp = (string)App.Current.Resources["VTA_Main_IconImageAdd"];
                        ((Grid)aImgTarget.Parent).HeightRequest = -1;
                    }

                    aBtnImgTarget.TintColor = App.DataProvider.ProductColor;
                    aImgTargetGrid.IsVisible = aImgTarget.IsVisible;

                    if (!string.IsNullOrEmpty(aData.WordPlain.ToString()))
                    {
                        aTextSource.IsVisible = true;

                        aTextSource_Front.IsVisible = true;

                        aTextSource.Text = aData.WordPlain;
                        aTextSource_Front.Text = aData.WordPlain;
                    }
                    else
                    {
                        aTextSource.IsVisible = false;

                        aTextSource_Front.IsVisible = false;
                    }

                    if (!string.IsNullOrEmpty(aData.PhoneticS))
                    {
                        aPhoneticSource.Text = aData.PhoneticS;
                        aPhoneticSource.IsVisible = aData.PhoneticS_Visibility;
                    }
                    else
                    {
                        aPhoneticSource.IsVisible = false;
                    }

                    // A user source picture is shown on both the back and the front layouts.
                    if (App.DPFF.ExistsIsolatedStorageFile(App.DPFF.GetCurrentPicPath() + aData.ID + "_source" + ".png"))
                    {
                        aImgSource.IsVisible = true;
                        aImgSource.MySource = aData.ID + "_source" + ".png";
                        aBtnImgSource.SourceImageUp = (string)App.Current.Resources["VTA_Main_IconImageEdit"];

                        aImgSource_Front.IsVisible = true;
                        aImgSource_Front.MySource = aData.ID + "_source" + ".png";
                        aBtnImgSource_Front.SourceImageUp = (string)App.Current.Resources["VTA_Main_IconImageEdit"];
                    }
                    else if (!string.IsNullOrEmpty(aData.ImageSource))
                    {
                        // On the back, the package source image is shown only when it differs from
                        // the target image, so the same picture does not appear twice. The front
                        // shows the source image in both cases.
                        if (aData.ImageSource != aData.ImageTarget)
                        {
                            aImgSource.IsVisible = true;
                            aImgSource.MySource = aData.ImageSource;
                            aBtnImgSource.SourceImageUp = (string)App.Current.Resources["VTA_Main_IconImageEdit"];
                        }

                        aImgSource_Front.IsVisible = true;
                        aImgSource_Front.MySource = aData.ImageSource;
                        aBtnImgSource_Front.SourceImageUp = (string)App.Current.Resources["VTA_Main_IconImageEdit"];
                    }
                    else
                    {
                        aImgSource.IsVisible = false;
                        aBtnImgSource.SourceImageUp = (string)App.Current.Resources["VTA_Main_IconImageAdd"];
                        ((Grid)aImgSource.Parent).HeightRequest = -1;

                        aImgSource_Front.IsVisible = false;
                        aBtnImgSource_Front.SourceImageUp = (string)App.Current.Resources["VTA_Main_IconImageAdd"];
                        ((Grid)aImgSource_Front.Parent).HeightRequest = -1;
                    }

                    aBtnImgSource.TintColor = App.DataProvider.ProductColor;
                    // The grid's visibility is copied before the next line hides aImgSource, so
                    // the grid keeps the visibility computed above.
                    aImgSourceGrid.IsVisible = aImgSource.IsVisible;

                    aImgSource_FrontGrid.IsVisible = aImgSource_Front.IsVisible;

                    // From here on aImgSource is always hidden, so the separator check below
                    // depends only on the source text and the source phonetic.
                    aImgSource.IsVisible = false;

                    // When the package sets "1", the add and edit picture buttons are hidden on
                    // the back and the front. Their icons have still been set above.
                    if (App.DataProvider.PackageMetaData.PackageMetaData.sAddPictureOff == "1")
                    {
                        aBtnImgSource.IsVisible = false;
                        aBtnImgTarget.IsVisible = false;

                        aBtnImgSource_Front.IsVisible = false;
                    }

                    aBtnContext.TintColor = App.DataProvider.ProductColor;
                    // The context button appears only when there is context text. The visible
                    // label and the Fake label get the same text.
                    aBtnContext.IsVisible = !string.IsNullOrEmpty(aData.Kontextsatz_Text);
                    if (aBtnContext.IsVisible)
                    {
                        aContextInfoText.Text = aData.Kontextsatz_Text;
                        aContextInfoTextFake.Text = aData.Kontextsatz_Text;
                    }

                    aBtnAudio.TintColor = App.DataProvider.ProductColor;
                    // The back audio button is shown if there is an audio file or text-to-speech
                    // is available. The front button is shown only for an actual source audio
                    // file.
                    aBtnAudio.IsVisible = (!string.IsNullOrEmpty(aData.Audio) || App.TTS.IsTTSAvailable());

                    aBtnAudio_Front.TintColor = App.DataProvider.ProductColor;
                    aBtnAudio_Front.IsVisible = (!string.IsNullOrEmpty(aData.AudioSource));


                    // The front button grid contains only the audio button's visibility state, so
                    // it hides together with that button.
                    aButtonGrid_Front.IsVisible = aBtnAudio_Front.IsVisible;


                    if (!aTextSource.IsVisible && !aPhoneticSource.IsVisible && !aImgSource.IsVisible)
                    {
                        aSeperator.IsVisible = false;
                    }
                    else
                    {
                        aSeperator.IsVisible = true;
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }




        /// <summary>
        /// Returns true when it closed a visible picture control, so the caller can treat the back
        /// action as handled; otherwise it returns false. It requires the parent to be a
        /// ScrollView, and any other parent makes the cast throw, which ends in false.
        /// </summary>
        public bool BackAction()
        {
            try
            {
                if ((aPicCtrl != null) && (aPicCtrl.IsVisible))
                {
                    ((ScrollView)this.Parent).InputTransparent = false;
                    LayoutRoot.InputTransparent = false;
                    LayoutRoot.TranslationX = 0;
                    LayoutRoot.Opacity = 1;
                    
                    LayoutRoot_Front.InputTransparent = false;
                    LayoutRoot_Front.TranslationX = 0;
                    LayoutRoot_Front.Opacity = 1;
                    // Hides the picture control after both layouts are restored to their resting
                    // position, opacity and input.
                    aPicCtrl.Show(false, "", "");
                    return true;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return false;
        }


        private async void aBtn_ButtonStateControlClicked(object sender)
        {
            try
            {
                // Forwards the button's state-control click to aBtn_Clicked with empty event
                // arguments.
                aBtn_Clicked(sender, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }


        /// <summary>
        /// Called when the picture control finishes. It re-enables input on the parent and on both
        /// layouts, then rebuilds the card so that a newly saved "&lt;ID&gt;_source.png" or
        /// "&lt;ID&gt;_target.png" is found by the storage checks.
        /// </summary>
        private void APicCtrl_PictureCaptureControlDone()
        {
            try
            {
                ((ScrollView)this.Parent).InputTransparent = false;
                LayoutRoot.InputTransparent = false;
                LayoutRoot_Front.InputTransparent = false;

                this.Initialize(m_Data);

                // Opacity and translation are reset after the rebuild, so the card reappears
                // already showing the refreshed images.
                LayoutRoot.Opacity = 1;
                LayoutRoot.TranslationX = 0;

                LayoutRoot_Front.Opacity = 1;
                LayoutRoot_Front.TranslationX = 0;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }


        /// <summary>
        /// Locks the image's parent grid to the image's rendered height. Heights of 10 or below,
        /// such as -1 before layout or 0, are ignored, and the grid keeps its previous height
        /// request.
        /// </summary>
        private void aImg_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                Image img = (Image)sender;

                if(img.Height > 10)
                {
                    ((Grid)img.Parent).HeightRequest = img.Height;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        private void aBtnImg_SizeChanged(object sender, EventArgs e)
        {
        }
    }
}
