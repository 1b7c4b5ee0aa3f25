/*
 * Code-behind for a XAML resource dictionary whose markup is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GlobalResDict : ResourceDictionary
    {
        public GlobalResDict()
        {
            // Loads the resources declared in the paired XAML into this dictionary.
            InitializeComponent();
        }
    }
}
