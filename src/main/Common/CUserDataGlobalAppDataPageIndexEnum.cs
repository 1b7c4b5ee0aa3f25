/*
 * Indexes pages and exercise pages, numbered consecutively from ContentSelectionPage = 0 to
 * ServicePage = 15.
 */
namespace VTA
{
    public enum CUserDataGlobalAppDataPageIndexEnum
    {
        /// <summary>
        /// -1 marks no page and lies outside the 0-based range.
        /// </summary>
        none = -1,
        ContentSelectionPage = 0,
        Verben_ContentSelectionPage,
        ExecPage_Global,
        ExecPage_WarmUp_1,
        ExecPage_WarmUp_2,
        ExecPage_Training_1,
        ExecPage_Training_2,
        ExecPage_MC_1,
        ExecPage_MC_2,
        ExecPage_DTG_1,
        ExecPage_DTG_2,
        ExecPage_Gap_1,
        ExecPage_Gap_2,
        ExecTypeSelectionPage,
        DictPage,
        ServicePage
    }
}
