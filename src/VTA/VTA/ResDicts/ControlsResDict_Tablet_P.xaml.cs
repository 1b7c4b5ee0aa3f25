/*
 * Code-behind whose constructor fills the resource dictionary from its paired XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
	public partial class ControlsResDict_Tablet_P : ResourceDictionary
	{
		public ControlsResDict_Tablet_P()
		{
			// Without this call, the dictionary's XAML-defined resources are never loaded.
			InitializeComponent();
		}
	}
}
