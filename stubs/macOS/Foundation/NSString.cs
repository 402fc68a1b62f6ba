// Stand-in for macOS Foundation's NSString: a managed string; two NSStrings with the same text are equal
// (so they work as NSDictionary keys).
namespace Foundation
{
	public class NSString : NSObject
	{
		readonly string value;

		NSString(string str) { value = str ?? ""; }

		public static explicit operator NSString(string str) { return str == null ? null : new NSString(str); }

		public override string ToString() { return value; }

		public override bool Equals(object obj) { return obj is NSString other && other.value == value; }

		public override int GetHashCode() { return value.GetHashCode(); }
	}
}
