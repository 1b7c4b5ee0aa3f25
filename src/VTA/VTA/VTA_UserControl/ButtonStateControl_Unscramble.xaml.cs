/*
 * Grid control code-behind that exposes its XAML-declared button and two images to callers.
 */
using VTA;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA_UserControl
{ 
    public partial class ButtonStateControl_Unscramble : CMyGrid
    {
        public ButtonStateControl aButton { get { return Btn; } }
        public CMyImage aIcon { get { return theIcon; } }
        public CMyImage aIconBack { get { return theIconBack; } }

        public ButtonStateControl_Unscramble()
        {
            // Builds the XAML tree and assigns Btn, theIcon and theIconBack, which the accessors
            // return.
            InitializeComponent();
        }
    }
}
