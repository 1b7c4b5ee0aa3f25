/*
 * Code-behind for a XAML resource dictionary whose entries live in markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
    public partial class TabletResDict_P : ResourceDictionary
    {
        public TabletResDict_P()
        {
            // Loads the markup entries; without this call the dictionary stays empty.
            InitializeComponent();
        }   
    }
}
