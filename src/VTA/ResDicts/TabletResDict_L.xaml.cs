/*
 * A compiled XAML resource dictionary that gets its resources from its paired markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VTA;
using VTA.RES;

namespace VTA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TabletResDict_L : ResourceDictionary
    {
        public TabletResDict_L()
        {
            // Without this call, the markup's resources never load and the dictionary stays empty.
            InitializeComponent();
        }
    }
}
