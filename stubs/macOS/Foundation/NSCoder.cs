// Stand-in for macOS Foundation's NSCoder: the archive an object is loaded from (a nib / storyboard);
// here it carries nothing.
namespace Foundation
{
	public class NSCoder : NSObject
	{
		NSCoder() { }
	}
}
