/*
 * Applies a font family, size and attributes to a label, entry or picker from one style value,
 * whose number encodes size group times eight plus cut. Each part is looked up by table index,
 * family and size through the application resources. Size falls back to fixed numbers when its
 * resource is absent, and exceptions go to App.HandleError.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace VTA
{
    /// <summary>
    /// Setzt Schriftart, -größe und -attribute nach CMyLabelFontSizesStyles
    /// (Größe XXS..XXL, Schnitt R/B/I/BI/L/LI/SB/SBI).
    /// Größen: Ressourcen "Font_XXS".."Font_XXL" der Seiten-Dictionaries,
    /// Schriften: die CVSourceSans*-OnPlatform-Ressourcen im GlobalResDict.
    /// </summary>
    public static class CFontStyle
    {
        #region Tabellen

        // Reihenfolge wie in CMyLabelFontSizesStyles: 8 Schnitte je Größe
        private static readonly string[] m_SizeKeys = { "Font_XXS", "Font_XS", "Font_S", "Font_M", "Font_XM", "Font_L", "Font_XL", "Font_XXL" };

        // falls die Ressource fehlt (Werte des PhoneResDict)
        private static readonly double[] m_SizeDefaults = { 14, 14, 16, 16, 16, 18, 20, 20 };

        // R, B, I, BI, L, LI, SB, SBI
        private static readonly string[] m_FontKeys = { "CVSourceSansRegular", "CVSourceSansBold", "CVSourceSansItalic", "CV_SourceSans_BoldItalic",
                                                        "CV_SourceSans_Light", "CV_SourceSans_LightItalic", "CV_SourceSans_Semibold", "CV_SourceSans_SemiboldItalic" };

        /// <summary>
        /// L and LI use no bold because their weight comes from the light font family; SB and SBI
        /// use Bold to go with the semibold families.
        /// </summary>
        private static readonly FontAttributes[] m_Attributes = { FontAttributes.None, FontAttributes.Bold, FontAttributes.Italic, FontAttributes.Bold | FontAttributes.Italic,
                                                                  FontAttributes.None, FontAttributes.Italic, FontAttributes.Bold, FontAttributes.Bold | FontAttributes.Italic };

        #endregion

        #region Get

        /// <summary>
        /// The family is set before size and attributes. m_Size is taken from FontSize after the
        /// assignment, so it holds the value that was actually applied.
        /// </summary>
        public static void Get(CMyLabel aLabel, CMyLabelFontSizesStyles eStyle)
        {
            try
            {
                if (aLabel == null)
                    return;
                aLabel.FontFamily = GetFontFamily(eStyle);
                aLabel.FontSize = GetFontSize(eStyle);
                aLabel.FontAttributes = GetFontAttributes(eStyle);
                aLabel.m_Size = aLabel.FontSize;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public static void Get(CMyEntry aEntry, CMyLabelFontSizesStyles eStyle)
        {
            try
            {
                if (aEntry == null)
                    return;
                aEntry.FontFamily = GetFontFamily(eStyle);
                aEntry.FontSize = GetFontSize(eStyle);
                aEntry.FontAttributes = GetFontAttributes(eStyle);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public static void Get(CMyPicker aPicker, CMyLabelFontSizesStyles eStyle)
        {
            try
            {
                if (aPicker == null)
                    return;
                aPicker.FontFamily = GetFontFamily(eStyle);
                aPicker.FontSize = GetFontSize(eStyle);
                aPicker.FontAttributes = GetFontAttributes(eStyle);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Schriftgröße (Zahl oder Text mit Dezimalpunkt), unabhängig von der Kultur des Geräts
        /// </summary>
        public static bool TryParseSize(object value, out double dblSize)
        {
            // The value is first turned into invariant text, so 12.5 becomes "12.5". A comma
            // string such as "12,5" fails because NumberStyles.Float allows no group separator,
            // and null becomes "", which fails as well.
            return Double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out dblSize);
        }

        #endregion

        #region Hilfsfunktionen

        /// <summary>
        /// Font-Familie (Wert der OnPlatform-Ressource für diese Plattform)
        /// </summary>
        private static string GetFontFamily(CMyLabelFontSizesStyles eStyle)
        {
            // For style value 27, the cut index 27 % 8 = 3 selects the bold italic family. An
            // OnPlatform resource is converted to this platform's string, and a missing key gives
            // null.
            object aRes = GetResource(m_FontKeys[(int)eStyle % 8]);
            if (aRes is OnPlatform<string>)
                return (string)(OnPlatform<string>)aRes;
            return aRes as string;
        }

        private static double GetFontSize(CMyLabelFontSizesStyles eStyle)
        {
            // Style value 27 gives 27 / 8 = 3, which selects "Font_M". The extra % 8 wraps larger
            // values, so 70 gives 8 % 8 = 0, which is "Font_XXS". Negative values throw, and the
            // Get methods log that.
            int nSize = ((int)eStyle / 8) % 8;
            object aRes = GetResource(m_SizeKeys[nSize]);
            if (aRes is double)
                return (double)aRes;
            return m_SizeDefaults[nSize];
        }

        private static FontAttributes GetFontAttributes(CMyLabelFontSizesStyles eStyle)
        {
            return m_Attributes[(int)eStyle % 8];
        }

        /// <summary>
        /// Returns null when there is no application, no resources or no such key, which sends
        /// callers to their fallbacks.
        /// </summary>
        private static object GetResource(string sKey)
        {
            object aRes = null;
            if (Application.Current != null && Application.Current.Resources != null)
                Application.Current.Resources.TryGetValue(sKey, out aRes);
            return aRes;
        }

        #endregion
    }
}
