/*
 * Turns HTML-like item text into a FormattedString by scanning it character by character. Text
 * runs go into a buffer that is flushed as one Span whenever a tag starts. Each opening tag pushes
 * the current format onto a stack and works on a clone; the matching closing tag pops it back. Tag
 * and style attributes set bold, italic, color, size and font family. Any property a tag does not
 * set comes from the optional label at the time the Span is created. Block tags (div, p) and br
 * insert line breaks, but only between pieces of content. Any exception goes to `App.HandleError`,
 * and the spans built so far are returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using Xamarin.Forms;

namespace VTA
{
    /// <summary>
    /// Wandelt den HTML-artigen Text der Items (div, p, br, b/strong, i/em,
    /// span style="color:..;font-weight:bold;font-style:italic", font color/size/face, Entities)
    /// in einen FormattedString aus Spans um. Der Text selbst bleibt erhalten,
    /// FormattedString.ToString() liefert ihn als reinen Text.
    /// </summary>
    public static class CHtml2XamlConverter
    {
        #region Formatstatus

        /// <summary>
        /// The formatting state of one text run. A `dblFontSize` of -1 or a null color or family
        /// means "not set", and `CreateSpan` then falls back to the label.
        /// </summary>
        private class CSpanFormat
        {
            public FontAttributes Attributes = FontAttributes.None;
            public Color? TextColor = null;
            public double dblFontSize = -1;
            public string sFontFamily = null;

            public CSpanFormat Clone()
            {
                // A shallow copy is enough because all fields are value types or immutable
                // strings, so changes to the clone never reach the format saved on the stack.
                return (CSpanFormat)MemberwiseClone();
            }
        }

        #endregion

        /// <summary>
        /// HTML -> FormattedString
        /// </summary>
        /// <param name="sHtml">Text des Items</param>
        /// <param name="aLabel">Label, dessen Schrift die Spans übernehmen (darf null sein)</param>
        public static FormattedString Convert2Xaml(string sHtml, CMyLabel aLabel)
        {
            // Created outside the try, so an exception still returns the spans already built.
            FormattedString aRes = new FormattedString();
            try
            {
                if (string.IsNullOrEmpty(sHtml))
                    return aRes;

                // Each entry pairs a tag name with the format that was current before that tag
                // opened; popping it restores that format.
                Stack<KeyValuePair<string, CSpanFormat>> aStack = new Stack<KeyValuePair<string, CSpanFormat>>();
                CSpanFormat aCur = new CSpanFormat();
                StringBuilder sbText = new StringBuilder();
                // `bHasContent` turns true with the first text span; `bBlockEnded` marks a
                // just-closed div or p, so the next text starts on a new line.
                bool bHasContent = false;
                bool bBlockEnded = false;

                // Text bis zum nächsten Tag als Span ablegen
                void Flush()
                {
                    if (sbText.Length == 0)
                        return;
                    // Entities are decoded once per collected run, for example "a&amp;b" becomes
                    // "a&b" before the Span is made.
                    string sText = WebUtility.HtmlDecode(sbText.ToString());
                    sbText.Clear();
                    if (sText.Length == 0)
                        return;
                    // Text nach einem Blockende beginnt in einer neuen Zeile
                    if (bBlockEnded && bHasContent && !EndsWithNewLine(aRes))
                        aRes.Spans.Add(CreateSpan(Environment.NewLine, aCur, aLabel));
                    bBlockEnded = false;
                    aRes.Spans.Add(CreateSpan(sText, aCur, aLabel));
                    bHasContent = true;
                }

                void AddLineBreak()
                {
                    Flush();
                    // Unlike block starts, br always adds a line break, even at the very beginning
                    // or right after another break.
                    aRes.Spans.Add(CreateSpan(Environment.NewLine, aCur, aLabel));
                    bBlockEnded = false;
                }

                // Blockelement: neue Zeile, wenn schon Text davor steht
                void StartBlock()
                {
                    Flush();
                    // "A<div>B" gives "A", NewLine, "B"; "<div>B" at the start, or a div right
                    // after a br, adds no empty line.
                    if (bHasContent && !EndsWithNewLine(aRes))
                        AddLineBreak();
                }

                int nPos = 0;
                while (nPos < sHtml.Length)
                {
                    char c = sHtml[nPos];
                    // A '<' is a tag only if a '>' follows somewhere and the next character is a
                    // letter or '/'. Otherwise, as in "a < b", it stays text.
                    int nEnd = c == '<' ? sHtml.IndexOf('>', nPos + 1) : -1;
                    if (nEnd < 0 || !IsTag(sHtml, nPos))
                    {
                        sbText.Append(c);
                        nPos++;
                        continue;
                    }

                    string sTag = sHtml.Substring(nPos + 1, nEnd - nPos - 1).Trim();
                    nPos = nEnd + 1;

                    // "<br/>" is self-closing and "</b>" is closing. Trimming the slashes
                    // afterwards leaves the bare "br" or "b" for the name lookup.
                    bool bClosing = sTag.StartsWith("/");
                    bool bSelfClosing = sTag.EndsWith("/");
                    sTag = sTag.Trim('/').Trim();
                    string sName = GetTagName(sTag);

                    // Checked before `bClosing`, so "</br>" and "<br/>" also produce a line break.
                    if (sName == "br")
                    {
                        AddLineBreak();
                        continue;
                    }

                    if (bClosing)
                    {
                        Flush();
                        if (sName == "div" || sName == "p")
                            bBlockEnded = true;
                        // bis zum passenden öffnenden Tag zurück (unbekannte schließende Tags ignorieren)
                        bool bOpen = false;
                        // The stack is scanned first. A closing tag whose name was never opened
                        // pops nothing and changes no format.
                        foreach (KeyValuePair<string, CSpanFormat> aItem in aStack)
                            bOpen |= aItem.Key == sName;
                        // Pops down to the matching tag, which also closes unclosed tags inside
                        // it: in "<b><i>x</b>y", "y" gets the format from before the b.
                        while (bOpen && aStack.Count > 0)
                        {
                            KeyValuePair<string, CSpanFormat> aTop = aStack.Pop();
                            aCur = aTop.Value;
                            if (aTop.Key == sName)
                                break;
                        }
                        continue;
                    }

                    // Opening blocks may need a line break; other tags only flush, so the text
                    // before them keeps the old format.
                    if (sName == "div" || sName == "p")
                        StartBlock();
                    else
                        Flush();

                    // Self-closing tags such as "<span/>" push nothing and change no format,
                    // though a self-closing div still starts a block.
                    if (bSelfClosing)
                        continue;

                    // The unchanged format is pushed before cloning, so the closing tag restores
                    // it exactly. Unknown names such as span or font are pushed as well, so their
                    // closing tags pop correctly.
                    aStack.Push(new KeyValuePair<string, CSpanFormat>(sName, aCur));
                    aCur = aCur.Clone();

                    switch (sName)
                    {
                        case "b":
                        case "strong":
                            aCur.Attributes |= FontAttributes.Bold;
                            break;
                        case "i":
                        case "em":
                            aCur.Attributes |= FontAttributes.Italic;
                            break;
                    }

                    // Tag attributes are applied in the order color, size, face, style. Style
                    // comes last, so `style="color:red"` wins over a `color` attribute on the same
                    // tag.
                    Dictionary<string, string> aAttr = GetAttributes(sTag);
                    string sValue;
                    if (aAttr.TryGetValue("color", out sValue))
                        ApplyColor(aCur, sValue);
                    if (aAttr.TryGetValue("size", out sValue))
                        ApplySize(aCur, sValue);
                    if (aAttr.TryGetValue("face", out sValue) && !string.IsNullOrEmpty(sValue))
                        aCur.sFontFamily = sValue;
                    if (aAttr.TryGetValue("style", out sValue))
                        ApplyStyle(aCur, sValue);
                }
                // The text after the last tag is still in the buffer and would be lost without
                // this flush.
                Flush();
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return aRes;
        }

        #region Hilfsfunktionen

        /// <summary>
        /// Each property comes from the format if set, otherwise from the label. With a null label,
        /// unset properties keep the Span defaults.
        /// </summary>
        private static Span CreateSpan(string sText, CSpanFormat aFormat, CMyLabel aLabel)
        {
            Span aSpan = new Span();
            aSpan.Text = sText;
            aSpan.FontAttributes = aFormat.Attributes;
            if (aFormat.TextColor.HasValue)
                aSpan.TextColor = aFormat.TextColor.Value;
            else if (aLabel != null)
                aSpan.TextColor = aLabel.TextColor;

            if (aFormat.dblFontSize > 0)
                aSpan.FontSize = aFormat.dblFontSize;
            else if (aLabel != null)
                aSpan.FontSize = aLabel.FontSize;

            if (!string.IsNullOrEmpty(aFormat.sFontFamily))
                aSpan.FontFamily = aFormat.sFontFamily;
            else if (aLabel != null)
                aSpan.FontFamily = aLabel.FontFamily;
            return aSpan;
        }

        private static bool EndsWithNewLine(FormattedString aFS)
        {
            // An empty result counts as starting on a new line, so no block ever inserts a leading
            // break.
            if (aFS.Spans.Count == 0)
                return true;
            string sLast = aFS.Spans[aFS.Spans.Count - 1].Text;
            // An empty last span also counts as a line end. The test on "\n" matches both "\n" and
            // "\r\n" forms of `Environment.NewLine`.
            return string.IsNullOrEmpty(sLast) || sLast.EndsWith("\n");
        }

        /// <summary>
        /// Ist an dieser Stelle ein Tag (und kein "&lt;" im Text wie "a < b")?
        /// </summary>
        private static bool IsTag(string sHtml, int nPos)
        {
            // A '<' that is the last character cannot open a tag.
            if (nPos + 1 >= sHtml.Length)
                return false;
            char c = sHtml[nPos + 1];
            return char.IsLetter(c) || c == '/';
        }

        private static string GetTagName(string sTag)
        {
            int n = 0;
            // The name is the leading run of letters and digits, lowercased: "H1 class=x" gives
            // "h1".
            while (n < sTag.Length && (char.IsLetterOrDigit(sTag[n])))
                n++;
            return sTag.Substring(0, n).ToLowerInvariant();
        }

        /// <summary>
        /// name="wert" / name='wert' / name=wert
        /// </summary>
        private static Dictionary<string, string> GetAttributes(string sTag)
        {
            Dictionary<string, string> aRes = new Dictionary<string, string>();
            // Attribute scanning starts right after the tag name.
            int n = GetTagName(sTag).Length;
            while (n < sTag.Length)
            {
                while (n < sTag.Length && char.IsWhiteSpace(sTag[n]))
                    n++;
                int nStart = n;
                // An attribute name ends at '=' or at whitespace.
                while (n < sTag.Length && sTag[n] != '=' && !char.IsWhiteSpace(sTag[n]))
                    n++;
                string sName = sTag.Substring(nStart, n - nStart).ToLowerInvariant();
                while (n < sTag.Length && char.IsWhiteSpace(sTag[n]))
                    n++;
                string sValue = "";
                // An attribute without '=' such as "<p hidden>" is stored with an empty value.
                if (n < sTag.Length && sTag[n] == '=')
                {
                    n++;
                    while (n < sTag.Length && char.IsWhiteSpace(sTag[n]))
                        n++;
                    if (n < sTag.Length && (sTag[n] == '"' || sTag[n] == '\''))
                    {
                        char cQuote = sTag[n++];
                        // An unclosed quote takes the rest of the tag as the value; n then goes
                        // past the end and the loop stops.
                        int nEnd = sTag.IndexOf(cQuote, n);
                        if (nEnd < 0)
                            nEnd = sTag.Length;
                        sValue = sTag.Substring(n, nEnd - n);
                        n = nEnd + 1;
                    }
                    else
                    {
                        nStart = n;
                        while (n < sTag.Length && !char.IsWhiteSpace(sTag[n]))
                            n++;
                        sValue = sTag.Substring(nStart, n - nStart);
                    }
                }
                // A repeated attribute overwrites the earlier one. An empty name (at a stray '=')
                // is dropped, and its value is skipped.
                if (sName.Length > 0)
                    aRes[sName] = WebUtility.HtmlDecode(sValue);
                else
                    n++;
            }
            return aRes;
        }

        /// <summary>
        /// style="color:#ff0000; font-weight:bold; font-style:italic; font-size:16px"
        /// </summary>
        private static void ApplyStyle(CSpanFormat aFormat, string sStyle)
        {
            // Declarations without ':' are skipped. Names are lowercased and trimmed, and unknown
            // ones are ignored.
            foreach (string sPart in sStyle.Split(';'))
            {
                int nPos = sPart.IndexOf(':');
                if (nPos < 0)
                    continue;
                string sName = sPart.Substring(0, nPos).Trim().ToLowerInvariant();
                string sValue = sPart.Substring(nPos + 1).Trim();
                switch (sName)
                {
                    case "color":
                        ApplyColor(aFormat, sValue);
                        break;
                    case "font-weight":
                        // Only "bold" and 600 to 900 set bold. Anything else ("normal", "400",
                        // "bolder") clears it, so `<b style="font-weight:normal">` is not bold,
                        // because style runs after the b case.
                        if (sValue.ToLowerInvariant() == "bold" || sValue == "600" || sValue == "700" || sValue == "800" || sValue == "900")
                            aFormat.Attributes |= FontAttributes.Bold;
                        else
                            aFormat.Attributes &= ~FontAttributes.Bold;
                        break;
                    case "font-style":
                        // Any value other than "italic" clears italic, even when an i or em tag
                        // set it.
                        if (sValue.ToLowerInvariant() == "italic")
                            aFormat.Attributes |= FontAttributes.Italic;
                        else
                            aFormat.Attributes &= ~FontAttributes.Italic;
                        break;
                    case "font-size":
                        ApplySize(aFormat, sValue);
                        break;
                    case "font-family":
                        // Quotes around the family are removed, for example "'Arial'" becomes
                        // Arial; a list such as "Arial, sans-serif" is kept whole.
                        aFormat.sFontFamily = sValue.Trim('"', '\'');
                        break;
                }
            }
        }

        private static void ApplySize(CSpanFormat aFormat, string sValue)
        {
            double dbl;
            // The px and pt units are dropped and the number is used as it is: "16px" gives 16 and
            // "12pt" gives 12. Values that do not parse (such as "1.5em"), zero or negative sizes
            // leave the size unchanged.
            string s = sValue.Trim().ToLowerInvariant().Replace("px", "").Replace("pt", "");
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out dbl) && dbl > 0)
                aFormat.dblFontSize = dbl;
        }

        /// <summary>
        /// #rgb, #rrggbb, #aarrggbb, rgb(r,g,b) und die gängigen Farbnamen
        /// </summary>
        private static void ApplyColor(CSpanFormat aFormat, string sValue)
        {
            string s = sValue.Trim().ToLowerInvariant();
            if (s.StartsWith("#"))
            {
                // Every value starting with '#' goes to `Color.FromHex` and never reaches the name
                // table.
                aFormat.TextColor = Color.FromHex(s);
                return;
            }
            if (s.StartsWith("rgb(") && s.EndsWith(")"))
            {
                // "rgb(255, 0, 0)" is split into "255", " 0", " 0" and each part is trimmed. Any
                // other part count or a non-integer part leaves the color unchanged.
                string[] aParts = s.Substring(4, s.Length - 5).Split(',');
                int r, g, b;
                if (aParts.Length == 3 && int.TryParse(aParts[0].Trim(), out r) && int.TryParse(aParts[1].Trim(), out g) && int.TryParse(aParts[2].Trim(), out b))
                    aFormat.TextColor = Color.FromRgb(r, g, b);
                return;
            }
            // Names not in this table leave the current color as it is.
            switch (s)
            {
                case "black": aFormat.TextColor = Color.FromHex("#000000"); break;
                case "white": aFormat.TextColor = Color.FromHex("#ffffff"); break;
                case "red": aFormat.TextColor = Color.FromHex("#ff0000"); break;
                case "green": aFormat.TextColor = Color.FromHex("#008000"); break;
                case "blue": aFormat.TextColor = Color.FromHex("#0000ff"); break;
                case "gray":
                case "grey": aFormat.TextColor = Color.FromHex("#808080"); break;
            }
        }

        #endregion
    }
}
