// Stand-in for macOS Foundation's NSNotificationFlags (options of a distributed notification post).
using System;

namespace Foundation
{
	[Flags]
	public enum NSNotificationFlags : ulong
	{
		PostToAllSessions = 2,
	}
}
