/*
 * Runs the BeaconConfig program through dotnet as a child process and follows its window from
 * standard output: the main window's on-screen line comes first, the process keeps running while
 * that window is open, and after one line on standard input it exits with code 0 and reports the
 * window closed.
 */
using System.Diagnostics;
using Xunit;

namespace SecurePullPrint.Tests.BeaconConfig
{
    public class BeaconConfigTests
    {
        [Fact]
        public void StartsWithMainWindowOnScreenAndExitsWhenItIsClosed()
        {
            var program = typeof(global::BeaconConfig.MainWindow).Assembly.Location;
            // The path is quoted so that a path with spaces reaches dotnet as a single argument.
            var start = new ProcessStartInfo("dotnet", "\"" + program + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using (var process = Process.Start(start))
            {
                try
                {
                    Assert.Equal("[NSWindow] MainWindow is on screen", process.StandardOutput.ReadLine());
                    // The application loop keeps the program running while its window is open.
                    Assert.False(process.WaitForExit(300));

                    // A line on standard input stands in for the user closing the window.
                    process.StandardInput.WriteLine();
                    Assert.True(process.WaitForExit(20000));
                    Assert.Equal(0, process.ExitCode);
                    // This line can still be read after exit because NSWindow.Close writes it
                    // before it wakes the application loop.
                    Assert.Equal("[NSWindow] MainWindow closed", process.StandardOutput.ReadLine());
                }
                finally
                {
                    // This kills the child if an assertion failed while it was still running, so
                    // it does not outlive the test.
                    if (!process.HasExited)
                        process.Kill();
                }
            }
        }
    }
}
