// Stand-in for macOS Foundation's NSNumber: boxes an int.
namespace Foundation
{
	public class NSNumber : NSObject
	{
		NSNumber(int value) { Int32Value = value; }

		public static NSNumber FromInt32(int value) { return new NSNumber(value); }

		internal int Int32Value { get; private set; }

		public override string ToString() { return Int32Value.ToString(); }
	}
}
