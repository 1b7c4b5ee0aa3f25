/*
 * Contract for reporting the device's current orientation as a DeviceOrientations value.
 */
namespace Orientation
{
	public interface IDeviceOrientation
	{
		DeviceOrientations GetOrientation();
	}
}
