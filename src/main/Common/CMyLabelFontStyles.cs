/*
 * Two label enums: eight font style variants, and a grid of eight prefixed rows with eight
 * suffixed members each.
 */
using Xamarin.Forms;

namespace VTA
{
    public enum CMyLabelFontStyles
    {
        Regular = 0,
        Italic,
        Bold,
        BoldItalic,
        Light,
        LightItalic,
        Semibold,
        SemiboldItalic
    };
    public enum CMyLabelFontSizesStyles
    {
        /// <summary>
        /// Each row holds eight members, so a member's value is its row index times eight plus its
        /// place in the row; MB is 3 * 8 + 1 = 25 and XXLSBI is 63.
        /// </summary>
        XXSR = 0, XXSB, XXSI, XXSBI, XXSL, XXSLI, XXSSB, XXSSBI, 
        XSR, XSB, XSI, XSBI, XSL, XSLI, XSSB, XSSBI, 
        SR, SB, SI, SBI, SL, SLI, SSB, SSBI, 
        MR, MB, MI, MBI, ML, MLI, MSB, MSBI, 
        XMR, XMB, XMI, XMBI, XML, XMLI, XMSB, XMSBI, 
        LR, LB, LI, LBI, LL, LLI, LSB, LSBI, 
        XLR, XLB, XLI, XLBI, XLL, XLLI, XLSB, XLSBI, 
        XXLR, XXLB, XXLI, XXLBI, XXLL, XXLLI, XXLSB, XXLSBI
    }
}
