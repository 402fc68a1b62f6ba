// Stand-in for macOS AppKit's NSApplication: Init makes the shared application; Run is the event loop,
// which here only waits: it returns when no window is left on screen. With no
// screen here, a line on standard input (or its end) stands in for the user closing the windows.
using System;
using System.Collections.Generic;
using System.Threading;
using Foundation;

namespace AppKit
{
	public class NSApplication : NSObject
	{
		static NSApplication shared;
		static Thread inputWatch;
		internal static readonly object Gate = new object();
		internal static readonly List<NSWindow> OpenWindows = new List<NSWindow>();

		NSApplication() { }

		public static void Init()
		{
			lock (Gate)
			{
				if (shared == null)
					shared = new NSApplication();
			}
		}

		public static NSApplication SharedApplication
		{
			get
			{
				if (shared == null)
					throw new InvalidOperationException("NSApplication.Init() has not been called.");
				return shared;
			}
		}

		internal NSWindow[] Windows
		{
			get { lock (Gate) return OpenWindows.ToArray(); }
		}

		public void Run()
		{
			WatchInput();
			lock (Gate)
			{
				while (OpenWindows.Exists(w => w.IsVisible))
					Monitor.Wait(Gate);
			}
		}

		static void WatchInput()
		{
			lock (Gate)
			{
				if (inputWatch != null)
					return;
				inputWatch = new Thread(() =>
				{
					Console.In.ReadLine();
					foreach (var window in shared.Windows)
						window.Close();
				}) { IsBackground = true, Name = "NSApplication input" };
				inputWatch.Start();
			}
		}
	}
}
