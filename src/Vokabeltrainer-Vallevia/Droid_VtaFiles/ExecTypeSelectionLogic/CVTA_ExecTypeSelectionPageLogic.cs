using System.ComponentModel;
using Xamarin.Forms;

using VTA.Language_Dependent.Core;
using VTA.RES;
using VTA.Language_Dependent.Core.PurchaseAbstrakt;
using VTA.Language_Dependent.Core.GuidedTours;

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
