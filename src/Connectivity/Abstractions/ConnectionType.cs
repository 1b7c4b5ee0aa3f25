/*
 * Lists the connection kinds a connectivity implementation can report, such as cellular or WiFi.
 */
namespace Connectivity.Base {
	public enum ConnectionType
	{
		Cellular,
		WiFi,
		Desktop,
		Wimax,
		Other,
		Bluetooth
	}
}
