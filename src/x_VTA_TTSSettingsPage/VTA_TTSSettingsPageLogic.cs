namespace VTA
{
    /// <summary>
    /// Logik der TTS-Einstellungsseite
    /// </summary>
    public class VTA_TTSSettingsPageLogic
    {
        public VTA_TTSSettingsPageLogic()
        {
        }
    }
}
