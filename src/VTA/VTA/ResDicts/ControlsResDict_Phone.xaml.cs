  /*
   * Backs a XAML resource dictionary whose entries load on construction.
   */
  using System.Runtime.CompilerServices;
  using Xamarin.Essentials;
  using Xamarin.Forms;
  using Xamarin.Forms.Xaml;

namespace VTA {
    public partial class ControlsResDict_Phone : ResourceDictionary
    {
        public ControlsResDict_Phone ()
        {
            // Loads the paired XAML's resources; without this call the dictionary stays empty.
            InitializeComponent ();
        }
    }
}
