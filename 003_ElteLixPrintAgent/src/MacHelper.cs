/*
 * Mac helpers for the OS description string, kernel version checks and running external commands.
 * ExecuteCmd starts a process with redirected output, waits up to a timeout and packs the outcome
 * into ExecuteCmdResult. Callers either test that result through Succeeded or let CheckExitCode
 * throw. The platform string is computed once and cached in a static field.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using AppKit;
using Foundation;
using Mono.Posix;
using Mono.Unix.Native;
using ElteLix.Library;

namespace ElteLix.PrintAgent
{
   public static class MacHelper
   {
        static string osPlatformString;

        public static string GetOSPlatformString()
        {
            // The string is cached after the first call and never refreshed.
            if (osPlatformString == null)
            {
                // E.g: environment says "Unix 12.6.0.0", Apple knows it's "El Capitan" (Version 10.11)
                try
                {
                    // If the plist cannot be read, FromFile returns null and the key lookup
                    // throws. The catch then falls back to Environment.OSVersion.VersionString.
                    using (var plist = NSDictionary.FromFile("/System/Library/CoreServices/SystemVersion.plist"))
                    {
                        var name = plist.ObjectForKey((NSString)"ProductName") as NSString;
                        var productVersion = plist.ObjectForKey((NSString)"ProductVersion") as NSString;
                        osPlatformString = name + " " + productVersion;
                    }
                }
                catch (Exception x)
                {
                    Log.ReportWarning("[MacHelper.GetOSPlatformString] Failed: {0}", x);
                    osPlatformString = Environment.OSVersion.VersionString;
                }
            }
            return osPlatformString;
        }

        public static bool IsMacElCapitanOrHigher()
        {
            // Environment.OSVersion reports the kernel version here, so the check compares against
            // 15.0 rather than a 10.x product version.
            return Environment.OSVersion.Version >= new Version(15, 0);
        }

        // Returns true if MacOS Yosemite. Other flavors of Mac returns false.
        public static bool IsMacYosemite()
        {
            // Unix v14.#.#
            return Environment.OSVersion.Version.Major == 14;
        }

        public class ExecuteCmdResult
        {
            public ExecuteCmdResult(bool timedOut, int exitCode, string stdOut, string stdErr, Exception exception)
            {
                TimedOut = timedOut;
                ExitCode = exitCode;
                StdOut = stdOut;
                StdErr = stdErr;
                Exception = exception;
            }

            public bool Succeeded
            {
                get
                {
                    // A call with waitForExit false also counts as succeeded, since its result is
                    // built with exit code 0 and no exception.
                    return !TimedOut && Exception == null && ExitCode == 0;
                }
            }

            public bool TimedOut { get; }
            public int ExitCode { get; }
            public string StdOut { get; }
            public string StdErr { get; }
            public Exception Exception { get; }

            /// <summary>
            /// Checks run in a fixed order: a captured exception is rethrown first, then a timeout
            /// becomes TimeoutException, then a non-zero exit code becomes
            /// InvalidOperationException carrying stderr.
            /// </summary>
            public void CheckExitCode()
            {
                if (Exception != null)
                {
                    throw Exception;
                }

                if (TimedOut)
                {
                    throw new TimeoutException();
                }

                if (ExitCode != 0)
                {
                    throw new InvalidOperationException($"Process failed. ExitCode:{ExitCode} StdErr:{StdErr}");
                }
            }

            public override string ToString()
            {
                // Stdout and stderr are left out, so callers log StdErr separately when they need
                // it.
                return $"ExecuteCmdResult - TimedOut={TimedOut}, ExitCode={ExitCode}, Exception={Exception?.Message}";
            }
        }

        // WARNING: Usage example: var result = MacHelper.ExecuteCmd("ping", "127.0.0.1", 5000);
        // there is no option to pass arguments as array, remember to double quote the arguments
        public static ExecuteCmdResult ExecuteCmd(string exe, string arguments, int timeoutMs = -1, bool dontThrow = false,
            bool waitForExit = true)
        {
            var processInfo = new ProcessStartInfo();
            processInfo.FileName = exe;
            processInfo.UseShellExecute = false;
            processInfo.Arguments = arguments;
            // LANG=C makes the child run in the C locale, so its output is not localized.
            processInfo.EnvironmentVariables["LANG"] = "C";
            // To support Windows style path use softwareelements variable for diag tool execution
            processInfo.EnvironmentVariables["SOFTWARE"] = "";
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardError = true;
            processInfo.CreateNoWindow = true;

            var timedOut = false;
            // These defaults stand when the process times out or fails to start: exit code -1 and
            // null output.
            var exitCode = -1;
            Exception exception = null;
            string stdOut = null;
            string stdErr = null;
            try
            {
                using (var process = Process.Start(processInfo))
                {
                    if (!waitForExit)
                    {
                        // Returns before waiting or reading output. Disposing the Process object
                        // does not stop the child.
                        return new ExecuteCmdResult( false, 0, null, null, null);
                    }
                    // Output is read concurrently while waiting for exit, so a full redirected pipe
                    // buffer does not block the process. A timeout of -1 waits forever.
                    var stdOutTask = process.StandardOutput.ReadToEndAsync();
                    var stdErrTask = process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(timeoutMs))
                    {
                        timedOut = true;
                        // A timed-out process is killed, and whatever it wrote is discarded.
                        process.Kill();
                    }
                    else
                    {
                        exitCode = process.ExitCode;
                        stdOut = stdOutTask.Result;
                        stdErr = stdErrTask.Result;
                    }
                }
            }
            catch (Exception x)
            {
                exception = x;
            }

            var result = new ExecuteCmdResult(timedOut, exitCode, stdOut, stdErr, exception);
            // With dontThrow false (the default), any failure is thrown from here, so only
            // successful results reach the caller.
            if (!dontThrow)
            {
                result.CheckExitCode();
            }

            return result;
        }


    }
}
