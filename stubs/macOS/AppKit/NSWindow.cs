// Stand-in for macOS AppKit's NSWindow: nothing is drawn; the window is known to NSApplication from
// its creation to Close, is "on screen" between MakeKeyAndOrderFront and Close, and says so on stdout.
using System;
using System.Threading;
using Foundation;

namespace AppKit
{
	public class NSWindow : NSObject
	{
		protected NSWindow(IntPtr handle) { Open(); }

		public NSWindow(NSCoder coder) { Open(); }

		internal bool IsVisible { get; private set; }

		public void MakeKeyAndOrderFront(NSObject sender)
		{
			lock (NSApplication.Gate)
				IsVisible = true;
			Console.WriteLine("[NSWindow] {0} is on screen", RegisteredName);
		}

		internal void Close()
		{
			lock (NSApplication.Gate)
			{
				IsVisible = false;
				NSApplication.OpenWindows.Remove(this);
				// Said before the loop wakes, or the program may end before it is said.
				Console.WriteLine("[NSWindow] {0} closed", RegisteredName);
				Monitor.PulseAll(NSApplication.Gate);
			}
		}

		string RegisteredName
		{
			get
			{
				var register = (RegisterAttribute)Attribute.GetCustomAttribute(GetType(), typeof(RegisterAttribute), false);
				return register?.Name ?? GetType().Name;
			}
		}

		void Open()
		{
			lock (NSApplication.Gate)
				NSApplication.OpenWindows.Add(this);
		}
	}
}
