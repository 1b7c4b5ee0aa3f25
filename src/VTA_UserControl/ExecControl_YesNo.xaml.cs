/*
 * A yes/no step control whose result comes from the user's button choice. The click handler
 * records whether OK was pressed and sets the evaluation flag. Initialize resets the choice to no.
 * Evaluate maps the stored choice to an OK or NOK code.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Lottie.Forms;

namespace VTA_UserControl
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExecControl_YesNo : ExecControl_Base
    {
        private bool m_bOK;

        public ExecControl_YesNo ()
		{
            try
            {
                this.InitializeComponent();
            }
            catch (Exception exx)
            {
                VTA.App.HandleError(exx);
            }
        }

        public override void Initialize( string sID )
        {
            try
            {
                this.m_bOK = false;
            }
            catch (Exception exx)
            {
                VTA.App.HandleError(exx);
            }
        }

        public override bool CanEvaluate()
        {
            return this.m_bCanEvaluate;
        }

        public override int Evaluate()
        {
            // Before any button click, or after Initialize, the choice is false, so the result is
            // NOK.
            if ( this.m_bOK == false )
            {
                return (int)eExecEvalutions.eEval_NOK;
            }
            return (int)eExecEvalutions.eEval_OK;
        }

        private void aBtn_ButtonStateControlClicked( Object sender )
        {
            try
            {
                // Any sender other than aBtnOK counts as a no.
                this.m_bOK = ( sender == this.aBtnOK );
                m_bCanEvaluate = true;
            }
            catch (Exception exx)
            {
                VTA.App.HandleError(exx);
            }
        }

    }
}
