// Stand-in for macOS Foundation's NSObject: the managed base of the stand-in objects below
// (no Objective-C runtime behind it; Handle is whatever the caller passed, or zero).
using System;

namespace Foundation
{
	public class NSObject : IDisposable
	{
		public NSObject() { }

		protected NSObject(IntPtr handle) { Handle = handle; }

		public IntPtr Handle { get; protected set; }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) { }
	}
}
