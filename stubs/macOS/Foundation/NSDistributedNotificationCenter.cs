// Stand-in for macOS Foundation's NSDistributedNotificationCenter: no inter-process delivery; a posted
// notification is kept in an in-process list (Posted) that an observer in the same process can read.
using System.Collections.Generic;

namespace Foundation
{
	public class NSDistributedNotificationCenter : NSObject
	{
		static readonly NSDistributedNotificationCenter defaultCenter = new NSDistributedNotificationCenter();

		readonly List<NSNotification> posted = new List<NSNotification>();

		public static NSDistributedNotificationCenter DefaultCenter { get { return defaultCenter; } }

		public void PostNotificationName(string str, string anObject, NSDictionary userInfo, NSNotificationFlags options)
		{
			lock (posted)
				posted.Add(new NSNotification(str, anObject, userInfo));
		}

		public IReadOnlyList<NSNotification> Posted
		{
			get { lock (posted) return posted.ToArray(); }
		}
	}
}
