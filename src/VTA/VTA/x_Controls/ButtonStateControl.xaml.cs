/*
 * Builds a touch-driven button out of a framed grid that holds, each created only when first
 * needed, a label, a main image, an icon and a progress bar. Touch actions are mapped by
 * TouchEffect_TouchAction onto three visual states (0 normal, 1 over, 2 down), and HandleState
 * then recolors the background, text, frame and icon, swaps the image source, and raises the click
 * and pressed-state events. Setters call CheckTheText, CheckTheObject, CheckTheIcon or CheckBar to
 * create their child view, and these insert children at grid indices that keep the order bar,
 * image, text, icon. Timers registered on App under ids 3 and 898989 drive blinking and bar
 * animation, and OnTimerTick also handles ids 1 and 2. CleanUp removes every one of these ids,
 * detaches handlers and clears the grid, and the finalizer calls it. ButtonType loads a preset of
 * size, font, frame and colors from application resources.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;
using VTA;

namespace VTA_UserControl
{
	[XamlCompilation(XamlCompilationOptions.Compile)]

	public partial class ButtonStateControl : CMyContentView
	{
		/// <summary>
		/// Opacity captured when Blink(true) starts; Blink(false) restores it after the timer is
		/// removed.
		/// </summary>
		double m_dblBlinkOpacitySave = 1;

		/// <summary>
		/// Current horizontal offset of the bar while AnimateBarValue runs. AnimateBarValue seeds
		/// it from the bar's TranslationX, and BarTimerFunc advances it by a tenth of the control's
		/// width, wrapping to 0.
		/// </summary>
		double m_bTimerVal = 0.1;

		/// <summary>
		/// Progress bar, null until BarBackground, BarValue or AnimateBarValue calls CheckBar. It
		/// is always inserted as grid child 0, so the other Check methods shift their insert index
		/// when it exists.
		/// </summary>
		CMyGrid aBar;
		/// <summary>
		/// When false, the FrameColor setter multiplies alpha by zero, so any border color assigned
		/// afterwards is invisible.
		/// </summary>
		bool m_FrameShow;
		bool m_FrameMinimalPadding;
		float m_FrameRadius;
		bool m_FrameHasShadow;
		/// <summary>
		/// Icon image created by CheckTheIcon and appended as the last grid child. It sits in
		/// column 2, or in column 0 depending on IconHorzAlignment.
		/// </summary>
		CMyImage theIcon;
		bool m_IconShow;
		double m_IconRotation;
		/// <summary>
		/// Main image in grid column 1, created by CheckTheObject. HandleState switches its source
		/// between the up, down and over names.
		/// </summary>
		CMyImage theObject;
		Aspect m_StretchMode;
		/// <summary>
		/// Each tint flag turns true once its setter runs; HandleState reapplies a tint only when
		/// its flag is set, so tints never assigned leave the image tint untouched.
		/// </summary>
		bool m_TintColorSet;
		bool m_TintColorDownSet;
		bool m_TintColorOverSet;
		/// <summary>
		/// Label in grid column 1, created by CheckTheText; the constructor's Text = "" creates it.
		/// </summary>
		CMyLabel theText;
		/// <summary>
		/// Set by the TextColorUp, TextColorDown and TextColorOver setters. HandleState recolors
		/// text, frame and icon for a state only when that state's flag is true.
		/// </summary>
		bool m_TextColorUpSet;
		bool m_TextColorDownSet;
		bool m_TextColorOverSet;
		/// <summary>
		/// Chooses whether Text and TextFromID write the value to the label's TextID or to its
		/// Text.
		/// </summary>
		bool m_TextFromID;
		ButtonStateControl_ButtonTypes m_ButtonType;

		Color m_FrameColor = Color.FromUint(0x00000000);
		Color m_FrameBackground = Color.FromUint(0x00000001);
		Thickness m_FramePadding = new Thickness(0);
		/// <summary>
		/// Applied as both WidthRequest and HeightRequest of the icon, but only when the
		/// IconMaxSize setter runs.
		/// </summary>
		double m_IconMaxSize = 20;
		double m_IconOpacity = 1;
		LayoutOptions m_IconHorzAlignment = LayoutOptions.End;
		LayoutOptions m_IconVertAlignment = LayoutOptions.Fill;
		Thickness m_IconMargin = new Thickness(0);
		/// <summary>
		/// Image names for the three states. An empty name means HandleState leaves the current
		/// source in place; only the up name is shown as soon as it is set.
		/// </summary>
		string m_SourceImageUpName = "";
		string m_SourceImageDownName = "";
		string m_SourceImageOverName = "";
		/// <summary>
		/// Public mirrors of the text colors and text; the setters update them alongside the
		/// bindable values.
		/// </summary>
		public Color m_TextColorUp = Color.FromUint(0x00000000);
		public Color m_TextColorDown = Color.FromUint(0x00000000);
		public Color m_TextColorOver = Color.FromUint(0x00000000);
		public string m_Text = "";

		/// <summary>
		/// Puts the control into its normal look: a visible empty label, transparent state
		/// backgrounds, any already-set text color and up image, and size handlers that CleanUp
		/// later detaches.
		/// </summary>
		public ButtonStateControl()
		{
			try
			{
				InitializeComponent();

				// Going through the Text setter creates and shows the label. Later code,
				// MyFontStyle and ForegroundColor all dereference theText and depend on this.
				Text = "";

				// BkColorUp also writes the base BackgroundColor, so the control starts
				// transparent; the down and over values are only stored.
				BkColorUp = Color.FromRgba(0, 0, 0, 0);
				BkColorDown = Color.FromRgba(0, 0, 0, 0);
				BkColorOver = Color.FromRgba(0, 0, 0, 0);

				// True here only if ForegroundColor was assigned before this point. The
				// TextColorUp setter also derives darker down and over colors, and the two
				// following setters then overwrite them with the same color.
				if (m_ForegroundColorSet)
				{
					TextColorUp = ForegroundColor;
					TextColorDown = ForegroundColor;
					TextColorOver = ForegroundColor;
				}
				if (theText != null)
				{
					if (m_TextColorUpSet)
					{
						theText.TextColor = m_TextColorUp;
					}
				}

				// theObject exists here only if a property that calls CheckTheObject has already
				// been set.
				if (theObject != null)
				{
					if (!string.IsNullOrEmpty(SourceImageUp))
					{
						theObject.MySource = SourceImageUp;
					}
				}

				if (theText != null)
				{
					theText.SizeChanged += TheText_SizeChanged;
				}
				if (theObject != null)
				{
					theObject.SizeChanged += TheObject_SizeChanged;
				}
				// Applies only when the border color was never set. With frames hidden the border
				// becomes the resource transparent color instead of the platform default.
				if (theFrame.BorderColor == Color.Default)
				{
					if (!FrameShow)
					{
						theFrame.BorderColor = App.GetResColor("VTA_Transparent");
					}
				}

				// Reports the new instance to App with true; the finalizer makes the matching call
				// with false.
				App.DoHandleAppObjects(App.AppObjects.BSC, true);
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// Runs when the garbage collector finalizes the instance. It undoes the constructor's
		/// registration with App and then releases timers, handlers and children through CleanUp.
		/// </summary>
		~ButtonStateControl()
		{
			App.DoHandleAppObjects(App.AppObjects.BSC, false);
			CleanUp();
		}

		/// <summary>
		/// Applies the font style to the label and then its color. TextColorUp is assigned after
		/// ForegroundColor, so when both are set the up color wins. Each ButtonType branch calls
		/// this directly, with null event args.
		/// </summary>
		void ButtonStateControl_OnLoaded(object sender, EventArgs e)
		{
			try
			{
				if (theText != null)
				{
					CFontStyle.Get(theText, this.MyFontStyle);
					if (m_ForegroundColorSet)
					{
						theText.TextColor = ForegroundColor;
					}
					if (m_TextColorUpSet)
					{
						theText.TextColor = m_TextColorUp;
					}
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// Tears the control down: it removes every timer id this class uses, detaches the size
		/// handlers, cleans and drops the bar, icon and image, clears all event subscribers on the
		/// main thread, and finally empties the grid and Content. theText is not nulled. Any
		/// exception silently ends the remaining steps.
		/// </summary>
		public void CleanUp()
		{
			try
			{
				UnapplyBindings();
				// Ids 1, 2 and 3 belong to OnTimerTick and 898989 to the bar animation; each is
				// removed whether or not it was ever added.
				App.TimerRemoveObject(this, 1);
				App.TimerRemoveObject(this, 2);
				App.TimerRemoveObject(this, 3);
				App.TimerRemoveObject(this, 898989);

				if (theText != null)
				{
					theText.SizeChanged -= TheText_SizeChanged;
				}
				if (theObject != null)
				{
					theObject.SizeChanged -= TheObject_SizeChanged;
				}

				if (aBar != null)
				{
					aBar.CleanUp();
				}
				aBar = null;

				if (theIcon != null)
				{
					theIcon.CleanUp();
				}
				theIcon = null;

				if (theObject != null)
				{
					theObject.CleanUp();
				}
				theObject = null;

				// The unsubscribe work is posted to the main thread, so it runs after CleanUp has
				// returned. Each delegate in the invocation list is removed, and then the event
				// field is set to null.
				Device.BeginInvokeOnMainThread(() => {
					try
					{
						if (ButtonStateControlClicked != null)
						{
							foreach (Delegate d in ButtonStateControlClicked.GetInvocationList())
							{
								ButtonStateControlClicked -= (ButtonStateControlClicked)d;
							}
						}
						ButtonStateControlClicked = null;
						if (ButtonStateControlPressedState != null)
						{
							foreach (Delegate d in ButtonStateControlPressedState.GetInvocationList())
							{
								ButtonStateControlPressedState -= (ButtonStateControlPressedState)d;
							}
						}
						ButtonStateControlPressedState = null;
					}
					catch { }
				});
				// Children are removed only after their own CleanUp calls, so the bar, icon and
				// image are cleaned while still attached.
				LayoutRoot.Children.Clear();
				Content = null;
			}
			catch 
			{ }
		}

		/// <summary>
		/// Timer callback keyed by id. Ids 1 and 2 are one-shot: each removes itself first, then
		/// switches to over (1) or normal (2) and raises the click event. Id 3 stays registered and
		/// toggles opacity on each tick: 1 becomes 0.3, and any value other than exactly 1 becomes
		/// 1. So a start at 0.5 goes 1, 0.3, 1, and so on. Other ids do nothing.
		/// </summary>
		private void OnTimerTick(int nID)
		{
			try
			{
				if (nID == 1)
				{
					App.TimerRemoveObject(this, nID);
					HandleState(1, true);
				}
				else if (nID == 2)
				{
					App.TimerRemoveObject(this, nID);
					HandleState(0, true);
				}
				else if (nID == 3)
				{
					if (this.Opacity == 1) {
						this.Opacity = .3;
					}
					else
					{
						this.Opacity = 1;
					}
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		private void DoTransform(bool bWithSizeCheck, double dblTransVal)
		{
		}

		/// <summary>
		/// Applies state 2 (down), 1 (over) or 0 (normal) and then raises events. Any other value
		/// changes nothing visual but still fires the events. Within a state the steps run in
		/// order: background, text/frame/icon colors when flagged, image tint, resource frame
		/// colors, then image source, scale and opacity. Because of this order, resource frame
		/// colors overwrite the frame color just taken from the text color.
		/// </summary>
		private void HandleState(int nState, bool bDoEvent = true)
		{
			try
			{
				if (nState == 2)
				{
					// The down background is used as is, even when it is transparent.
					BackgroundColor = BkColorDown;
					if (m_TextColorDownSet)
					{
						if (theText != null)
						{
							theText.TextColor = TextColorDown;
						}
						FrameColor = TextColorDown;
						if (theIcon != null)
						{
							IconTintColor = TextColorDown;
						}
					}
					if (theObject != null)
					{
						if (m_TintColorDownSet)
						{
							theObject.TintColor = m_TintColorDown;
						}
					}
					// With default colors enabled, the frame background and border come from the
					// button type's _Down resource keys. A type other than the six listed keeps
					// the colors from the earlier steps.
					if (m_ButtonTypeUseDefaultColors)
					{
						if (m_ButtonType == ButtonStateControl_ButtonTypes.Primary)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimary_FrameColor_Down"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimary_BorderColor_Down"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.PrimaryInvers)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimaryInvers_FrameColor_Down"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimaryInvers_BorderColor_Down"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.Secondary)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondary_FrameColor_Down"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondary_BorderColor_Down"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.SecondaryInvers)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondaryInvers_FrameColor_Down"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondaryInvers_BorderColor_Down"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.PlainSelection)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPlainSelection_FrameColor_Down"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPlainSelection_BorderColor_Down"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.SpecialIcon)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSpecialIcon_FrameColor_Down"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSpecialIcon_BorderColor_Down"]);
						}
					}
					// The field starts as "" rather than null, so this branch is normally taken;
					// the image changes only for a non-empty down name.
					if (SourceImageDown != null)
					{
						if (theObject != null)
						{
							if (!string.IsNullOrEmpty(SourceImageDown))
							{
								theObject.MySource = SourceImageDown;
							}
						}
						if (Width > 0)
						{
							DoTransform(true, 0.9);
						}
						else
						{
							// The Opacity > 0 guard keeps a control at opacity 0 hidden; any other
							// opacity, including the disabled or blink value, is reset to 1.
							if (Opacity > 0)
							{
								Opacity = 1;
							}
							if (Width > 0)
							{
								DoTransform(true, 0.9);
							}
						}
					}
					else
					{
						if (Opacity > 0)
						{
							Opacity = 1;
						}
						if (Width > 0)
						{
							DoTransform(true, 0.9);
						}
					}
				}
				else
				if (nState == 1)
				{
					// A fully transparent over color counts as unset and falls back to the down
					// background.
					if (BkColorOver != Color.FromRgba(0, 0, 0, 0))
					{
						BackgroundColor = BkColorOver;
					}
					else
					{
						BackgroundColor = BkColorDown;
					}
					if (m_TextColorOverSet)
					{
						if (theText != null)
						{
							theText.TextColor = TextColorOver;
						}
						FrameColor = TextColorOver;
						if (theIcon != null)
						{
							IconTintColor = TextColorOver;
						}
					}
					if (theObject != null)
					{
						if (m_TintColorOverSet)
						{
							theObject.TintColor = m_TintColorOver;
						}
					}
					// The over state reads the same _Down resource keys as the down state, so with
					// default colors enabled over and down frames look the same.
					if (m_ButtonTypeUseDefaultColors)
					{
						if (m_ButtonType == ButtonStateControl_ButtonTypes.Primary)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimary_FrameColor_Down"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimary_BorderColor_Down"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.PrimaryInvers)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimaryInvers_FrameColor_Down"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimaryInvers_BorderColor_Down"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.Secondary)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondary_FrameColor_Down"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondary_BorderColor_Down"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.SecondaryInvers)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondaryInvers_FrameColor_Down"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondaryInvers_BorderColor_Down"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.PlainSelection)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPlainSelection_FrameColor_Down"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPlainSelection_BorderColor_Down"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.SpecialIcon)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSpecialIcon_FrameColor_Down"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSpecialIcon_BorderColor_Down"]);
						}
					}
					else
					{
						if (!string.IsNullOrEmpty(SourceImageOver))
						{
							if (theObject != null)
							{
								theObject.MySource = SourceImageOver;
							}
						}
						else
						{
							if (!string.IsNullOrEmpty(SourceImageDown))
							{
								if (theObject != null)
								{
									if (theObject.Width > 0)
									{
										theObject.MySource = SourceImageDown;
										DoTransform(false, 1);
									}
									else
									{
										if (Opacity > 0)
										{
											Opacity = 0.7;
										}
										DoTransform(false, 1);
									}
								}
								else
								{
									if (Opacity > 0)
									{
										Opacity = 0.7;
									}
									DoTransform(false, 1);
								}
							}
							else
							{
								if (Opacity > 0)
								{
									Opacity = 0.7;
								}
								DoTransform(false, 1);
							}
						}
					}
					// Resets any scale on the control, label and icon when leaving the pressed
					// look.
					Scale = 1;
					if (theText != null)
					{
						theText.Scale = 1;
					}
					if (theIcon != null)
					{
						theIcon.Scale = 1;
					}
				}
				else
				if (nState == 0) // Normal
				{
					// Normal state: the up background and colors, the up image when its name is
					// non-empty, and opacity 1 unless opacity is 0.
					BackgroundColor = BkColorUp;
					if (m_TextColorUpSet)
					{
						if (theText != null)
						{
							theText.TextColor = TextColorUp;
						}
						FrameColor = TextColorUp;
						if (theIcon != null)
						{
							IconTintColor = TextColorUp;
						}
					}
					if (theObject != null)
					{
						if (m_TintColorSet)
						{
							theObject.TintColor = m_TintColor;
						}
					}
					// Uses the _Up resource keys, the same ones ButtonType applies when it is set.
					if (m_ButtonTypeUseDefaultColors)
					{
						if (m_ButtonType == ButtonStateControl_ButtonTypes.Primary)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimary_FrameColor_Up"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimary_BorderColor_Up"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.PrimaryInvers)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimaryInvers_FrameColor_Up"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimaryInvers_BorderColor_Up"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.Secondary)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondary_FrameColor_Up"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondary_BorderColor_Up"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.SecondaryInvers)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondaryInvers_FrameColor_Up"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondaryInvers_BorderColor_Up"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.PlainSelection)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPlainSelection_FrameColor_Up"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPlainSelection_BorderColor_Up"]);
						}
						else
						if (m_ButtonType == ButtonStateControl_ButtonTypes.SpecialIcon)
						{
							FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSpecialIcon_FrameColor_Up"]);
							FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSpecialIcon_BorderColor_Up"]);
						}
					}
					if (theObject != null)
					{
						if (!string.IsNullOrEmpty(SourceImageUp))
						{
							theObject.MySource = SourceImageUp;
						}
					}
					Scale = 1;
					if (theText != null)
					{
						theText.Scale = 1;
					}
					if (theIcon != null)
					{
						theIcon.Scale = 1;
					}
					if (Opacity > 0)
					{
						Opacity = 1;
					}
				}
				// Touch press and enter pass false, so the click event fires only for a release
				// inside the control, for InvokeClick, and for the one-shot timers. The
				// pressed-state event fires on every call, with the state number.
				if (bDoEvent)
				{
					ButtonStateControlClicked?.Invoke(this);
				}
				ButtonStateControlPressedState?.Invoke(this, nState);

			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// Maps touch-effect actions onto HandleState. Press shows down and enter shows over, both
		/// without a click. A release strictly inside the bounds clicks: the left button returns to
		/// normal, and any other button goes to over. A release outside, exit, cancel and hold all
		/// return to normal without a click. Moves are ignored.
		/// </summary>
		public void TouchEffect_TouchAction(object sender, TouchTracking.TouchActionEventArgs args, TouchTracking.TouchActionButtonType button)
		{
			try
			{
				switch (args.Type)
				{
					case TouchTracking.TouchActionType.Pressed:
						HandleState(2, false);
						return;
					case TouchTracking.TouchActionType.Moved:
						return;
					case TouchTracking.TouchActionType.Entered:
						HandleState(1, false);
						return;
					case TouchTracking.TouchActionType.Released:
						// The bounds test is strict on all sides. For a 100×40 control, a release
						// at (50, 20) counts as inside, while (0, 20) or (100, 20) counts as
						// outside and gives no click.
						if (args.Location.X > 0 && args.Location.Y > 0 && args.Location.X < this.Bounds.Width && args.Location.Y < this.Bounds.Height)
						{
							if (button == TouchTracking.TouchActionButtonType.Left)
							{
								HandleState(0, true);
							}
							else
							{
								HandleState(1, true);
							}
						}
						else
						{
							HandleState(0, false);
						}
						return;
					case TouchTracking.TouchActionType.Exited:
					case TouchTracking.TouchActionType.Cancelled:
						HandleState(0, false);
						return;
					case TouchTracking.TouchActionType.Holding:
						HandleState(0, false);
						return;
					default:
						return;
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// Starts or stops the opacity toggle on timer id 3 every 400 ms. Call Blink(false) before
		/// starting again: a second Blink(true) saves the current opacity, which may be the dimmed
		/// 0.3, and that value is restored on stop.
		/// </summary>
		public void Blink(bool bBlink)
		{
			try
			{
				if (bBlink)
				{
					m_dblBlinkOpacitySave = this.Opacity;
					App.TimerAddObject(this, new MyTimerEvent(OnTimerTick), 400, false, 3);
				}
				else
				{
					App.TimerRemoveObject(this, 3);
					this.Opacity = m_dblBlinkOpacitySave;
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		#region Properties

		/// <summary>
		/// Setting this through code creates the bar and colors it. A binding updating the bindable
		/// value goes through SetValue and skips this setter, and this holds for each bindable
		/// property here.
		/// </summary>
		public static readonly BindableProperty BarBackgroundProperty =
		BindableProperty.Create("BarBackground", typeof(Color), typeof(ButtonStateControl), Color.FromUint(0x00000000),
		BindingMode.TwoWay, null, null, null, null, null);
		public Color BarBackground
		{
			set
			{
				SetValue(BarBackgroundProperty, value);
				CheckBar();
				aBar.BackgroundColor = value;
			}
			get { return (Color)GetValue(BarBackgroundProperty); }
		}


		public static readonly BindableProperty BarValueProperty =
		BindableProperty.Create("BarValue", typeof(double), typeof(ButtonStateControl), (double)0,
		BindingMode.TwoWay, null, null, null, null, null);
		/// <summary>
		/// Fraction of the control's width that the bar covers. It is computed once from Width at
		/// set time: Width 202 and value 0.5 give 100, and 0 hides the bar. A later resize does not
		/// change the bar.
		/// </summary>
		public double BarValue
		{
			set
			{
				try
				{
					SetValue(BarValueProperty, value);
					CheckBar();
					if (value == 0)
					{
						aBar.WidthRequest = 0;
						aBar.IsVisible = false;
					}
					else
					{
						aBar.WidthRequest = (Width - 2) * value;
						aBar.IsVisible = true;
						// Both -1 means the bar has never been laid out. Requesting the control's
						// height and forcing a layout gives it a size right away.
						if (aBar.Width == -1 && aBar.Height == -1)
						{
							aBar.HeightRequest = Height;
							aBar.ForceLayout();
						}
					}
				}
				catch (Exception ex)
				{
					App.HandleError(ex);
				}
			}
			get { return (double)GetValue(BarValueProperty); }
		}

		/// <summary>
		/// Bar animation tick, every 150 ms on id 898989. Each tick sets the frame background from
		/// a resource, sets the bar to 30% width and slides it right. With Width 200 the offset
		/// goes 0, 20, 40 … 200, and the next tick wraps it to 0.
		/// </summary>
		private void BarTimerFunc(int nID)
		{
			try
			{
				FrameBackground = App.GetResColor("VTA_Himmel_Light");
				BarValue = .3;
				if (aBar.Width > 0)
				{
					m_bTimerVal = m_bTimerVal >= this.Width ? 0 : m_bTimerVal + (this.Width / 10);
					// The nudge makes the final assignment a real change of value, so the
					// translation is applied even when it equals the previous one.
					aBar.TranslationX = m_bTimerVal + 0.01;
					aBar.TranslationX = m_bTimerVal;
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// Resets the bar to offset 0 and then starts or stops the tick timer. Stopping leaves
		/// BarValue and the frame background as the last tick set them.
		/// </summary>
		public void AnimateBarValue(bool bAnimate)
		{
			try
			{
				CheckBar();
				aBar.TranslationX = 0.01;
				aBar.TranslationX = 0;
				if (bAnimate)
				{
					m_bTimerVal = aBar.TranslationX;
					App.TimerAddObject(this, new MyTimerEvent(BarTimerFunc), 150, false, 898989);
				}
				else
				{
					App.TimerRemoveObject(this, 898989);
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// Creates the bar once. It spans all three columns and is inserted as child 0, so the
		/// image, text and icon are drawn over it. A nonzero radius gives negative side margins of
		/// radius − 1, so radius 10 gives −9 and the bar reaches into the frame's padding.
		/// </summary>
		private void CheckBar()
		{
			try
			{
				if (aBar == null)
				{
					aBar = new CMyGrid()
					{
						HorizontalOptions = LayoutOptions.Start,
						BackgroundColor = Color.Aqua,
						IsVisible = false
					};
					aBar.SetValue(Grid.ColumnProperty, 0);
					aBar.SetValue(Grid.ColumnSpanProperty, 3);
					if (m_FrameRadius != 0)
					{
						aBar.Margin = new Thickness((m_FrameRadius - 1) * -1, 0, (m_FrameRadius - 1) * -1, 0);
					}
					LayoutRoot.Children.Insert(0, aBar);
					// aBar is already assigned here, so the nested BarValue setter's CheckBar call
					// returns at once, and the bar starts hidden at width 0.
					BarValue = 0;
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// Read only when FrameColor is assigned, so changing it does not repaint a border that is
		/// already set.
		/// </summary>
		public bool FrameShow
		{
			set
			{
				m_FrameShow = value;
			}
			get { return m_FrameShow; }
		}

		public static readonly BindableProperty FrameColorProperty =
		BindableProperty.Create("FrameColor", typeof(Color), typeof(ButtonStateControl), Color.FromUint(0x00000001),
		BindingMode.TwoWay, null, null, null, null, null);
		/// <summary>
		/// With the frame hidden, the stored value and the getter also hold the zero-alpha color,
		/// not the color passed in.
		/// </summary>
		public Color FrameColor
		{
			set
			{
				if (!m_FrameShow )
				{
					value = value.MultiplyAlpha(0);
				}
				SetValue(FrameColorProperty, value);
				m_FrameColor = value;
				theFrame.BorderColor = value;
			}
			get { return (Color)GetValue(FrameColorProperty); }
		}

		public static readonly BindableProperty FrameBackgroundProperty =
		BindableProperty.Create("FrameBackground", typeof(Color), typeof(VTA_UserControl.ButtonStateControl), Color.FromUint(0x00000001),
			BindingMode.TwoWay, null, null, null, null, null);
		public Color FrameBackground
		{
			set
			{
				SetValue(FrameBackgroundProperty, value);
				m_FrameBackground = value;
				theFrame.BackgroundColor = m_FrameBackground;
			}
			get { return (Color)GetValue(FrameBackgroundProperty); }
		}

		/// <summary>
		/// Read only by the FrameRadius setter, so it must be set before FrameRadius to have
		/// effect; ButtonType keeps this order.
		/// </summary>
		public bool FrameMinimalPadding
		{
			set { m_FrameMinimalPadding = value; }
			get { return m_FrameMinimalPadding; }
		}

		/// <summary>
		/// Sets the corner radius, and also sets horizontal frame padding equal to the radius
		/// (times 0.8 with minimal padding) with 1 top and bottom. Radius 10 with minimal padding
		/// gives padding 8 and bar margins −7. This replaces any earlier FramePadding, but the
		/// FramePadding getter keeps returning its own last value.
		/// </summary>
		public float FrameRadius
		{
			set
			{
				m_FrameRadius = value;
				theFrame.CornerRadius = m_FrameRadius;
				double rlocPadding = m_FrameRadius;
				if (FrameMinimalPadding)
				{
					rlocPadding = rlocPadding * 0.8;
				}
				theFrame.Padding = new Thickness(rlocPadding, 1, rlocPadding, 1);
				if (aBar != null)
					aBar.Margin = new Thickness((rlocPadding - 1) * -1, 0, (rlocPadding - 1) * -1, 0);
			}
			get { return m_FrameRadius; }
		}

		/// <summary>
		/// Writes the frame padding directly; whichever of this and FrameRadius runs last decides
		/// the padding.
		/// </summary>
		public Thickness FramePadding
		{
			set
			{
				m_FramePadding = value;
				theFrame.Padding = value;
			}
			get { return m_FramePadding; }
		}

		public bool FrameHasShadow
		{
			set
			{
				m_FrameHasShadow = value;
				theFrame.HasShadow = value;
			}
			get { return m_FrameHasShadow; }
		}

		/// <summary>
		/// Creates the icon if needed; IconImage also sets this to true.
		/// </summary>
		public bool IconShow
		{
			set
			{
				m_IconShow = value;
				CheckTheIcon();
				theIcon.IsVisible = m_IconShow;
			}
			get { return m_IconShow; }
		}

		/// <summary>
		/// Creates the icon once, hidden, fitted and transparent to input, and appends it in column
		/// 2. Its size and pixel-size events feed ChangeIconSize.
		/// </summary>
		private void CheckTheIcon()
		{
			try
			{
				if (theIcon == null)
				{
					theIcon = new CMyImage();
					LayoutRoot.Children.Add(theIcon);
					theIcon.SetValue(Grid.ColumnProperty, 2);
					theIcon.IsVisible = false;
					theIcon.Aspect = Aspect.AspectFit;
					theIcon.InputTransparent = true;
					theIcon.Scale = 1;
					theIcon.Cache = ImageCacheModeFlags.CacheGlobal;
					theIcon.SizeChanged += TheIcon_SizeChanged;
					theIcon.ImagePixelSizeChanged += TheIcon_ImagePixelSizeChanged;
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		private void TheIcon_ImagePixelSizeChanged(object sender)
		{
			ChangeIconSize();
		}

		private void TheIcon_SizeChanged(object sender, EventArgs e)
		{
			ChangeIconSize();
		}

		/// <summary>
		/// Assigning an image also makes the icon visible.
		/// </summary>
		public string IconImage
		{
			set
			{
				m_IconImageName = value;
				CheckTheIcon();
				IconShow = true;
				theIcon.MySource = m_IconImageName;
			}
			get { return m_IconImageName; }
		}

		/// <summary>
		/// HandleState also writes this from the text color of each state, whenever that state's
		/// text color flag is set.
		/// </summary>
		public Color IconTintColor
		{
			set
			{
				m_IconTintColor = value;
				CheckTheIcon();
				theIcon.TintColor = m_IconTintColor;
			}
			get { return m_IconTintColor; }
		}

		private string m_IconImageName = "";
		private Color m_IconTintColor = Color.FromUint(0x00000000);

		/// <summary>
		/// Gives the icon a square size request; when IconApplySizeToText is on, ChangeIconSize
		/// later replaces it.
		/// </summary>
		public double IconMaxSize
		{
			set
			{
				m_IconMaxSize = value;
				CheckTheIcon();
				theIcon.WidthRequest = m_IconMaxSize;
				theIcon.HeightRequest = m_IconMaxSize;
			}
			get { return m_IconMaxSize; }
		}

		/// <summary>
		/// Read only by ChangeIconSize, so it takes effect on the next size or pixel-size event of
		/// the label or icon, not when set.
		/// </summary>
		public bool IconApplySizeToText
		{
			set { m_IconApplySizeToText = value; }
			get { return m_IconApplySizeToText; }
		}

		public double IconOpacity
		{
			set
			{
				m_IconOpacity = value;
				CheckTheIcon();
				theIcon.Opacity = m_IconOpacity;
			}
			get { return m_IconOpacity; }
		}

		/// <summary>
		/// Column 1 is reset to star width and the grid to Fill on each call. Start moves the icon
		/// to column 0. Center also uses column 0, but gives column 1 auto width and centers the
		/// grid, so icon and text sit together in the middle. End uses column 2. Any other value
		/// keeps the icon's current column.
		/// </summary>
		public LayoutOptions IconHorzAlignment
		{
			set
			{
				m_IconHorzAlignment = value;
				CheckTheIcon();
				LayoutRoot.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
				LayoutRoot.HorizontalOptions = LayoutOptions.Fill;
				if (m_IconHorzAlignment.Equals(LayoutOptions.Start))
				{
					theIcon.SetValue(Grid.ColumnProperty, 0);
				}
				else
				if (m_IconHorzAlignment.Equals(LayoutOptions.Center))
				{
					theIcon.SetValue(Grid.ColumnProperty, 0);
					LayoutRoot.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Auto);
					LayoutRoot.HorizontalOptions = LayoutOptions.Center;
				}
				else
				if (m_IconHorzAlignment.Equals(LayoutOptions.End))
				{
					theIcon.SetValue(Grid.ColumnProperty, 2);
				}
			}
			get { return m_IconHorzAlignment; }
		}

		public LayoutOptions IconVertAlignment
		{
			set
			{
				m_IconVertAlignment = value;
				CheckTheIcon();
				theIcon.VerticalOptions = value;
			}
			get { return m_IconVertAlignment; }
		}

		public Thickness IconMargin
		{
		    set
			{
				m_IconMargin = value;
				CheckTheIcon();
				theIcon.Margin = m_IconMargin;
			}
			get { return m_IconMargin; }
		}

		public double IconRotation
		{
			set
			{
				m_IconRotation = value;
				CheckTheIcon();
				theIcon.Rotation = m_IconRotation;
			}
			get { return m_IconRotation; }
		}

		/// <summary>
		/// Only the up image is shown at once, and it makes the image visible; the down and over
		/// names are just stored for HandleState.
		/// </summary>
		public string SourceImageUp
		{
			set
			{
				m_SourceImageUpName = value;
				CheckTheObject();
				theObject.IsVisible = true;
				theObject.MySource = m_SourceImageUpName;
			}
			get { return m_SourceImageUpName; }
		}

		public string SourceImageDown
		{
			set
			{
				m_SourceImageDownName = value;
			}
			get { return m_SourceImageDownName; }
		}

		public string SourceImageOver
		{
			set
			{
				m_SourceImageOverName = value;
			}
			get { return m_SourceImageOverName; }
		}

		public Aspect StretchMode
		{
			set
			{
				m_StretchMode = value;
				CheckTheObject();
				theObject.Aspect = value;
			}
			get { return m_StretchMode; }
		}

		public Thickness m_InnerMargin = new Thickness(0);
		/// <summary>
		/// Applied to the image only. If the image does not exist yet, CheckTheObject applies the
		/// stored value when it creates it.
		/// </summary>
		public Thickness InnerMargin
		{
			set
			{
				m_InnerMargin = value;
				InnerMarginChanged();
			}
			get { return m_InnerMargin; }
		}

		private Color m_TintColor = Color.FromUint(0x00000000);
		/// <summary>
		/// Applies the tint now and sets the flag, so HandleState(0) reapplies it after a down or
		/// over tint.
		/// </summary>
		public Color TintColor
		{
			set
			{
				m_TintColor = value;
				CheckTheObject();
				theObject.TintColor = m_TintColor;
				m_TintColorSet = true;
			}
			get { return m_TintColor; }
		}

		private Color m_TintColorDown = Color.FromUint(0x00000000);
		public Color TintColorDown
		{
			set
			{
				m_TintColorDown = value;
				m_TintColorDownSet = true;
			}
			get { return m_TintColorDown; }
		}

		private Color m_TintColorOver = Color.FromUint(0x00000000);
		public Color TintColorOver
		{
			set
			{
				m_TintColorOver = value;
				m_TintColorOverSet = true;
			}
			get { return m_TintColorOver; }
		}

		/// <summary>
		/// The getter also creates the image, still hidden, if it does not exist.
		/// </summary>
		public ImageCacheModeFlags ImageCacheMode
		{
			set
			{
				CheckTheObject();
				theObject.Cache = value;
			}
			get
			{
				CheckTheObject();
				return theObject.Cache;
			}
		}

		/// <summary>
		/// Fill binds the image's WidthRequest to the grid's Width, so the image follows the grid;
		/// other options request width −1. The getter creates the image too.
		/// </summary>
		public LayoutOptions ImageHorzOptions
		{
			set
			{
				CheckTheObject();
				theObject.HorizontalOptions = value;
				if (value.Alignment == LayoutOptions.Fill.Alignment)
				{
					Binding myBinding = new Binding("Width",
												BindingMode.Default,
												null,
												null,
												null,
												null);
					myBinding.Source = LayoutRoot;
					theObject.SetBinding(Image.WidthRequestProperty, myBinding);
				}
				else
				{
					theObject.WidthRequest = -1;
				}
			}
			get
			{
				CheckTheObject();
				return theObject.HorizontalOptions;
			}
		}

		/// <summary>
		/// Same as ImageHorzOptions, but for height.
		/// </summary>
		public LayoutOptions ImageVertOptions
		{
			set
			{
				CheckTheObject();
				theObject.VerticalOptions = value;
				if (value.Alignment == LayoutOptions.Fill.Alignment)
				{
					Binding myBinding = new Binding("Height",
							BindingMode.Default,
												null,
												null,
												null,
												null);
					myBinding.Source = LayoutRoot;
					theObject.SetBinding(Image.HeightRequestProperty, myBinding);
				}
				else
				{
					theObject.HeightRequest = -1;
				}

			}
			get
			{
				CheckTheObject();
				return theObject.VerticalOptions;
			}
		}

		public Color m_BkColorUp = Color.FromUint(0x00000000);
		/// <summary>
		/// Also writes the base background immediately. The down and over colors are only stored
		/// and are shown by HandleState.
		/// </summary>
		public Color BkColorUp
		{
			set
			{
				m_BkColorUp = value;
				base.BackgroundColor = m_BkColorUp;
			}
			get { return m_BkColorUp; }
		}

		public Color m_BkColorDown = Color.FromUint(0x00000000);
		public Color BkColorDown
		{
			set
			{
				m_BkColorDown = value;
			}
			get { return m_BkColorDown; }
		}

		public Color m_BkColorOver = Color.FromUint(0x00000000);
		public Color BkColorOver
		{
			set
			{
				m_BkColorOver = value;
			}
			get { return m_BkColorOver; }
		}

		/// <summary>
		/// Creates the label once, hidden. It is inserted after the bar and the image where they
		/// exist, so with both present it goes to index 2 and with neither to index 0. The vertical
		/// option follows the label's own MaxLines, and the stored LineBreakMode is applied.
		/// </summary>
		private void CheckTheText()
		{
			try
			{
				if (theText == null)
				{
					theText = new CMyLabel();
					if (aBar != null)
					{
						if (theObject != null)
						{
							LayoutRoot.Children.Insert(2, theText);
						}
						else
						{
							LayoutRoot.Children.Insert(1, theText);
						}
					}
					else
					{
						if (theObject != null)
						{
							LayoutRoot.Children.Insert(1, theText);
						}
						else
						{
							LayoutRoot.Children.Insert(0, theText);
						}
					}
					theText.SetValue(Grid.ColumnProperty, 1);
					theText.HorizontalOptions = LayoutOptions.Center;
					theText.VerticalOptions = theText.MaxLines == 1 ? LayoutOptions.Center : LayoutOptions.Fill;
					theText.InputTransparent = true;
					theText.Scale = 1;
					theText.IsVisible = false;
					theText.TextColor = App.GetResColor("VTA_Grey_0");
					theText.LineBreakMode = m_LineBreakMode;
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		public static readonly BindableProperty TextColorUpProperty =
		BindableProperty.Create("TextColorUp", typeof(Color), typeof(ButtonStateControl), Color.FromUint(0x00000000),
		BindingMode.TwoWay, null, null, null, null, null);
		/// <summary>
		/// Besides the up color, this derives down and over colors at 80% of its luminosity and
		/// sets all three flags: luminosity 0.5 gives 0.4. Set TextColorDown or TextColorOver
		/// afterwards to override them. The label is recolored only by HandleState, OnLoaded or the
		/// constructor.
		/// </summary>
		public Color TextColorUp
		{
			set
			{
				SetValue(TextColorUpProperty, value);
				m_TextColorUp = value;
				m_TextColorUpSet = true;
				TextColorDown = value.WithLuminosity(value.Luminosity * 0.8);
				TextColorOver = value.WithLuminosity(value.Luminosity * 0.8);
			}
			get { return (Color)GetValue(TextColorUpProperty); }
		}

		public static readonly BindableProperty TextColorDownProperty =
		BindableProperty.Create("TextColorDown", typeof(Color), typeof(ButtonStateControl), Color.FromUint(0x00000000),
		BindingMode.TwoWay, null, null, null, null, null);
		public Color TextColorDown
		{
			set
			{
				SetValue(TextColorDownProperty, value);
				m_TextColorDown = value;
				m_TextColorDownSet = true;
			}
			get { return (Color)GetValue(TextColorDownProperty); }
		}

		public static readonly BindableProperty TextColorOverProperty =
		BindableProperty.Create("TextColorOver", typeof(Color), typeof(ButtonStateControl), Color.FromUint(0x00000000),
		BindingMode.TwoWay, null, null, null, null, null);
		public Color TextColorOver
		{
			set
			{
				SetValue(TextColorOverProperty, value);
				m_TextColorOver = value;
				m_TextColorOverSet = true;
			}
			get { return (Color)GetValue(TextColorOverProperty); }
		}

		bool m_TextHorzCenterInAll = false;
		/// <summary>
		/// A span of 2 from column 1 lets the label cover the icon's column 2 as well.
		/// </summary>
		public bool TextHorzCenterInAll
		{
			set
			{
				m_TextHorzCenterInAll = value;
				CheckTheText();
				if (m_TextHorzCenterInAll)
				{
					theText.SetValue(Grid.ColumnSpanProperty, 2);
				}
				else
				{
					theText.SetValue(Grid.ColumnSpanProperty, 1);
				}
			}
			get {
				return m_TextHorzCenterInAll;
			}
		}

		public Thickness m_TextMargin = new Thickness(0);
		public Thickness TextMargin
		{
			set
			{
				m_TextMargin = value;
				CheckTheText();
				theText.Margin = value;
			}
			get { return m_TextMargin; }
		}

		/// <summary>
		/// Reads back from the label instead of from m_Text, and returns "" when no label exists.
		/// </summary>
		public string PlainText
		{
			get
			{
				if (theText != null)
				{
					return theText.Text;
				}
				return "";
			}
		}

		/// <summary>
		/// Always makes the label visible, even for an empty string, and routes the value through
		/// TextID or Text according to TextFromID.
		/// </summary>
		public string Text
		{
			set
			{
				m_Text = value;
				CheckTheText();
				theText.IsVisible = true;
				if (m_TextFromID)
				{
					theText.TextID = value;
				}
				else
				{
					theText.Text = value;
				}
			}
			get
			{
				return m_Text;
			}
		}

		/// <summary>
		/// Re-sends the current Text through whichever route is now selected.
		/// </summary>
		public bool TextFromID
		{
			set
			{
				m_TextFromID = value;
				CheckTheText();
				if (m_TextFromID)
				{
					theText.TextID = Text;
				}
				else
				{
					theText.Text = Text;
				}
			}
			get { return m_TextFromID; }
		}

		LineBreakMode m_LineBreakMode = LineBreakMode.TailTruncation;
		public LineBreakMode LineBreakMode
		{
			set
			{
				m_LineBreakMode = value;
				CheckTheText();
				theText.LineBreakMode = value;
			}
			get { return m_LineBreakMode; }
		}

		int m_MaxLines = 1;
		/// <summary>
		/// One line centers the label vertically and more lines make it fill. A later
		/// TextVertOptions call can change this.
		/// </summary>
		public int MaxLines
		{
			set
			{
				m_MaxLines = value;
				CheckTheText();
				theText.MaxLines = value;
				theText.VerticalOptions = value == 1 ? LayoutOptions.Center : LayoutOptions.Fill;
			}
			get { return m_MaxLines; }
		}

		TextAlignment m_TextHorzOptions = TextAlignment.Center;
		/// <summary>
		/// Alignments other than Start, End and Center leave the label as it was.
		/// </summary>
		public TextAlignment TextHorzOptions
		{
			set
			{
				m_TextHorzOptions = value;
				CheckTheText();
				if (m_TextHorzOptions == TextAlignment.Start)
				{
					theText.HorizontalOptions = LayoutOptions.Start;
					theText.HorizontalTextAlignment = TextAlignment.Start;
				}
				else
				if (m_TextHorzOptions == TextAlignment.End)
				{
					theText.HorizontalOptions = LayoutOptions.End;
					theText.HorizontalTextAlignment = TextAlignment.End;
				}
				else
				if (m_TextHorzOptions == TextAlignment.Center)
				{
					theText.HorizontalOptions = LayoutOptions.Center;
					theText.HorizontalTextAlignment = TextAlignment.Center;
				}
			}
			get { return m_TextHorzOptions; }
		}

		TextAlignment m_TextVertOptions = TextAlignment.Center;
		/// <summary>
		/// For Center, a wrapping label gets centered text inside a view that keeps its vertical
		/// option, while a NoWrap label is centered as a view instead. LineBreakMode is read at the
		/// time of the call.
		/// </summary>
		public TextAlignment TextVertOptions
		{
			set
			{
				m_TextVertOptions = value;
				CheckTheText();
				if (m_TextVertOptions == TextAlignment.Start)
				{
					theText.VerticalOptions = LayoutOptions.Start;
				}
				else if (m_TextVertOptions == TextAlignment.End)
				{
					theText.VerticalOptions = LayoutOptions.End;
				}
				else if (m_TextVertOptions == TextAlignment.Center)
				{
					if (theText.LineBreakMode != LineBreakMode.NoWrap)
					{
						theText.VerticalTextAlignment = TextAlignment.Center;
					}
					else
					{
						theText.VerticalOptions = LayoutOptions.Center;
					}
				}
			}
			get { return m_TextVertOptions; }
		}

		public static readonly BindableProperty MyFontStyleProperty =
		BindableProperty.Create("MyFontStyle", typeof(CMyLabelFontSizesStyles), typeof(CMyLabel), CMyLabelFontSizesStyles.MR,
		BindingMode.TwoWay, null, null, null, null, null);
		/// <summary>
		/// The setter dereferences theText, so it relies on the constructor having created the
		/// label.
		/// </summary>
		public CMyLabelFontSizesStyles MyFontStyle
		{
			set
			{
				SetValue(MyFontStyleProperty, value);
				theText.MyFontStyle = value;
			}
			get {
				return (CMyLabelFontSizesStyles)GetValue(MyFontStyleProperty);
			}
		}

		public static readonly BindableProperty ForegroundColorProperty =
		BindableProperty.Create("ForegroundColor", typeof(Color), typeof(ButtonStateControl), Color.FromRgba(0, 0, 0, 0),
		BindingMode.TwoWay, null, null, null, null, null);
		/// <summary>
		/// Recolors the label at once and sets the flag read by the constructor and OnLoaded, where
		/// TextColorUp still wins when both are set.
		/// </summary>
		public Color ForegroundColor
		{
			set
			{
				SetValue(ForegroundColorProperty, value);
				theText.TextColor = value;
				m_ForegroundColorSet = true;
			}
			get { return (Color)GetValue(ForegroundColorProperty); }
		}

		bool m_ForegroundColorSet = false;

		bool m_IconApplySizeToText = false;

		bool m_ButtonTypeUseDefaultColors = true;
		/// <summary>
		/// True by default. While true, HandleState overwrites frame colors from resources, and the
		/// over state skips the image swap and the 0.7 dimming.
		/// </summary>
		public bool ButtonTypeUseDefaultColors
		{
			set { m_ButtonTypeUseDefaultColors = value; }
			get { return m_ButtonTypeUseDefaultColors; }
		}

		/// <summary>
		/// Applies a resource preset for the chosen type. The order matters: FrameMinimalPadding
		/// precedes FrameRadius, FrameShow precedes FrameColor, and TextColorUp precedes the down
		/// and over colors so the resource values replace the derived ones. The over color reads
		/// the _TextColor_Down key. OnLoaded then applies the font and up color. There is no try
		/// block here, so a resource of the wrong type throws to the caller. Other type values
		/// change only the stored type.
		/// </summary>
		public ButtonStateControl_ButtonTypes ButtonType
		{
			set
			{
				m_ButtonType = value;
				if (value == ButtonStateControl_ButtonTypes.Primary)
				{
					this.HeightRequest = (double)Application.Current.Resources["VTA_ButtonPrimary_HeightRequest"];
					this.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_ButtonPrimary_FontStyle"];
					this.TextVertOptions = (TextAlignment)Application.Current.Resources["VTA_ButtonPrimary_TextVertOptions"];
					this.TextFromID = (bool)Application.Current.Resources["VTA_ButtonPrimary_TextFromID"];
					this.FrameMinimalPadding = Device.Idiom == TargetIdiom.Phone;
					this.FrameShow = (bool)Application.Current.Resources["VTA_ButtonPrimary_FrameShow"];
					this.FrameRadius = (float)Application.Current.Resources["VTA_ButtonPrimary_FrameRadius"];

					this.FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimary_FrameColor_Up"]);
					this.FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimary_BorderColor_Up"]);
					this.TextColorUp = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimary_TextColor_Up"]);
					this.TextColorDown = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimary_TextColor_Down"]);
					this.TextColorOver = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimary_TextColor_Down"]);
					this.BackgroundColor = Color.Transparent;
					ButtonStateControl_OnLoaded(this, null);
				}
				else
				if (value == ButtonStateControl_ButtonTypes.PrimaryInvers)
				{
					this.HeightRequest = (double)Application.Current.Resources["VTA_ButtonPrimaryInvers_HeightRequest"];
					this.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_ButtonPrimaryInvers_FontStyle"];
					this.TextVertOptions = (TextAlignment)Application.Current.Resources["VTA_ButtonPrimaryInvers_TextVertOptions"];
					this.TextFromID = (bool)Application.Current.Resources["VTA_ButtonPrimaryInvers_TextFromID"];
					this.FrameMinimalPadding = Device.Idiom == TargetIdiom.Phone;
					this.FrameShow = (bool)Application.Current.Resources["VTA_ButtonPrimaryInvers_FrameShow"];
					this.FrameRadius = (float)Application.Current.Resources["VTA_ButtonPrimaryInvers_FrameRadius"];

					this.FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimaryInvers_FrameColor_Up"]);
					this.FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimaryInvers_BorderColor_Up"]);
					this.TextColorUp = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimaryInvers_TextColor_Up"]);
					this.TextColorDown = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimaryInvers_TextColor_Down"]);
					this.TextColorOver = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPrimaryInvers_TextColor_Down"]);
					this.BackgroundColor = Color.Transparent;
					ButtonStateControl_OnLoaded(this, null);
				}
				else
				if (value == ButtonStateControl_ButtonTypes.Secondary)
				{
					this.HeightRequest = (double)Application.Current.Resources["VTA_ButtonSecondary_HeightRequest"];
					this.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_ButtonSecondary_FontStyle"];
					this.TextVertOptions = (TextAlignment)Application.Current.Resources["VTA_ButtonSecondary_TextVertOptions"];
					this.TextFromID = (bool)Application.Current.Resources["VTA_ButtonSecondary_TextFromID"];
					this.FrameMinimalPadding = Device.Idiom == TargetIdiom.Phone;
					this.FrameShow = (bool)Application.Current.Resources["VTA_ButtonSecondary_FrameShow"];
					this.FrameRadius = (float)Application.Current.Resources["VTA_ButtonSecondary_FrameRadius"];

					this.FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondary_FrameColor_Up"]);
					this.FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondary_BorderColor_Up"]);
					this.TextColorUp = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondary_TextColor_Up"]);
					this.TextColorDown = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondary_TextColor_Down"]);
					this.TextColorOver = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondary_TextColor_Down"]);
					this.BackgroundColor = Color.Transparent;
					ButtonStateControl_OnLoaded(this, null);
				}
				else
				if (value == ButtonStateControl_ButtonTypes.SecondaryInvers)
				{
					this.HeightRequest = (double)Application.Current.Resources["VTA_ButtonSecondaryInvers_HeightRequest"];
					this.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_ButtonSecondaryInvers_FontStyle"];
					this.TextVertOptions = (TextAlignment)Application.Current.Resources["VTA_ButtonSecondaryInvers_TextVertOptions"];
					this.TextFromID = (bool)Application.Current.Resources["VTA_ButtonSecondaryInvers_TextFromID"];
					this.FrameMinimalPadding = Device.Idiom == TargetIdiom.Phone;
					this.FrameShow = (bool)Application.Current.Resources["VTA_ButtonSecondaryInvers_FrameShow"];
					this.FrameRadius = (float)Application.Current.Resources["VTA_ButtonSecondaryInvers_FrameRadius"];

					this.FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondaryInvers_FrameColor_Up"]);
					this.FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondaryInvers_BorderColor_Up"]);
					this.TextColorUp = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondaryInvers_TextColor_Up"]);
					this.TextColorDown = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondaryInvers_TextColor_Down"]);
					this.TextColorOver = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSecondaryInvers_TextColor_Down"]);
					this.BackgroundColor = Color.Transparent;
					ButtonStateControl_OnLoaded(this, null);
				}
				else
				if (value == ButtonStateControl_ButtonTypes.PlainSelection)
				{
					this.HeightRequest = (double)Application.Current.Resources["VTA_ButtonPlainSelection_HeightRequest"];
					this.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_ButtonPlainSelection_FontStyle"];
					this.TextVertOptions = (TextAlignment)Application.Current.Resources["VTA_ButtonPlainSelection_TextVertOptions"];
					this.TextFromID = (bool)Application.Current.Resources["VTA_ButtonPlainSelection_TextFromID"];
					this.FrameMinimalPadding =Device.Idiom == TargetIdiom.Phone;
					this.FrameShow = (bool)Application.Current.Resources["VTA_ButtonPlainSelection_FrameShow"];
					this.FrameRadius = (float)Application.Current.Resources["VTA_ButtonPlainSelection_FrameRadius"];
					// Only this preset turns on the frame shadow; the others leave it as it was.
					this.FrameHasShadow = true;

					this.FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPlainSelection_FrameColor_Up"]);
					this.FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPlainSelection_BorderColor_Up"]);
					this.TextColorUp = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPlainSelection_TextColor_Up"]);
					this.TextColorDown = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPlainSelection_TextColor_Down"]);
					this.TextColorOver = App.GetResColor((string)Application.Current.Resources["VTA_ButtonPlainSelection_TextColor_Down"]);
					this.BackgroundColor = Color.Transparent;
					ButtonStateControl_OnLoaded(this, null);
				}
				else
				if (value == ButtonStateControl_ButtonTypes.SpecialIcon)
				{
					this.HeightRequest = (double)Application.Current.Resources["VTA_ButtonSpecialIcon_HeightRequest"];
					this.MyFontStyle = (CMyLabelFontSizesStyles)Application.Current.Resources["VTA_ButtonSpecialIcon_FontStyle"];
					this.TextVertOptions = (TextAlignment)Application.Current.Resources["VTA_ButtonSpecialIcon_TextVertOptions"];
					this.TextFromID = (bool)Application.Current.Resources["VTA_ButtonSpecialIcon_TextFromID"];
					this.FrameMinimalPadding = Device.Idiom == TargetIdiom.Phone;
					this.FrameShow = (bool)Application.Current.Resources["VTA_ButtonSpecialIcon_FrameShow"];
					this.FrameRadius = (float)Application.Current.Resources["VTA_ButtonSpecialIcon_FrameRadius"];

					this.FrameBackground = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSpecialIcon_FrameColor_Up"]);
					this.FrameColor = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSpecialIcon_BorderColor_Up"]);
					this.TextColorUp = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSpecialIcon_TextColor_Up"]);
					this.TextColorDown = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSpecialIcon_TextColor_Down"]);
					this.TextColorOver = App.GetResColor((string)Application.Current.Resources["VTA_ButtonSpecialIcon_TextColor_Down"]);
					this.BackgroundColor = Color.Transparent;
					ButtonStateControl_OnLoaded(this, null);
				}
			}
			get { return m_ButtonType; }
		}

		/// <summary>
		/// Hides the base property with new: calls made through a base-typed reference skip the
		/// opacity change. Enabling sets opacity 1, and disabling applies OpacityDisabled (0.3 by
		/// default). A later touch or HandleState(0) resets the opacity to 1.
		/// </summary>
		public new bool IsEnabled
		{
			set
			{
				base.IsEnabled = value;
				Opacity = value ? 1 : m_OpacityDisabled;
			}
			get
			{
				return base.IsEnabled;
			}
		}

		double m_OpacityDisabled = .3;
		/// <summary>
		/// Read only when IsEnabled is set, so a change takes effect on the next IsEnabled
		/// assignment.
		/// </summary>
		public double OpacityDisabled
		{
			set { m_OpacityDisabled = value; }
			get { return m_OpacityDisabled; }
		}

		#endregion Properties

		#region Events

		/// <summary>
		/// A label resize can change its measured height, so the icon size is recomputed from it.
		/// </summary>
		void TheText_SizeChanged(object sender, EventArgs e)
		{
			ChangeIconSize();
		}

		void TheObject_SizeChanged(object sender, EventArgs e)
		{
			InvokeSizeChanged();
		}

		/// <summary>
		/// Raised by HandleState only when it is called with event raising on; CleanUp removes all
		/// subscribers.
		/// </summary>
		public event ButtonStateControlClicked ButtonStateControlClicked;

		/// <summary>
		/// Raised on every HandleState call with the state number 0, 1 or 2.
		/// </summary>
		public event ButtonStateControlPressedState ButtonStateControlPressedState;

		#endregion Events


		#region Methods

		/// <summary>
		/// Acts like a left-button release inside the control: it returns to normal and raises both
		/// events.
		/// </summary>
		public void InvokeClick()
        {
			HandleState(0);
        }
        /// <summary>
        /// Sizes the icon to the label's height when the icon, the label, IconApplySizeToText and a
        /// known pixel size are all present. The work is posted to the main thread. Height is the
        /// label's measured height under a 500×500 constraint minus the icon's vertical margins,
        /// and width keeps the pixel aspect ratio. For example, a 24 measure with 4 of margin gives
        /// height 20, and a 64×32 pixel image then gets width 64 × 20/32 = 40.
        /// </summary>
        private void ChangeIconSize()
		{
			try
			{
				if (theIcon != null)
				{
					if (theText != null)
					{
						if (m_IconApplySizeToText)
						{
							if (theIcon.PixelWidth > 0 && theIcon.PixelHeight > 0)
							{
								Device.BeginInvokeOnMainThread(() =>
								{
									theIcon.HeightRequest = theText.Measure(500, 500).Request.Height - theIcon.Margin.VerticalThickness;
									var RatioH = theIcon.HeightRequest / theIcon.PixelHeight;
									theIcon.WidthRequest = theIcon.PixelWidth * RatioH;
								});
							}

						}
					}
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// Creates the image once, hidden until SourceImageUp shows it. It is inserted after the
		/// bar when the bar exists, which keeps it before the label, and the stored inner margin is
		/// applied.
		/// </summary>
		private void CheckTheObject()
		{
			try
			{
				if (theObject == null)
				{
					theObject = new CMyImage();
					if (aBar != null)
					{
						LayoutRoot.Children.Insert(1, theObject);
					}
					else
					{
						LayoutRoot.Children.Insert(0, theObject);
					}
					theObject.SetValue(Grid.ColumnProperty, 1);
					theObject.Aspect = Aspect.AspectFit;
					theObject.InputTransparent = true;
					theObject.IsVisible = false;
					theObject.HorizontalOptions = LayoutOptions.Center;
					theObject.VerticalOptions = LayoutOptions.Center;
					theObject.Cache = ImageCacheModeFlags.CacheGlobal;
					theObject.Scale = 1;
					InnerMarginChanged();
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}

		/// <summary>
		/// Only the image takes the inner margin. The call does nothing while the image does not
		/// exist, and CheckTheObject calls it again when it creates the image.
		/// </summary>
		private void InnerMarginChanged()
		{
			if (theObject != null)
			{
				theObject.Margin = m_InnerMargin;
			}
		}

		#endregion Methods
	}


}
