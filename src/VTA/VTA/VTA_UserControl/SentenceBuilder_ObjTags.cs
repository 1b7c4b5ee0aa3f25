/*
 * Holds four integer positions and two flags as settable properties, with no logic or validation.
 */
namespace VTA_UserControl
{
	public class ObjTagStruct
	{
		public int IndexOfWord { get; set; }

		public int IndexInWord { get; set; }

		public int IndexInTargetObjects { get; set; }

		public int IndexInSolution { get; set; }

		public bool IsDistractor { get; set; }

		public bool IsPlaceholder { get; set; }
	}
}
