/*
 * Back action callback that returns bool; with several handlers attached, only the last handler's
 * result is returned.
 */
namespace VTA
{
    public delegate bool VTA_BasePage_BackActionEvent();
}
