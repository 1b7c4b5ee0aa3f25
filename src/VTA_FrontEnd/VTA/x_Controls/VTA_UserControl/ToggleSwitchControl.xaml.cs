/*
 * Draws a toggle switch whose state is just the knob's horizontal offset: on means the knob rests
 * at the right end of its travel. SizeChanged works out that travel from the current size, then
 * re-reads the state from the binding context. A press followed by a release animates the knob to
 * the other end and then raises ToggleSwitchControlToggled with the new state.
 */
using System;
using System.Threading.Tasks;
using VTA;
using TouchTracking;
using Xamarin.Forms;

namespace VTA_UserControl
{
	public partial class ToggleSwitchControl : CMyGrid
	{
		public event ToggleSwitchControlToggled						ToggleSwitchControlToggled;

		private Boolean												m_bPressed = false;
		private Point												m_StartPoint;

		private int													m_nMaxTransX;
		/// <summary>
		/// Midpoint of the knob travel, used to decide which end a toggle moves the knob to.
		/// </summary>
		private int													m_nMagicPos;
		private Boolean												m_bMoved = false;

		public static readonly BindableProperty						IsOnProperty = BindableProperty.Create("IsOn", typeof(Boolean), typeof(ToggleSwitchControl), false, BindingMode.OneWay);

		public ToggleSwitchControl()
		{
			try {
				InitializeComponent();

				aSlider.BorderColor = App.GetResColor("VTA_Grey_F5");
				aSlider.HasShadow = false;
			} catch (Exception ex) {
				App.HandleError(ex);
			}
		}


		/// <summary>
		/// On finalization, drops the bindings and detaches every event handler on the main thread;
		/// errors there are ignored.
		/// </summary>
		~ToggleSwitchControl()
		{
			try {
				UnapplyBindings();

				Device.BeginInvokeOnMainThread(() => {
					try {
						if (ToggleSwitchControlToggled != null) {
							foreach (ToggleSwitchControlToggled d in ToggleSwitchControlToggled.GetInvocationList()) ToggleSwitchControlToggled -= d;
							ToggleSwitchControlToggled = null;
						}

					} catch { }
				});
			} catch (Exception ex) {
				App.HandleError(ex);
			}
		}


		void ToggleSwitchControlClass_SizeChanged(object sender, EventArgs e)
		{
			try {
				if (aSliderGrid.Height > -1) {
					aSliderGrid.WidthRequest = aSliderGrid.Height;
					aSlider.Layout(new Rectangle(0, 0, aSliderGrid.Height, aSliderGrid.Height));
					aSlider.CornerRadius = (float) (HeightRequest - aSlider.Margin.VerticalThickness) / 2;
					BkInactive.CornerRadius = (float) (HeightRequest - BkInactiveGrid.Margin.VerticalThickness) / 2;
					BkActive.TranslationX = -1 * Width;
					// The travel ends where the square knob touches the right edge; with Width 100
					// and Height 40, the maximum is 60 and the midpoint is 30.
					m_nMaxTransX = (int) (Width - aSliderGrid.WidthRequest);
					m_nMagicPos = (int) (Width / 2 - aSliderGrid.WidthRequest / 2);
					// Re-applies the bound state now that the travel is known, because IsOn
					// positions depend on it.
					ToggleSwitchControlClass_BindingContextChanged(sender, e);
				}
			} catch (Exception ex) {
				App.HandleError(ex);
			}
		}


		void ToggleSwitchControlClass_BindingContextChanged(object sender, EventArgs e)
		{
			try {
				if (BindingContext != null) {
					// The type must match exactly, so subclasses are not read; IsOn is written
					// only when it differs.
					if (BindingContext.GetType() == typeof(CUnit)) {
						if (IsOn != ((CUnit) BindingContext).IsSelected) IsOn = ((CUnit) BindingContext).IsSelected;
					}
					else if (BindingContext.GetType() == typeof(CProductSettingsData)) {
						if (IsOn != ((CProductSettingsData) BindingContext).bRandomTrainingOrder) IsOn = ((CProductSettingsData) BindingContext).bRandomTrainingOrder;
					}
				}

			} catch (Exception ex) {
				App.HandleError(ex);
			}
		}


		public Boolean IsOn
		{
			// True only when the knob rests exactly at the right end, so it reads false while an
			// animation is running.
			get { return aSlider.TranslationX == m_nMaxTransX; }
			set
			{
				if (AnimateIsOn) DoAnimate(value);
				else SetSliderPos(value ? m_nMaxTransX : 0);
			}
		}


		public Boolean AnimateIsOn { get; set; } = false;


		async Task DoToggle(Boolean bMode)
		{
			try {
				// With bMode false, a knob left of the midpoint goes on and one right of it goes
				// off: at 0 with a midpoint of 30, it animates to on.
				await DoAnimate(bMode ? aSlider.TranslationX >= m_nMagicPos: aSlider.TranslationX < m_nMagicPos);
				ToggleSwitchControlToggled?.Invoke(this, IsOn);
			} catch (Exception ex) {
				App.HandleError(ex);
			}
		}


		public async Task Animate(Boolean bOn)
		{
			await DoAnimate(bOn);
		}


		async Task DoAnimate(Boolean bOn)
		{
			try {
				uint nAnimTempoFactor = (uint) ((m_nMaxTransX - aSlider.TranslationX) / m_nMaxTransX);		// Animate just remaining slider part
				if (bOn == false) nAnimTempoFactor = 1 - nAnimTempoFactor;

				int nPos = bOn ? m_nMaxTransX : 0;
				BkActive.TranslateTo(nPos + aSliderGrid.WidthRequest / 2 - Width, 0, 250u * nAnimTempoFactor);
				await aSlider.TranslateTo(nPos, 0, 250u * nAnimTempoFactor);
			} catch (Exception ex) {
				App.HandleError(ex);
			}
		}


		void SetSliderPos(int nPos)
		{
			try {
				int nNewPos = Math.Min(m_nMaxTransX, Math.Max(0, nPos));
				aSlider.TranslationX = nNewPos;

				// Places the active background at the knob centre minus Width: a knob at 60 with
				// width 40 and Width 100 gives -40.
				nNewPos = (int) (aSlider.TranslationX + aSliderGrid.WidthRequest / 2 - Width);
				BkActive.TranslationX = nNewPos;
			} catch (Exception ex) {
				App.HandleError(ex);
			}
		}


		public void TouchEffect_TouchAction(object sender, TouchActionEventArgs args, TouchActionButtonType button)
		{
			try {
				switch (args.Type) {
					case TouchActionType.Pressed:
						m_bPressed = true;
						m_StartPoint = args.Location;
						break;
					case TouchActionType.Entered:
						break;

					case TouchActionType.Released:
						// Toggles only when the press began on this control; Exited and Cancelled
						// clear the flag, so a later release does nothing.
						if (m_bPressed) DoToggle(m_bMoved);
						m_bPressed = false;
						m_bMoved = false;
						break;

					case TouchActionType.Exited:
						m_bPressed = false;
						m_bMoved = false;
						break;
					case TouchActionType.Cancelled:
						m_bPressed = false;
						m_bMoved = false;
						break;

					case TouchActionType.Holding:
						break;
				}
			} catch (Exception ex) {
				App.HandleError(ex);
			}
		}
	}
}
