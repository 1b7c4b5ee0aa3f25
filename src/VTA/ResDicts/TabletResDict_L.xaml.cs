using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VTA;
using VTA.Lib;
using VTA.DL;
using VTA.Classes;
using VTA.Lib.Database;
using VTA.RES;

namespace VTA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TabletResDict_L : ResourceDictionary
    {
        public TabletResDict_L()
        {
            InitializeComponent();
        }
    }
}
