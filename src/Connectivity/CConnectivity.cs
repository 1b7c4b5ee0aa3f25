/*
 * Reports network connectivity by scanning the machine's network interfaces. ReadState counts an
 * interface as active when it is Up and is neither loopback nor tunnel, and it maps each active
 * interface to a ConnectionType without duplicates. IsConnected and ConnectionTypes run that scan
 * again on every access. The constructor seeds a cached snapshot in two fields, and only
 * DoCheckChanges compares against it. The NetworkChange availability and address events both lead
 * to DoCheckChanges, which raises the events on the Xamarin.Forms main thread when the snapshot
 * differs. Dispose, or the finalizer, detaches the static NetworkChange handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Connectivity.Base;

namespace Connectivity
{
    /// <summary>
    /// Plattform-Implementierung von IConnectivity.
    /// Verbunden = mindestens eine Netzwerkschnittstelle (ausser Loopback/Tunnel) ist aktiv.
    /// Änderungen kommen über System.Net.NetworkInformation.NetworkChange.
    /// </summary>
    public class CConnectivity : IConnectivity
    {
        #region Variablen

        /// <summary>
        /// Snapshot from the last ReadState call made by the constructor or by DoCheckChanges; it
        /// serves only as the baseline for change detection and is not returned by the public
        /// getters.
        /// </summary>
        private bool m_bIsConnected;
        /// <summary>
        /// Distinct types in the order the interfaces were enumerated; the order matters because
        /// DoCheckChanges compares with SequenceEqual.
        /// </summary>
        private List<ConnectionType> m_ConnectionTypes = new List<ConnectionType>();
        /// <summary>
        /// Set by the first Dispose call; any later call returns early.
        /// </summary>
        private bool m_bDisposed = false;

        #endregion

        #region Events

        /// <summary>
        /// Raised only when the connected flag differs from the cached snapshot.
        /// </summary>
        public event ConnectivityChangedEventHandler ConnectivityChanged;

        /// <summary>
        /// Raised on every detected change, including one where only the connected flag changed,
        /// and carries both the flag and the new type list.
        /// </summary>
        public event ConnectivityTypeChangedEventHandler ConnectivityTypeChanged;

        #endregion

        /// <summary>
        /// Konstruktor
        /// </summary>
        public CConnectivity()
        {
            // The snapshot is read before subscribing so that the first NetworkChange event
            // compares against real state instead of false and an empty list.
            ReadState(out m_bIsConnected, out m_ConnectionTypes);
            // Both events lead to the same DoCheckChanges; the address event also covers changes
            // where overall availability stays true, such as a second adapter coming up.
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }

        /// <summary>
        /// Fallback that detaches the NetworkChange handlers if Dispose was never called.
        /// </summary>
        ~CConnectivity()
        {
            Dispose(false);
        }

        #region IConnectivity

        /// <summary>
        /// Reads live interface state on each access instead of the cached field, so the value can
        /// differ from what DoCheckChanges last reported.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                bool bConnected;
                List<ConnectionType> aTypes;
                ReadState(out bConnected, out aTypes);
                return bConnected;
            }
        }

        /// <summary>
        /// ReadState builds a new list on each call, so changing the returned sequence does not
        /// touch the cached snapshot.
        /// </summary>
        public IEnumerable<ConnectionType> ConnectionTypes
        {
            get
            {
                bool bConnected;
                List<ConnectionType> aTypes;
                ReadState(out bConnected, out aTypes);
                return aTypes;
            }
        }

        /// <summary>
        /// Collects NetworkInterface.Speed (bits per second) for each active interface and skips
        /// those reporting zero or less; if enumeration throws, whatever was collected so far is
        /// returned, possibly an empty list.
        /// </summary>
        public IEnumerable<UInt64> Bandwidths
        {
            get
            {
                List<UInt64> aRes = new List<UInt64>();
                try
                {
                    foreach (NetworkInterface aNI in GetActiveInterfaces())
                    {
                        if (aNI.Speed > 0)
                            aRes.Add((UInt64)aNI.Speed);
                    }
                }
                catch
                {
                }
                return aRes;
            }
        }

        /// <summary>
        /// Ping auf den Host
        /// </summary>
        public async Task<bool> IsReachable(string host, int msTimeout = 5000)
        {
            // Returns false without pinging when no active interface exists; IsConnected runs a
            // full interface scan at this point.
            if (string.IsNullOrEmpty(host) || !IsConnected)
                return false;
            try
            {
                using (Ping aPing = new Ping())
                {
                    PingReply aReply = await aPing.SendPingAsync(StripHost(host), msTimeout);
                    // Any status other than Success, including a timeout, counts as unreachable.
                    return aReply != null && aReply.Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// TCP-Verbindungsversuch auf host:port innerhalb von msTimeout
        /// </summary>
        public async Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000)
        {
            // Unlike IsReachable, this does not consult IsConnected first; the connect attempt
            // alone decides.
            if (string.IsNullOrEmpty(host))
                return false;
            try
            {
                using (TcpClient aClient = new TcpClient())
                {
                    // The connect task is raced against a delay because this ConnectAsync overload
                    // takes no timeout.
                    Task aConnect = aClient.ConnectAsync(StripHost(host), port);
                    Task aDone = await Task.WhenAny(aConnect, Task.Delay(msTimeout));
                    // On timeout the method returns false while the connect task is still pending;
                    // leaving the using block disposes the client.
                    if (aDone != aConnect)
                        return false;
                    // Awaiting the finished task rethrows any connection failure, which the catch
                    // turns into false.
                    await aConnect;
                    return aClient.Connected;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Suppresses finalization because the handlers are already detached at this point.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Hilfsfunktionen

        /// <summary>
        /// Both paths only detach the static NetworkChange handlers; the flag is set first so that
        /// a second call returns early.
        /// </summary>
        private void Dispose(bool bDisposing)
        {
            if (m_bDisposed)
                return;
            m_bDisposed = true;
            NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
        }

        /// <summary>
        /// "http://host:port/pfad" -> "host"
        /// </summary>
        private static string StripHost(string sHost)
        {
            // Drops everything up to and including "://", cuts at the first '/', unwraps a
            // bracketed IPv6 literal and then removes a single ":port" suffix.
            string sRes = sHost.Trim();
            int nPos = sRes.IndexOf("://");
            if (nPos > -1)
                sRes = sRes.Substring(nPos + 3);
            nPos = sRes.IndexOf('/');
            if (nPos > -1)
                sRes = sRes.Substring(0, nPos);
            // A bracketed form such as "[v6]:443" returns "v6"; without a closing bracket the text
            // is returned unchanged.
            if (sRes.StartsWith("["))
            {
                nPos = sRes.IndexOf(']');
                return nPos > 0 ? sRes.Substring(1, nPos - 1) : sRes;
            }
            nPos = sRes.IndexOf(':');
            // A colon is treated as a port separator only if it is the only colon, so "name:8080"
            // becomes "name" while an unbracketed IPv6 text such as "a::b" stays whole.
            if (nPos > -1 && sRes.IndexOf(':', nPos + 1) < 0)
                sRes = sRes.Substring(0, nPos);
            return sRes;
        }

        /// <summary>
        /// Filter shared by ReadState and Bandwidths: an interface counts only if it is Up, and
        /// loopback and tunnel adapters are always excluded.
        /// </summary>
        private static List<NetworkInterface> GetActiveInterfaces()
        {
            List<NetworkInterface> aRes = new List<NetworkInterface>();
            foreach (NetworkInterface aNI in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (aNI.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (aNI.NetworkInterfaceType == NetworkInterfaceType.Loopback || aNI.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;
                aRes.Add(aNI);
            }
            return aRes;
        }

        /// <summary>
        /// Any interface type not listed below maps to Other.
        /// </summary>
        private static ConnectionType ToConnectionType(NetworkInterfaceType eType)
        {
            switch (eType)
            {
                case NetworkInterfaceType.Wireless80211:
                    return ConnectionType.WiFi;
                case NetworkInterfaceType.Wman:
                    return ConnectionType.Wimax;
                case NetworkInterfaceType.Wwanpp:
                case NetworkInterfaceType.Wwanpp2:
                case NetworkInterfaceType.Ppp:
                    return ConnectionType.Cellular;
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.GigabitEthernet:
                    return ConnectionType.Desktop;
                default:
                    return ConnectionType.Other;
            }
        }

        /// <summary>
        /// Any active interface sets the flag; if enumeration throws, the result falls back to
        /// disconnected with no types instead of a partial list.
        /// </summary>
        private static void ReadState(out bool bConnected, out List<ConnectionType> aTypes)
        {
            bConnected = false;
            aTypes = new List<ConnectionType>();
            try
            {
                foreach (NetworkInterface aNI in GetActiveInterfaces())
                {
                    bConnected = true;
                    ConnectionType eType = ToConnectionType(aNI.NetworkInterfaceType);
                    // Keeps first-seen order and drops duplicates; for example, two Ethernet
                    // adapters enumerated before one WiFi adapter give Desktop, WiFi.
                    if (!aTypes.Contains(eType))
                        aTypes.Add(eType);
                }
            }
            catch
            {
                bConnected = false;
                aTypes.Clear();
            }
        }

        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            DoCheckChanges();
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            DoCheckChanges();
        }

        /// <summary>
        /// Zustand neu lesen und bei Änderung die Events auf dem Hauptthread auslösen
        /// </summary>
        private void DoCheckChanges()
        {
            try
            {
                bool bConnected;
                List<ConnectionType> aTypes;
                ReadState(out bConnected, out aTypes);

                // Both comparisons are made before the cache is overwritten, and the cache is
                // updated even when nothing changed.
                bool bConnectedChanged = bConnected != m_bIsConnected;
                // SequenceEqual is order-sensitive, so the same types in a different order are
                // reported as a type change.
                bool bTypesChanged = !aTypes.SequenceEqual(m_ConnectionTypes);
                m_bIsConnected = bConnected;
                m_ConnectionTypes = aTypes;

                if (!bConnectedChanged && !bTypesChanged)
                    return;

                // The events are dispatched to the main thread because NetworkChange callbacks may
                // arrive on another thread; the captured locals keep later checks from altering
                // what this dispatch reports.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    if (bConnectedChanged)
                        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = bConnected });
                    // Raised whenever this dispatch runs, so a change in the connected flag alone
                    // also produces a type event.
                    ConnectivityTypeChanged?.Invoke(this, new ConnectivityTypeChangedEventArgs { IsConnected = bConnected, ConnectionTypes = aTypes });
                });
            }
            catch (Exception ex)
            {
                // Errors go to App.HandleError and are not passed back into the NetworkChange
                // callback.
                VTA.App.HandleError(ex);
            }
        }

        #endregion
    }
}
