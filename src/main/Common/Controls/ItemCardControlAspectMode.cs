/*
 * Chooses which item card dimension leads, if any; the default value 0 means none.
 */
using Xamarin.Forms;

namespace VTA
{
    public enum ItemCardControlAspectMode
    {
        ItemCardControlAspectMode_None = 0,
        ItemCardControlAspectMode_WidthMaster,
        ItemCardControlAspectMode_HeightMaster,
    }
}
