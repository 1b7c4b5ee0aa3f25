/*
 * Creates a Xamarin.Forms resource dictionary whose entries are loaded by InitializeComponent on
 * construction.
 */
namespace VTA
{
    public partial class ControlsResDict_Tablet_PS : global::Xamarin.Forms.ResourceDictionary
    {
		public ControlsResDict_Tablet_PS() {
			InitializeComponent();
		}
    }
}
