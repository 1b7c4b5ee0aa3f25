/*
 * Gives access to localized strings, theme colors and embedded assets of the assembly that holds
 * AppResources. GetResString first searches an in-memory list, otherwise reads the resource
 * manager, converts line-break markers and appends the result to the list. A one-minute timer set
 * up in the constructor trims that list from its oldest end. The constructor must run first, since
 * every method uses the assembly, manager or list it creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xamarin.Forms;
using VTA.RES.Resources.Strings;
using System.Resources;



namespace VTA
{

    /// <summary>
    /// One cached string entry; GetResString fills only sName and sContent.
    /// </summary>
    public class CResManager_ListObj
    {
        public string sName { get; set; }
        public string sContent { get; set; }



        public Stream aStream { get; set; }
        public long lSize { get; set; }
    }



    public class CResManager
	{
		/// <summary>
		/// GetAsset prepends this to a path and turns slashes into dots, e.g. "img/a.png" becomes
		/// "VTA.RES.Assets.img.a.png".
		/// </summary>
		public const string AssetsBaseString = "VTA.RES.Assets.";
		public const string ResourceManagerBaseString = "VTA.RES.Resources.Strings.AppResources";

		private ResourceManager m_Manager;
		private Assembly m_Assembly;
		/// <summary>
		/// Kept in insertion order, so index 0 is always the oldest entry.
		/// </summary>
		private List<CResManager_ListObj> m_StringList;



        //════════════════════════════════════════
        //
        //════════════════════════════════════════
        public CResManager()
        {
			try
			{
				m_Assembly  = typeof(AppResources).GetTypeInfo().Assembly;
                m_Manager   = new ResourceManager(ResourceManagerBaseString, m_Assembly);
                m_StringList = new List<CResManager_ListObj>();

				// The finalizer removes the timer again with the same 1, and OnTimerTick acts only
				// when nID is 1.
				App.TimerAddObject(this, OnTimerTick, 60000, false, 1);	// 1 Minute
			}
			catch(Exception e)
			{
				App.HandleError(e);
			}
        }



        //════════════════════════════════════════
        //
        //════════════════════════════════════════
        ~CResManager()
        {
			try
			{
				// Unregisters the timer so OnTimerTick is not called for this instance anymore.
				App.TimerRemoveObject(this, 1);

				m_Manager = null;
                m_Assembly = null;
				if (m_StringList != null)
                {
					m_StringList.Clear();
                }
				m_StringList = null;
            }
			catch (Exception e)
            {
                App.HandleError(e);
            }
        }



        //════════════════════════════════════════
        //
        //════════════════════════════════════════
        private void OnTimerTick(int nID)
        {
            try
            { 
                if (nID == 1)
                {
                    // Drops the oldest entries first; with 520 entries, the first 20 are removed.
                    while (m_StringList.Count > 500)
                    {
                        m_StringList.RemoveAt(0); 
                    }
                }
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
        }


        //════════════════════════════════════════
        //
        //════════════════════════════════════════
        public String GetResString(string sName, bool bReplace = true)
		{
			try
			{
                // The cached text keeps the bReplace choice of the first call for that name, so a
                // later call with another bReplace still gets the first variant.
                CResManager_ListObj aObj = m_StringList.Find(x => x.sName == sName);
                if (aObj != null)
                {
                    return aObj.sContent;
                }

                string sTmp = m_Manager.GetString(sName);
                // A missing name yields "" and that empty text is cached as well.
                sTmp = sTmp ?? "";
				if (bReplace)
				{
					// Replaces the two-character sequence backslash-n, not a real newline, as well
					// as "<br/>".
					sTmp = sTmp.Replace("\\n", Environment.NewLine).Replace("<br/>", Environment.NewLine);
				}

                aObj = new CResManager_ListObj();
                if (aObj != null)
                {
                    aObj.sName          = sName;
                    aObj.sContent       = sTmp;
                    m_StringList.Add(aObj);
                }

                return sTmp;
            }
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return "";
		}



        //════════════════════════════════════════
        // Holt die Farbe aus dem Material Theme
        // Hell oder Dunkel wird hier nicht unterschieden
        //════════════════════════════════════════
        public Color GetResColor(string sName)
        {
            try
            {
                // A value that is not a Color gives new Color(0), which is black.
                object oObj = Xamarin.Forms.Application.Current.Resources[sName];
				if (oObj.GetType() == typeof(Color))
				{
                    return (Color)oObj;
				}
                return new Color(0);
            }
			catch (Exception e)
			{
				App.HandleError(e);
			}
            return new Color(0);
        }



        //════════════════════════════════════════
        // 
        //════════════════════════════════════════
        public Stream GetAsset(string sName)
		{
			try
			{
				// Turns "Assets/img/a.png" or "installed::img/a.png" into "img/a.png".
				sName = sName.Replace("Assets/", "").Replace("installed::", "");

				MemoryStream MS = new MemoryStream();
				if (MS != null)
				{
					Stream S = m_Assembly.GetManifestResourceStream((AssetsBaseString + sName).Replace("/", "."));
					if (S != null)
					{
						// The data is copied into memory so the resource stream can be disposed
						// here. Position is reset so the caller reads from the start, and the
						// caller must dispose the MemoryStream.
						S.CopyTo(MS);
						MS.Position = 0;
						S.Dispose();
						S = null;

						return MS;
					}
				}
				return null;
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return null;
		}



		//════════════════════════════════════════
		//
		//════════════════════════════════════════
		public string[] GetAssetFiles()
        {
            try
            {
				// Returns every manifest name with its full prefix, not only assets.
				return m_Assembly.GetManifestResourceNames();
			}
            catch (Exception e)
            {
                App.HandleError(e);
            }
            return null;
        }

    }
}
