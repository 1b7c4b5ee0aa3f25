/*
 * Defines the handler signature for IConnectivity's ConnectivityTypeChanged event, which carries
 * ConnectivityTypeChangedEventArgs.
 */
using Connectivity.Base;

namespace Connectivity.Base
{
	public delegate void ConnectivityTypeChangedEventHandler(object sender, ConnectivityTypeChangedEventArgs e);
}
