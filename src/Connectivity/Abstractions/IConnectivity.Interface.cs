using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Connectivity.Base
{
    public interface IConnectivity : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
        bool IsConnected { get; }

		Task<bool> IsReachable(string host, int msTimeout = 5000);
		Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000);

        /// <summary>
        /// Gets a list of the connection types.
        /// </summary>
        /// <value>The connection types.</value>
		IEnumerable<ConnectionType> ConnectionTypes { get; }

		IEnumerable<UInt64> Bandwidths { get; }

        /// <summary>
        /// Occurs when connectivity changes.
        /// </summary>
        event ConnectivityChangedEventHandler ConnectivityChanged;

		event ConnectivityTypeChangedEventHandler ConnectivityTypeChanged;

    }
}
