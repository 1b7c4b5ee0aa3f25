/*
 * Audio source choices numbered 0 to 4; the values are consecutive, so compare them rather than
 * combine them.
 */
namespace VTA
{
    public enum DataProviderPlayAudioFlags
    {
        None = 0,
        FromResource = 1,
        FromZip = 2,
        FromIso = 3,
        FromServer = 4
    }
}
