/*
 * Holds one download's state: identifying strings, size and progress counters starting at zero,
 * the WebClient doing the transfer, an abort flag and a status string.
 */
using System.Net;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;

namespace VTA
{
	public class CDownloadProviderListObj
	{
		public string sPID;
		public string sProductName;
		public string sFileName;
		public double dblSizeInBytes = 0;
		public int nPercentReceived = 0;
		public double dblReceivedBytes = 0;
		public WebClient aClient = null;
		public bool bAborted = false;
		public DownloadProgressHandler DownloadProgressHandler = null;
		/// <summary>
		/// Each new entry starts as "active".
		/// </summary>
		public string Status = "active";

		public CDownloadProviderListObj()
		{

		}
	}
}
