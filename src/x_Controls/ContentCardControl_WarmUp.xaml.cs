/*
 * Shows one vocabulary entry as a card with a front layout (source word, translation, phonetics,
 * pictures) and a back layout (translation and context sentence), plus audio buttons that play a
 * recording or fall back to text-to-speech. Initialize(string) looks up the entry by ID, fills a
 * CDictListObj with text, audio and pictures, and hands it to Initialize(CDictListObj). That
 * method fills the controls and stores the data in m_Data, which PlayAudio, the button handler and
 * the picture-capture callback read later. Once Parent is set, the parent's size changes are
 * tracked so an optional picture-capture overlay can match the parent's height.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ValleviaShadowEffect;
using SkiaSharp.Views.Forms;
using TouchTracking;
using VTA;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA_UserControl
{
	public partial class ContentCardControl_WarmUp : CMyGrid
	{
		#region Variablen

		/// <summary>
		/// -1 or lower means no minimum height; see MinCardHeight.
		/// </summary>
		double m_dblMinCardHeight = -1;
		/// <summary>
		/// 0 selects the front layout and any other value the back layout. Layout visibility only
		/// changes when CardMode is assigned, not from this initial value.
		/// </summary>
		int m_nCardMode = 1;
		string m_sItemID = "";
		/// <summary>
		/// Entry currently shown; written by Initialize(CDictListObj), read by PlayAudio and the
		/// audio button handler, and replayed after picture capture.
		/// </summary>
		CDictListObj m_Data = null;
		/// <summary>
		/// Created at most once by CreatePictureCaptureControl and kept as tall as the parent.
		/// </summary>
		PictureCaptureControl aPicCtrl;
		ShadowEffect m_ShadowEffect;
		public CurrentExecMode CurrentExecMode { get; set; }

		/// <summary>
		/// Recomputed on every Initialize(CDictListObj); true only when the context sentence is
		/// non-empty.
		/// </summary>
		public bool HasContext { get; set; }

		/// <summary>
		/// Values above -1 show both minimum-size holders at that height; lower values hide them
		/// but still pass the value on as HeightRequest.
		/// </summary>
		public double MinCardHeight
		{
			get => m_dblMinCardHeight;
			set
			{
				m_dblMinCardHeight = value;

				if (value > -1)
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
		/// Exactly one of the two layouts is visible after assignment: LayoutRoot_Front for 0,
		/// LayoutRoot for anything else.
		/// </summary>
		public int CardMode
		{
			get => m_nCardMode; set
			{
				m_nCardMode = value;

				if (value == 0)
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

		#endregion

		#region Ereignisse

		/// <summary>
		/// In IsVBTA mode the second column of each of the three image grids is rebuilt from its
		/// numeric value times 1.5, e.g. a value of 40 becomes 60. The new GridLength is built from
		/// the number alone.
		/// </summary>
		public ContentCardControl_WarmUp()
		{
			try
			{
				InitializeComponent();

				PropertyChanged += ContentCardControl_PropertyChanged;
				SizeChanged += ContentCardControl_SizeChanged;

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
		/// Detaches the size, parent and picture-capture handlers and clears the bindings; every
		/// exception here is swallowed.
		/// </summary>
		~ContentCardControl_WarmUp()
		{
			try
			{
				UnapplyBindings();
				SizeChanged -= ContentCardControl_SizeChanged;

				((VisualElement)Parent).SizeChanged -= ContentCardControl_ParentSizeChanged;

				if (aPicCtrl != null) aPicCtrl.PictureCaptureControlDone -= APicCtrl_PictureCaptureControlDone;

				// Touch subscribers are removed on the main thread, one delegate at a time from
				// the invocation list, and the event is then set to null.
				Device.BeginInvokeOnMainThread(() =>
				{
					try
					{
						if (MyTouchActionEventHandler != null)
						{
							foreach (Delegate subscriber in MyTouchActionEventHandler.GetInvocationList())
							{
								MyTouchActionEventHandler -= (TouchActionEventHandler)subscriber;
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


		#endregion

		#region private Methoden

		/// <summary>
		/// Reacts only to the first "Parent" change: the handler removes itself, copies the
		/// parent's height to the picture control and subscribes to the parent's size changes. This
		/// assumes Parent is a VisualElement.
		/// </summary>
		private void ContentCardControl_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			try
			{
				if (e.PropertyName == "Parent")
				{
					PropertyChanged -= ContentCardControl_PropertyChanged;

					if (aPicCtrl != null) aPicCtrl.HeightRequest = ((VisualElement)Parent).Height;

					((VisualElement)Parent).SizeChanged += ContentCardControl_ParentSizeChanged;
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// Keeps the picture-capture overlay exactly as tall as the parent after each resize.
		/// </summary>
		private void ContentCardControl_ParentSizeChanged(object sender, EventArgs e)
		{
			if (aPicCtrl != null)
			{
				aPicCtrl.HeightRequest = ((VisualElement)sender).Height;
			}
		}

		private void ContentCardControl_SizeChanged(object sender, EventArgs e)
		{
		}


		/// <summary>
		/// Creates the overlay only once and adds it to the grid's children; Parent must already be
		/// set, because its height sizes the overlay.
		/// </summary>
		private void CreatePictureCaptureControl()
		{
			try
			{
				if (aPicCtrl == null)
				{
					aPicCtrl = new PictureCaptureControl();
					aPicCtrl.PictureCaptureControlDone += APicCtrl_PictureCaptureControlDone;

					aPicCtrl.HeightRequest = ((VisualElement)Parent).Height;

					Children.Add(aPicCtrl);
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}

		}

		/// <summary>
		/// Builds the card data for an item ID; if GetItemByID returns null, nothing is changed
		/// except m_sItemID. Only the first correct answer is used as the target.
		/// </summary>
		public void Initialize(string sID)
		{
			// Copies the eight word fields into a datapool item so the VBTA path can use the same
			// code as DataPool lookups.
			CProductDatapoolItem MakeDPItem(CProductItemWordObject aIn)
			{
				var aRef = new CProductDatapoolItem();

				aRef.sAudio = aIn.sAudio;
				aRef.sBaseEntry = aIn.sBaseEntry;
				aRef.sInfinitiveID = aIn.sInfinitiveID;
				aRef.sPhon = aIn.sPhon;
				aRef.sPicture = aIn.sPicture;
				aRef.sSearchKey = aIn.sSearchKey;
				aRef.sSortKey = aIn.sSortKey;
				aRef.sText = aIn.sText;

				return aRef;
			}

			try
			{
				m_sItemID = sID;

				var aData = new CDictListObj();

				var aRef = App.DataProvider.ProductData.GetItemByID(sID);



				if (aRef != null)
				{
					CProductDatapoolItem aReference1 = null;
					CProductDatapoolItem aReference2 = null;

					if (!App.DataProvider.IsVBTA)
					{
						// Outside VBTA mode, sWordOrStimulus holds a number that is parsed and
						// used as an index into DataPool.
						aReference1 = App.DataProvider.DataPool[int.Parse(aRef.m_Source.sWord.sWordOrStimulus)];
						aReference2 = App.DataProvider.DataPool[int.Parse(aRef.m_Target.m_CorrectAnswers[0].sWordOrStimulus)];
					}
					else
					{
						aReference1 = MakeDPItem(aRef.m_Source.sWord);
						aReference2 = MakeDPItem(aRef.m_Target.m_CorrectAnswers[0]);
					}

					aData.ID = sID;
					aData.AudioSource = aReference1.sAudio;
					aData.Audio = aReference2.sAudio;

					// When the target has no recording, the source recording is used for the
					// target audio as well.
					if (String.IsNullOrEmpty(aData.Audio))
						aData.Audio = aReference1.sAudio;


					aData.TranslationPlain = aReference2.sText;
					aData.PhoneticT = aReference2.sPhon;

					aData.WordPlain = aReference1.sText;
					aData.PhoneticS = aReference1.sPhon;

					// The context sentence comes only from the first extended-info entry and only
					// when its text is non-empty.
					if (aRef.m_Source.m_ExtentedInfo != null && aRef.m_Source.m_ExtentedInfo.Count > 0)
					{
						if (!String.IsNullOrEmpty(aRef.m_Source.m_ExtentedInfo[0].sWordOrStimulus))
						{
							CProductDatapoolItem aReference3 = null;

							if (!App.DataProvider.IsVBTA)
							{
								aReference3 = App.DataProvider.DataPool[int.Parse(aRef.m_Source.m_ExtentedInfo[0].sWordOrStimulus)];
							}
							else
							{
								aReference3 = MakeDPItem(aRef.m_Source.m_ExtentedInfo[0]);
							}

							aData.Kontextsatz_Text = aReference3.sText;
						}
					}

					// Each side falls back to the other's picture, e.g. source "a.jpg" and target
					// empty give "a.jpg" on both sides.
					aData.ImageSource = aReference1.sPicture;
					aData.ImageTarget = aReference2.sPicture;

					if (String.IsNullOrEmpty(aData.ImageSource))
						aData.ImageSource = aReference2.sPicture;

					if (String.IsNullOrEmpty(aData.ImageTarget))
						aData.ImageTarget = aReference1.sPicture;

					// For product version "0.7" with no picture on either side, a picture named
					// after the ID is tried in the zip, e.g. ID "123" gives sPicturePath/123.jpg.
					// It is used for both sides only if ReadZipStream returns non-null.
					if (App.DataProvider.PackageMetaData.PackageMetaData.sProductVersion == "0.7" &&
							String.IsNullOrEmpty(aData.ImageSource) && String.IsNullOrEmpty(aData.ImageTarget) &&
							App.DPFF.ReadZipStream(Path.Combine(App.DataProvider.PackageMetaData.PackageMetaData.sPicturePath, aData.ID + ".jpg"), true) != null)
					{
						aData.ImageSource = Path.Combine(App.DataProvider.PackageMetaData.PackageMetaData.sPicturePath, aData.ID + ".jpg");
						aData.ImageTarget = aData.ImageSource;
					}

					Initialize(aData);
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// Null data is ignored and m_Data keeps its old value. The front shows word and
		/// translation; the back shows the translation in aTextSource and the context sentence in
		/// aTextTarget.
		/// </summary>
		public void Initialize(CDictListObj aData)
		{
			try
			{
				if (aData != null)
				{
					m_Data = aData;

					aTextSource_Front.IsVisible = true;
					aTextSource_Front.Text = aData.WordPlain;

					aTextSource.IsVisible = true;
					aTextSource.Text = aData.TranslationPlain;

					aTextTarget_Front.IsVisible = true;
					aTextTarget_Front.Text = aData.TranslationPlain;

					aTextTarget.IsVisible = true;

					HasContext = false;
					if (!String.IsNullOrEmpty(aData.Kontextsatz_Text))
					{
						aTextTarget.Text = aData.Kontextsatz_Text;
						HasContext = true;
					}

					// A phonetic label is shown only when its text is non-empty and the matching
					// visibility flag in the data is true.
					if (!String.IsNullOrEmpty(aData.PhoneticS))
					{
						aPhoneticSource_Front.Text = aData.PhoneticS;
						aPhoneticSource_Front.IsVisible = aData.PhoneticS_Visibility;
					}
					else
					{
						aPhoneticSource_Front.IsVisible = false;
					}

					if (!String.IsNullOrEmpty(aData.PhoneticT))
					{
						aPhoneticTarget_Front.Text = aData.PhoneticT;
						aPhoneticTarget_Front.IsVisible = aData.PhoneticT_Visibility;
					}
					else
					{
						aPhoneticTarget_Front.IsVisible = false;
					}

					// The back's source label holds the translation, so it gets the target
					// phonetic.
					if (!String.IsNullOrEmpty(aData.PhoneticT))
					{
						aPhoneticSource.Text = aData.PhoneticT;
						aPhoneticSource.IsVisible = aData.PhoneticT_Visibility;
					}
					else
					{
						aPhoneticSource.IsVisible = false;
					}

					aPhoneticTarget.IsVisible = false;

					if (!String.IsNullOrEmpty(aData.ImageSource))
					{
						aImgSource_Front.IsVisible = true;
						aImgSource_Front.MySource = aData.ImageSource;
						aImgSource.IsVisible = true;
						aImgSource.MySource = aData.ImageSource;
					}
					else
					{
						aImgSource_Front.IsVisible = false;
						aImgSource.IsVisible = false;
					}

					if (!String.IsNullOrEmpty(aData.ImageTarget))
					{
						aImgTarget_Front.IsVisible = true;
						aImgTarget_Front.MySource = aData.ImageTarget;
					}
					else
					{
						aImgTarget_Front.IsVisible = false;
					}

					aImgTarget_Front.IsVisible = false;

					if (!String.IsNullOrEmpty(aData.ImageTarget))
					{
						aImgTarget.IsVisible = true;
						aImgTarget.MySource = aData.ImageTarget;
					}
					else
					{
						aImgTarget.IsVisible = false;
					}

					aImgTarget.IsVisible = false;

					// Both audio buttons use the product colour and appear when the entry has a
					// recording or text-to-speech is available.
					aBtnAudio.TintColor = App.DataProvider.ProductColor;
					aBtnAudio.IsVisible = !string.IsNullOrEmpty(aData.Audio) || App.TTS.IsTTSAvailable();
					aBtnAudio_Front.TintColor = App.DataProvider.ProductColor;
					aBtnAudio_Front.IsVisible = !string.IsNullOrEmpty(aData.Audio) || App.TTS.IsTTSAvailable();
					aSeperator.IsVisible = true;
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// Returns true when a visible picture-capture overlay was closed and both layouts were
		/// made interactive, fully opaque and unshifted again. Otherwise it returns false. Parent
		/// must be a ScrollView here.
		/// </summary>
		public bool BackAction()
		{
			try
			{
				if (aPicCtrl != null && aPicCtrl.IsVisible)
				{
					((ScrollView)Parent).InputTransparent = false;
					LayoutRoot.InputTransparent = false;
					LayoutRoot.TranslationX = 0;
					LayoutRoot.Opacity = 1;

					LayoutRoot_Front.InputTransparent = false;
					LayoutRoot_Front.TranslationX = 0;
					LayoutRoot_Front.Opacity = 1;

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

		/// <summary>
		/// Mode comes from the button's CommandParameter parsed as int; for a sender that is not a
		/// Button, the front audio button gives 1 and anything else gives 2.
		/// </summary>
		private async void aBtn_ButtonStateControlClicked(object sender)
		{
			try
			{
				if (m_Data != null)
				{
					if ((sender as Button)?.StyleId == "btnAudio" || !String.IsNullOrEmpty(m_Data.Audio) || App.TTS.IsTTSAvailable())
					{
						PlayAudio((sender as Button)?.CommandParameter.ToString().ToInt() ?? (sender == aBtnAudio_Front ? 1 : 2));
					}
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// After capture, Initialize(m_Data) is run again before the layouts are restored, which
		/// refreshes the card's content.
		/// </summary>
		private void APicCtrl_PictureCaptureControlDone()
		{
			try
			{
				((ScrollView)Parent).InputTransparent = false;
				LayoutRoot.InputTransparent = false;
				LayoutRoot_Front.InputTransparent = false;

				Initialize(m_Data);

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

		#region PictureEvents

		/// <summary>
		/// Copies the image's height to its parent grid; heights of 10 or less, such as 0 or -1
		/// before layout, are ignored.
		/// </summary>
		private void aImg_SizeChanged(object sender, EventArgs e)
		{
			try
			{
				var aImg = (Image)sender;

				if (aImg.Height > 10)
				{
					((Grid)aImg.Parent).HeightRequest = aImg.Height;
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

		#endregion

		/// <summary>
		/// Does nothing when the product settings exist and have audio turned off. Mode 1 prefers
		/// the source recording, 2 uses only the target, 3 plays source then target.
		/// </summary>
		public void PlayAudio(int nMode)
		{
			try
			{
				if (App.DataProvider.UserData.ProductSettingsData != null && !App.DataProvider.UserData.ProductSettingsData.bExecAudioOn)
					return;

				if (m_Data != null)
				{
					#region Mode 1 = Source (sonst Target), 2 = nur Target, 3 = Source + Target

					if (nMode == 1)
					{
						if (!String.IsNullOrEmpty(m_Data.AudioSource))
						{
							App.DataProvider.PlayAudio(m_Data.AudioSource, DataProviderPlayAudioFlags.FromZip, m_Data.WordPlain);
						}
						else if (!String.IsNullOrEmpty(m_Data.Audio))
						{
							App.DataProvider.PlayAudio(m_Data.Audio, DataProviderPlayAudioFlags.FromZip, m_Data.TranslationPlain);
						}
						else if (App.DataProvider.CurrentLangTargetID.ToLower() == App.DataProvider.PackageMetaData.PackageMetaData.sPrimaryTargetLocale.ToLower())
						{
							App.TTS.Speak(m_Data.TranslationPlain, App.DataProvider.UserData.ProductSettingsData.TTSVoice);
						}
						else
						{
							App.TTS.Speak(m_Data.WordPlain, App.DataProvider.UserData.ProductSettingsData.TTSVoice);
						}
					}
					else if (nMode == 2)
					{
						if (!String.IsNullOrEmpty(m_Data.Audio))
						{
							App.DataProvider.PlayAudio(m_Data.Audio, DataProviderPlayAudioFlags.FromZip, m_Data.TranslationPlain);
						}
						else if (App.DataProvider.CurrentLangTargetID.ToLower() == App.DataProvider.PackageMetaData.PackageMetaData.sPrimaryTargetLocale.ToLower())
						{
							App.TTS.Speak(m_Data.TranslationPlain, App.DataProvider.UserData.ProductSettingsData.TTSVoice);
						}
						else
						{
							App.TTS.Speak(m_Data.WordPlain, App.DataProvider.UserData.ProductSettingsData.TTSVoice);
						}


					}
					else if (nMode == 3)
					{
						if (!String.IsNullOrEmpty(m_Data.AudioSource))
						{
							App.DataProvider.PlayAudio(m_Data.AudioSource, DataProviderPlayAudioFlags.FromZip, m_Data.WordPlain);

							// Polls every 50 ms, blocking the calling thread, so the target audio
							// starts only after the source recording ends.
							while (App.DataProvider.IsAudioPlaying())
							{
								Task.Delay(50).Wait();
							}
						}

						if (!String.IsNullOrEmpty(m_Data.Audio))
						{
							App.DataProvider.PlayAudio(m_Data.Audio, DataProviderPlayAudioFlags.FromZip, m_Data.TranslationPlain);
						}
						else if (App.DataProvider.CurrentLangTargetID.ToLower() == App.DataProvider.PackageMetaData.PackageMetaData.sPrimaryTargetLocale.ToLower())
						{
							App.TTS.Speak(m_Data.TranslationPlain, App.DataProvider.UserData.ProductSettingsData.TTSVoice);
						}
						else
						{
							App.TTS.Speak(m_Data.WordPlain, App.DataProvider.UserData.ProductSettingsData.TTSVoice);
						}
					}

					#endregion

				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}


		#endregion

		public event TouchActionEventHandler MyTouchActionEventHandler;

		/// <summary>
		/// Forwards touch events unchanged to whoever subscribed to MyTouchActionEventHandler.
		/// </summary>
		public void TouchEffect_TouchAction(object sender, TouchActionEventArgs args, TouchActionButtonType button)
		{
			try
			{
				MyTouchActionEventHandler?.Invoke(sender, args, button);
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// Makes the first child as tall as the grid is wide, e.g. width 120 gives height 120.
		/// </summary>
		private void Grid_LayoutChanged(object sender, EventArgs e)
		{
			try
			{
				var aGrid = (Grid)sender;
				aGrid.Children[0].HeightRequest = aGrid.Width;
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

	}
}
