/*
 * Declares a bindable logic class that holds no state and does nothing beyond construction.
 */
using System.ComponentModel;
using Xamarin.Forms;
using VTA.RES;
namespace VTA
{
    /// <summary>
    /// BindableObject already implements INotifyPropertyChanged, so listing it here adds no
    /// members.
    /// </summary>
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
