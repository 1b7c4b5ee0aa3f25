/*
 * A resource dictionary whose entries come from its paired XAML, which is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlsResDict_Tablet_LS : ResourceDictionary
    {
        public ControlsResDict_Tablet_LS()
        {
            // Fills the dictionary from that XAML; without this call it stays empty.
            InitializeComponent();
        }
    }
}
