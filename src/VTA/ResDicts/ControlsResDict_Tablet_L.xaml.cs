/*
 * Backs a XAML resource dictionary whose markup-defined resources load at construction.
 */
using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA {
	public partial class ControlsResDict_Tablet_L : ResourceDictionary {
		/// <summary>
		/// InitializeComponent adds the XAML resources; without it the dictionary stays empty.
		/// </summary>
		public ControlsResDict_Tablet_L()
			=> InitializeComponent();
	}
}
