namespace VTA_UserControl
{
    /// <summary>
    /// Ergebnis von ExecControl_Base.Evaluate() (als int)
    /// </summary>
    public enum eExecEvalutions
    {
        eEval_NOK = 0,
        eEval_OK = 1
    }
}
