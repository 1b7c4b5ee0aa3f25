using System.Runtime.CompilerServices;
using VTA_UserControl;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
    public sealed partial class VTA_DictionaryPage : CPageBaseGrid
    {
        
    }
}
