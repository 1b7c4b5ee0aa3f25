// Stand-in for the Android device (its display): what the user sees of the shown page, as text. One line per visible
// element (type, x:Name, text, [tap] if it takes a tap), indented by depth; invisible subtrees (IsVisible false,
// Opacity 0, no size, outside the screen) are left out, as are unnamed containers without text that take no tap.
// Inside a ScrollView or ListView everything the user can scroll to counts as visible.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Launcher
{
    /// <summary>One visible element of the screen.</summary>
    internal sealed class ScreenItem
    {
        public Element Element;
        public int Depth;
        public string Name;
        public string Text;
        public bool Tappable;
        public bool Printed;
        public Rectangle Bounds;

        /// <summary>How the element is named in the Launcher's messages.</summary>
        public string Label => Element.GetType().Name + (Name != null ? " " + Name : "") + (Text != null ? " \"" + Text + "\"" : "");
    }

    internal sealed class Screen
    {
        private const int MaxText = 160;

        private readonly FormsPlatform m_Platform;
        private readonly Dictionary<INameScope, Dictionary<object, string>> m_Names = new Dictionary<INameScope, Dictionary<object, string>>();
        private readonly Dictionary<Element, Dictionary<object, string>> m_Fields = new Dictionary<Element, Dictionary<object, string>>();

        private Screen(FormsPlatform platform)
        {
            m_Platform = platform;
        }

        public List<ScreenItem> Items { get; } = new List<ScreenItem>();

        /// <summary>Reads the visible tree of the platform's page (call on the main thread).</summary>
        public static Screen Read(FormsPlatform platform)
        {
            Screen aScreen = new Screen(platform);
            if (platform?.Page != null)
            {
                Size aSize = platform.ScreenSize;
                aScreen.Walk(platform.Page, 0, 0, new Rectangle(0, 0, aSize.Width, aSize.Height), 0);
            }
            return aScreen;
        }

        public string Render()
        {
            StringBuilder aSB = new StringBuilder();
            foreach (ScreenItem aItem in Items.Where(i => i.Printed))
            {
                aSB.Append(' ', 2 * aItem.Depth).Append(aItem.Label).Append(Flags(aItem.Element, aItem.Tappable));
                if (aItem.Element is Page)
                {
                    aSB.Append(" (").Append(aItem.Bounds.Width).Append('x').Append(aItem.Bounds.Height).Append(')');
                }
                aSB.Append('\n');
            }
            return aSB.ToString();
        }

        #region Tree walk
        private void Walk(Element element, double dX, double dY, Rectangle clip, int nDepth)
        {
            double dChildX = dX, dChildY = dY;
            Rectangle aChildClip = clip;
            Rectangle aBounds = default(Rectangle);
            if (element is VisualElement aVisual)
            {
                if (!aVisual.IsVisible || aVisual.Opacity < 0.01 || aVisual.Scale <= 0 || aVisual.Width <= 0 || aVisual.Height <= 0)
                {
                    return;
                }
                aBounds = new Rectangle(dX + aVisual.X + aVisual.TranslationX, dY + aVisual.Y + aVisual.TranslationY, aVisual.Width, aVisual.Height);
                if (!Intersects(aBounds, clip))
                {
                    return;
                }
                dChildX = aBounds.X;
                dChildY = aBounds.Y;
                if (element is ScrollView aScroll)
                {
                    dChildX -= aScroll.ScrollX;
                    dChildY -= aScroll.ScrollY;
                    aChildClip = ScrollClip(aBounds, clip, aScroll.Orientation);
                }
                else if (element is ListView)
                {
                    aChildClip = ScrollClip(aBounds, clip, ScrollOrientation.Vertical);
                }
            }
            else if (element is Cell)
            {
                // a row is where its view is
                View aRowView = (element as ViewCell)?.View;
                if (aRowView != null)
                {
                    aBounds = new Rectangle(dX + aRowView.X + aRowView.TranslationX, dY + aRowView.Y + aRowView.TranslationY, aRowView.Width, aRowView.Height);
                }
            }
            else
            {
                // gesture recognizers, image sources ...: nothing to see
                return;
            }

            ScreenItem aItem = new ScreenItem
            {
                Element = element,
                Depth = nDepth,
                Name = NameOf(element),
                Text = TextOf(element),
                Tappable = IsTappable(element),
                Bounds = aBounds,
            };
            // user controls and pages (roots of their own name scope) stay, as do lists and rows
            aItem.Printed = aItem.Name != null || aItem.Text != null || aItem.Tappable || NameScope.GetNameScope(element) != null
                || element is Page || element is ListView || element is Cell;
            Items.Add(aItem);
            int nChildDepth = aItem.Printed ? nDepth + 1 : nDepth;
            foreach (Element aChild in element.LogicalChildren.ToArray())
            {
                Walk(aChild, dChildX, dChildY, aChildClip, nChildDepth);
            }
        }

        private static bool Intersects(Rectangle a, Rectangle b)
        {
            return a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;
        }

        /// <summary>Inside a scrolling view the scroll direction is open (the user can scroll there); across it the view clips.</summary>
        private static Rectangle ScrollClip(Rectangle bounds, Rectangle clip, ScrollOrientation orientation)
        {
            double dLeft = Math.Max(bounds.X, clip.X), dRight = Math.Min(bounds.X + bounds.Width, clip.X + clip.Width);
            double dTop = Math.Max(bounds.Y, clip.Y), dBottom = Math.Min(bounds.Y + bounds.Height, clip.Y + clip.Height);
            const double dFar = 1e9;
            if (orientation == ScrollOrientation.Vertical || orientation == ScrollOrientation.Both)
            {
                dTop = -dFar;
                dBottom = dFar;
            }
            if (orientation == ScrollOrientation.Horizontal || orientation == ScrollOrientation.Both)
            {
                dLeft = -dFar;
                dRight = dFar;
            }
            return new Rectangle(dLeft, dTop, Math.Max(0, dRight - dLeft), Math.Max(0, dBottom - dTop));
        }
        #endregion

        #region Names, texts, states
        /// <summary>
        /// The x:Name of the element: found in the name scopes around it (a user control's root is named by its user, not by
        /// itself); for controls that build their views in code, the name of the field of an enclosing control that holds it.
        /// </summary>
        private string NameOf(Element element)
        {
            for (Element e = element.Parent; e != null; e = e.Parent)
            {
                string sName = LookUp(NameScope.GetNameScope(e), element);
                if (sName != null)
                {
                    return sName;
                }
            }
            for (Element e = element.Parent; e != null; e = e.Parent)
            {
                string sName = FieldName(e, element);
                if (sName != null)
                {
                    return sName;
                }
            }
            return null;
        }

        private string FieldName(Element owner, Element element)
        {
            if (!m_Fields.TryGetValue(owner, out Dictionary<object, string> aMap))
            {
                aMap = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
                for (Type t = owner.GetType(); t != null && t.Assembly != typeof(Element).Assembly; t = t.BaseType)
                {
                    foreach (FieldInfo aField in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(Element).IsAssignableFrom(aField.FieldType) && aField.GetValue(owner) is Element aValue && aValue != owner && !aMap.ContainsKey(aValue))
                        {
                            aMap[aValue] = aField.Name;
                        }
                    }
                }
                m_Fields[owner] = aMap;
            }
            return aMap.TryGetValue(element, out string sName) ? sName : null;
        }

        private string LookUp(INameScope scope, Element element)
        {
            if (!(scope is NameScope aScope))
            {
                return null;
            }
            if (!m_Names.TryGetValue(scope, out Dictionary<object, string> aMap))
            {
                aMap = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
                foreach (string sName in aScope.Names)
                {
                    object o = aScope.FindByName(sName);
                    if (o != null && !aMap.ContainsKey(o))
                    {
                        aMap[o] = sName;
                    }
                }
                m_Names[scope] = aMap;
            }
            return aMap.TryGetValue(element, out string sFound) ? sFound : null;
        }

        /// <summary>The text the element shows (labels, buttons, entries, pickers, text cells), on one line.</summary>
        internal static string TextOf(Element element)
        {
            string sText = null;
            switch (element)
            {
                case Label aLabel:
                    sText = aLabel.FormattedText != null ? aLabel.FormattedText.ToString() : aLabel.Text;
                    break;
                case Button aButton:
                    sText = aButton.Text;
                    break;
                case InputView aInput:
                    sText = string.IsNullOrEmpty(aInput.Text) ? (aInput.Placeholder != null ? "(" + aInput.Placeholder + ")" : "") : aInput.Text;
                    break;
                case Picker aPicker:
                    sText = aPicker.SelectedItem?.ToString() ?? (aPicker.Title != null ? "(" + aPicker.Title + ")" : null);
                    break;
                case WebView aWeb:
                    sText = aWeb.Source is UrlWebViewSource aUrl ? aUrl.Url
                        : aWeb.Source is HtmlWebViewSource aHtml && aHtml.Html != null ? HtmlText(aHtml.Html) : null;
                    break;
                case Slider aSlider:
                    sText = aSlider.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case TextCell aCell:
                    sText = aCell.Text + (string.IsNullOrEmpty(aCell.Detail) ? "" : " / " + aCell.Detail);
                    break;
            }
            sText = sText?.Replace("\r\n", "\n").Replace('\n', '/').Replace('\r', '/').Trim();
            if (sText == null || (sText.Length == 0 && !(element is InputView)))
            {
                return null;
            }
            int nMax = element is WebView ? 4 * MaxText : MaxText;
            return sText.Length > nMax ? sText.Substring(0, nMax) + "..." : sText;
        }

        /// <summary>What a web view shows of an HTML page: its text, paragraphs split by " / ", links as [text].</summary>
        internal static string HtmlText(string sHtml)
        {
            string s = System.Text.RegularExpressions.Regex.Replace(sHtml, "<(head|style|script)[^>]*>.*?</\\1>", "", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            s = System.Text.RegularExpressions.Regex.Replace(s, "<a [^>]*>(.*?)</a>", "[$1]", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            s = System.Text.RegularExpressions.Regex.Replace(s, "<(/?br|/p|/h[1-6]|/div|/li)[^>]*>", " / ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", "");
            s = System.Text.RegularExpressions.Regex.Replace(System.Net.WebUtility.HtmlDecode(s), "\\s+", " ");
            return System.Text.RegularExpressions.Regex.Replace(s, "\\s/(\\s+/)+\\s", " / ").Trim(' ', '/');
        }

        /// <summary>The href of the first link whose text contains the query (ignoring case), or null.</summary>
        internal static string FindLink(string sHtml, string sQuery)
        {
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(sHtml, "<a [^>]*href=[\"']([^\"']*)[\"'][^>]*>(.*?)</a>", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                if (m.Groups[2].Value.IndexOf(sQuery, StringComparison.OrdinalIgnoreCase) > -1)
                {
                    return m.Groups[1].Value;
                }
            }
            return null;
        }

        private static string Flags(Element element, bool bTappable)
        {
            string s = bTappable ? " [tap]" : "";
            bool? bOn = SwitchState(element);
            if (bOn.HasValue)
            {
                s += bOn.Value ? " [on]" : " [off]";
            }
            if (element is VisualElement aVisual && !aVisual.IsEnabled && bTappable)
            {
                s += " (disabled)";
            }
            return s;
        }

        /// <summary>On/off of switches (IsToggled) and the app's toggle controls (IsOn).</summary>
        internal static bool? SwitchState(Element element)
        {
            PropertyInfo aProp = element.GetType().GetProperty("IsToggled") ?? element.GetType().GetProperty("IsOn");
            if (aProp != null && aProp.PropertyType == typeof(bool) && aProp.CanRead)
            {
                return (bool)aProp.GetValue(element);
            }
            return null;
        }

        /// <summary>True if a tap on the element itself does something: a button, a tap gesture, a touch effect, a list row.</summary>
        internal bool IsTappable(Element element)
        {
            if (IsInputTransparent(element))
            {
                return false;
            }
            return element is Button
                || (element is View aView && aView.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                || m_Platform.GetPlatformEffects(element).Any()
                || (element is Cell && element.Parent is ListView);
        }
        #endregion

        /// <summary>True if touches pass through the element: it is InputTransparent, or inside a layout that is and cascades it.</summary>
        internal static bool IsInputTransparent(Element element)
        {
            if (element is VisualElement aVisual && aVisual.InputTransparent)
            {
                return true;
            }
            for (Element e = element.Parent; e != null; e = e.Parent)
            {
                if (e is Layout aLayout && aLayout.InputTransparent && aLayout.CascadeInputTransparent)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The elements at a point that take touches, in the order Android offers them a touch: topmost first (reverse tree
        /// order: later siblings are drawn above earlier ones, children above their parent). Input-transparent ones are left out.
        /// </summary>
        public IEnumerable<ScreenItem> TouchablesAt(Point point)
        {
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                ScreenItem aItem = Items[i];
                if (aItem.Tappable && aItem.Bounds.Contains(point))
                {
                    yield return aItem;
                }
            }
        }

        #region Finding
        /// <summary>
        /// The visible element a user means by <paramref name="sQuery"/>: exact x:Name, else exact text, else text or name containing
        /// it (case-insensitive). Several matches: the first in tree order (sNote says so). Null if none.
        /// </summary>
        public ScreenItem Find(string sQuery, out string sNote)
        {
            sNote = null;
            sQuery = (sQuery ?? "").Trim();
            // "name #2": the second match in screen order (the rows of a list repeat their names)
            System.Text.RegularExpressions.Match aPick = System.Text.RegularExpressions.Regex.Match(sQuery, @"^(.*\S)\s+#(\d+)$");
            int nPick = aPick.Success ? int.Parse(aPick.Groups[2].Value) - 1 : 0;
            sQuery = aPick.Success ? aPick.Groups[1].Value : sQuery;
            if (sQuery.Length == 0)
            {
                return null;
            }
            List<ScreenItem> aFound = Items.Where(i => i.Name == sQuery).ToList();
            if (aFound.Count == 0)
            {
                aFound = Items.Where(i => i.Text == sQuery).ToList();
            }
            if (aFound.Count == 0)
            {
                aFound = Items.Where(i => i.Text != null && i.Text.IndexOf(sQuery, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            if (aFound.Count == 0)
            {
                aFound = Items.Where(i => i.Name != null && i.Name.IndexOf(sQuery, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            if (aFound.Count > 1 && !aPick.Success)
            {
                sNote = "(" + aFound.Count + " matches for \"" + sQuery + "\", took the first)";
            }
            return aFound.ElementAtOrDefault(nPick);
        }

        public ScreenItem ItemOf(Element element) => Items.FirstOrDefault(i => i.Element == element);
        #endregion
    }
}
