namespace VTA
{
    /// <summary>
    /// IDs der App-eigenen Zeichenketten, die App.GetString liefert (Schlüssel und IV für CEncrypter, base64).
    /// Die Werte stehen unter gleichem Namen in AppResources.resx.
    /// </summary>
    public enum AppStringResources
    {
        APP_KEY,
        APP_VECTOR
    }
}
