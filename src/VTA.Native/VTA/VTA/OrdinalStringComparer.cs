/*
 * Orders strings so that runs of digits compare by numeric value and all other characters by code
 * unit, which puts "1", "2", "10" in that order; null sorts before any string.
 */
using System;
using System.Collections.Generic;

namespace VTA
{
    /// <summary>
    /// Sortiert Unit-/Seitennummern in Zahlenreihenfolge ("1", "2", "10"):
    /// Ziffernfolgen werden als Zahl verglichen, der Rest ordinal.
    /// </summary>
    public class OrdinalStringComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            // Null sorts before any string, and two nulls compare equal.
            if (x == null || y == null)
                return x == null ? (y == null ? 0 : -1) : 1;

            int nX = 0, nY = 0;
            while (nX < x.Length && nY < y.Length)
            {
                if (char.IsDigit(x[nX]) && char.IsDigit(y[nY]))
                {
                    int nStartX = nX, nStartY = nY;
                    while (nX < x.Length && char.IsDigit(x[nX])) nX++;
                    while (nY < y.Length && char.IsDigit(y[nY])) nY++;
                    // Leading zeros are stripped so that "007" and "7" tie at this step; comparing
                    // lengths first and then digits avoids integer overflow on long digit runs.
                    string sNumX = x.Substring(nStartX, nX - nStartX).TrimStart('0');
                    string sNumY = y.Substring(nStartY, nY - nStartY).TrimStart('0');
                    // längere Zahl (ohne führende Nullen) ist größer, sonst ziffernweise
                    if (sNumX.Length != sNumY.Length)
                        return sNumX.Length < sNumY.Length ? -1 : 1;
                    int nRes = string.CompareOrdinal(sNumX, sNumY);
                    if (nRes != 0)
                        return nRes;
                }
                else
                {
                    if (x[nX] != y[nY])
                        return x[nX] < y[nY] ? -1 : 1;
                    nX++;
                    nY++;
                }
            }
            // When one string runs out first it is a prefix under these rules and sorts first; for
            // example, "Unit 2" comes before "Unit 2a".
            if (nX < x.Length || nY < y.Length)
                return nX < x.Length ? 1 : -1;
            // Strings that tie under the numeric rule, such as "a07" and "a7", fall back to plain
            // ordinal order, so only identical strings return 0.
            return string.CompareOrdinal(x, y);
        }
    }
}
