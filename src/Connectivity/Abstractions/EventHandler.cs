/*
 * Defines the handler signature for IConnectivity's ConnectivityChanged event, which carries
 * ConnectivityChangedEventArgs.
 */
using Connectivity.Base;

namespace Connectivity.Base
{
	public delegate void ConnectivityChangedEventHandler(object sender, ConnectivityChangedEventArgs e);
}
