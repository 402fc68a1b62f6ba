// Stand-in for macOS Foundation's NSDictionary: an in-memory key/value map (no plist file reading;
// the built code reads plist files through the plist-cil package directly).
using System.Collections.Generic;
using System.Linq;

namespace Foundation
{
	public class NSDictionary : NSObject
	{
		readonly Dictionary<NSObject, NSObject> items = new Dictionary<NSObject, NSObject>();

		NSDictionary() { }

		public static NSDictionary FromObjectAndKey(NSObject obj, NSObject key)
		{
			var dict = new NSDictionary();
			dict.items[key] = obj;
			return dict;
		}

		public override string ToString() { return "{" + string.Join(", ", items.Select(x => x.Key + " = " + x.Value)) + "}"; }
	}
}
