/*
 * Code-behind for a XAML-declared resource dictionary that is compiled at build time and filled
 * when constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
    [XamlCompilation(XamlCompilationOptions.Compile)] 
    public partial class TabletResDict_PS : ResourceDictionary
    {
        public TabletResDict_PS()
        {
            // Adds the resources declared in the paired XAML; without this call they are never
            // loaded.
            InitializeComponent();
        }
    }
}
