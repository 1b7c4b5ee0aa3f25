/*
 * Declares a bindable class with no members; its constructor and finalizer both do nothing.
 */
using System.ComponentModel;
using Xamarin.Forms;

using VTA.RES;

namespace VTA
{
    public class CVTA_ExecTypeSelectionPageLogic : BindableObject, INotifyPropertyChanged
	{
        public CVTA_ExecTypeSelectionPageLogic()
		{
		}

        ~CVTA_ExecTypeSelectionPageLogic()
        {
        }
    }
}
