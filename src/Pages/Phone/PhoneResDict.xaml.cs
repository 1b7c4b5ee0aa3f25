/*
 * A resource dictionary whose entries come from its compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhoneResDict : ResourceDictionary
    {
        #region CONSTRUCTOR, INITIALIZATION
        public PhoneResDict()
        {
            // Loads the entries declared in the paired XAML into this dictionary.
            InitializeComponent();
        }
        #endregion
    }
}
