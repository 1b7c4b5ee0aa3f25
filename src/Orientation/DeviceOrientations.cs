/*
 * Three orientation states, with Undefined for an unknown orientation.
 */
namespace Orientation
{
	public enum DeviceOrientations
	{
		Undefined,
		Landscape,
		Portrait
	}
}
