/*
 * Starts the Cocoa app: initializes AppKit, shows the main window, then runs the event loop.
 */
using System;
using AppKit;

namespace BeaconConfig
{
	static class MainClass
	{
		static void Main(string[] args)
		{
			NSApplication.Init();
			var window = new MainWindow(IntPtr.Zero);
			window.MakeKeyAndOrderFront(null);
			NSApplication.SharedApplication.Run();
		}
	}
}
