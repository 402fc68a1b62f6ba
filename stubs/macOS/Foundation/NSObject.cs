// Stand-in for macOS Foundation's NSObject: the managed base of the stand-in objects below
// (no Objective-C runtime behind it).
namespace Foundation
{
	public class NSObject
	{
		internal NSObject() { }
	}
}
