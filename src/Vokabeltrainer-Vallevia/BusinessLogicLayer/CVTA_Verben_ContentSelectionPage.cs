using System.ComponentModel;
using Xamarin.Forms;
using VTA.DataLayer;
using VTA.RES;
using static VTA.CDefinitions;
namespace VTA
{
    public class CVTA_Verben_ContentSelectionPageLogic : BindableObject, INotifyPropertyChanged
    {
        public CVTA_Verben_ContentSelectionPageLogic()
        {
        }

        ~CVTA_Verben_ContentSelectionPageLogic()
        {
        }
    }
}
