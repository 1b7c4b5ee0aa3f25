namespace VTA_UserControl
{
    /// <summary>
    /// Modi für MenuControl.SetMenuMode(int)
    /// </summary>
    public static class MenuModes
    {
        /// <summary>Menü der Inhalte</summary>
        public const int Startpage = 0;
        /// <summary>Produkteinstellungen</summary>
        public const int SelectContent = 1;
        /// <summary>Eigene Wörter</summary>
        public const int UserWords = 2;
    }
}
