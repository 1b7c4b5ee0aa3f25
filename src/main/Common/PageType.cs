/*
 * Names the page kinds, numbered from None = 0 through VTA_TTSSettingsPage = 17, so a zero value
 * means no page type.
 */
namespace VTA
{
    public enum PageType
    {
        None = 0,
        VTA_ShopPage,
        VTA_ExecPage,
        VTA_ResultPage,
        VTA_PausePage,
        VTA_EmptyPage,
        VTA_WebPage,
        VTA_MyProductsPage,
        VTA_ShopFilterPage,
        VTA_LinesSelectionPage,
        VTA_ContentSelectionPage,
        VTA_Verben_ContentSelectionPage,
        VTA_ExecTypeSelectionPage,
        VTA_StatisticsPage,
        VTA_DictionaryPage,
        VTA_UserWordsPage,
        VTA_ServicePage,
        VTA_TTSSettingsPage
    }
}
