/*
 * Declares a bindable object that holds no state and defines no behavior.
 */
using System.ComponentModel;
using Xamarin.Forms;

namespace VTA
{
    /// <summary>
    /// BindableObject already supplies PropertyChanged, so listing INotifyPropertyChanged adds no
    /// members.
    /// </summary>
    public class CVTA_PausePageLogic : BindableObject, INotifyPropertyChanged
    {
        public CVTA_PausePageLogic()
        {
        }

        ~CVTA_PausePageLogic()
        {
        }
    }
}
