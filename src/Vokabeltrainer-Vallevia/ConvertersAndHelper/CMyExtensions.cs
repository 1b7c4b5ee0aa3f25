using System.Globalization;

namespace VTA
{
    /// <summary>
    /// Erweiterungsmethoden
    /// </summary>
    public static class CMyExtensions
    {
        /// <summary>
        /// String -> int (0, wenn keine Zahl)
        /// </summary>
        public static int ToInt(this string sValue)
        {
            int nRes;
            if (int.TryParse(sValue?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out nRes))
                return nRes;
            return 0;
        }
    }
}
