// Stand-in for macOS Foundation's NSDistributedNotificationCenter: no inter-process delivery; a posted
// notification is written to standard error as "NSDistributedNotificationCenter: name object {userInfo}".
using System;

namespace Foundation
{
	public class NSDistributedNotificationCenter : NSObject
	{
		static readonly NSDistributedNotificationCenter defaultCenter = new NSDistributedNotificationCenter();

		NSDistributedNotificationCenter() { }

		public static NSDistributedNotificationCenter DefaultCenter { get { return defaultCenter; } }

		public void PostNotificationName(string str, string anObject, NSDictionary userInfo, NSNotificationFlags options)
		{
			Console.Error.WriteLine("NSDistributedNotificationCenter: {0} '{1}' {2}", str, anObject, userInfo);
		}
	}
}
