namespace VTA
{
    /// <summary>
    /// Visuelle Zustände der Controls (siehe PickerControl.HandleState)
    /// </summary>
    public static class CMyControl
    {
        public const int CMyControl_State_Normal = 0;
        public const int CMyControl_State_Highlighted = 1;
        public const int CMyControl_State_Pressed = 2;
    }
}
