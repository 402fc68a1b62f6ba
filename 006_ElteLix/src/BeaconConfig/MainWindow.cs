/*
 * Defines the window class that the Objective-C runtime knows by its registered name, built from a
 * native handle or an archive.
 */
using System;
using AppKit;
using Foundation;

namespace BeaconConfig
{
	[Register("MainWindow")]
	public class MainWindow : NSWindow
	{
		public MainWindow(IntPtr handle) : base(handle) { Initialize(); }

		/// <summary>
		/// Exported as initWithCoder:, so this constructor runs when the window is unarchived from
		/// a coder.
		/// </summary>
		[Export("initWithCoder:")]
		public MainWindow(NSCoder coder) : base(coder) { Initialize(); }

		void Initialize() 
		{ }

		void ReleaseDesignerOutlets()
		{ }
	}
}
