/*
 * Kinds of downloadable content, from catalog to audio list, with DLT_None = 0 as the default.
 */
namespace VTA
{
    public enum DownloadType
    {
        DLT_None = 0,
        DLT_Catalog,
        DLT_Package,
        DLT_Toc,
        DLT_Icon,
        DLT_Audio,
        DLT_AudioList
    }
}
