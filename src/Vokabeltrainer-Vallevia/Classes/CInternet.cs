/*
 * Tracks whether the device is connected by wrapping a CConnectivity instance. The constructor
 * subscribes to its change event and takes a first reading, and each later change reruns the same
 * check. The check stores IsConnected in HasInternetAccess and raises CCheckInternet_StatusChanged
 * only when that value flips. It then notifies App.DataProvider of a connectivity change.
 * Exceptions are passed to App.HandleError.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Connectivity;
using Connectivity.Base;

namespace VTA
{
    public delegate void CCheckInternet_StatusChanged(object sender, bool bHasInternet);

    public class CCheckInternet
    {
        private CConnectivity aConnectivity;
        private String m_sCaption = "";
        private String m_sText = "";

        public event CCheckInternet_StatusChanged CCheckInternet_StatusChanged;
        public bool HasInternetAccess { get; private set; }
        public string Caption { get { return m_sCaption; } }      
        public string Text { get { return m_sText; } }      

        /// <summary>
        /// Constructor
        /// </summary>
        public CCheckInternet()
        {
            aConnectivity = new CConnectivity();
            aConnectivity.ConnectivityChanged += AConnectivity_ConnectivityChanged;
            // No handler can be attached while the constructor runs, so this first reading cannot
            // raise the status event.
            CheckInternetAccess();
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~CCheckInternet()
        {
            aConnectivity.ConnectivityChanged -= AConnectivity_ConnectivityChanged;
            aConnectivity = null;
        }

        /// <summary>
        /// Receiver of status events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AConnectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckInternetAccess();
        }

        /// <summary>
        /// Sets our internal flag
        /// </summary>
        private void CheckInternetAccess()
        {
            try
            {
                // The old value is kept to detect a flip: going from false to true raises the
                // event with true, while going from true to true raises nothing.
                bool bTmp = HasInternetAccess;
                HasInternetAccess = aConnectivity.IsConnected;
                if (CCheckInternet_StatusChanged != null && bTmp != HasInternetAccess)
                        CCheckInternet_StatusChanged(this, HasInternetAccess);
                // This notification is sent on every check, even when the connection state did not
                // change.
                App.DataProvider.InvokeDataProviderEvent(this, DataProviderEventFlags.ConnectivityChanged);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }


        /// <summary>
        /// Check if a WIFI is available
        /// </summary>
        /// <returns></returns>
        public bool HasWLAN()
        {
            try
            {
                // Both WiFi and Desktop connections count, so a connection over mobile data alone
                // returns false.
                return aConnectivity.ConnectionTypes.Contains(ConnectionType.WiFi) || aConnectivity.ConnectionTypes.Contains(ConnectionType.Desktop);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return false;
        }

        /// <summary>
        /// Do we have internet acccess.
        /// </summary>
        /// <returns></returns>
        public bool CheckAccess()
        {
            // This returns the flag stored by the last check rather than querying the connection
            // again.
            bool bRes = true;
            try
            {
				bRes = HasInternetAccess;
            }
            catch(Exception ex)
            {
                bRes = false;
                App.HandleError(ex);
            }
            return bRes;
        }
    }
}
