/*
 * Gives lazy access to the string table embedded under the AppResources name. On first use it
 * creates one ResourceManager over this type's assembly. Culture is only stored here.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace VTA.RES.Resources.Strings
{
    /// <summary>
    /// Zugriff auf die Texte aus AppResources.resx (eingebettet als VTA.RES.Resources.Strings.AppResources.resources).
    /// </summary>
    public class AppResources
    {
        private static ResourceManager m_ResourceManager;

        public static ResourceManager ResourceManager
        {
            get
            {
                // Created on the first read and reused for every later one.
                if (m_ResourceManager == null)
                    m_ResourceManager = new ResourceManager("VTA.RES.Resources.Strings.AppResources", typeof(AppResources).GetTypeInfo().Assembly);
                return m_ResourceManager;
            }
        }

        public static CultureInfo Culture { get; set; }
    }
}
