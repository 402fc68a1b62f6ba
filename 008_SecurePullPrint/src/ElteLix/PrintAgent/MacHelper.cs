/*
 * Runs external commands and reports each outcome as an ExecuteCmdResult, which by default is
 * turned into an exception on failure. The OS description comes from two sw_vers runs and is
 * cached after the first call.
 */
using System;
using System.Diagnostics;

namespace ElteLix.PrintAgent
{
	public static class MacHelper
	{
		public const string LpAdminPath = "/usr/sbin/lpadmin";
		public const string LpStatPath = "/usr/bin/lpstat";

		private static string osPlatformString;

		public static string GetOSPlatformString()
		{
			// Computed once. If either sw_vers call fails, CheckExitCode throws and the runtime's
			// OS version string is used instead.
			if (osPlatformString == null)
			{
				// Return something like: "macOS 10.13.2"
				try
				{
					var os = ExecuteCmd("sw_vers", "-productName").StdOut.Trim();
					var ver = ExecuteCmd("sw_vers", "-productVersion").StdOut.Trim();
					osPlatformString = os + " " + ver;
				}
				catch
				{
					osPlatformString = Environment.OSVersion.VersionString.Replace("Unix", "macOS");
				}
			}
			return osPlatformString;
		}

		public static bool IsMacElCapitanOrHigher()
		{
			var myOsVersion = Environment.OSVersion.Version;
			// Using El Capitan 10.11 as the cut-off, because it doesn't support kernel extension locking (KeX)
			return myOsVersion >= new Version(10, 11);
		}

		public static ExecuteCmdResult ExecuteCmd(
			string exe,
			string arguments,
			int timeoutMs = -1,
			bool dontThrow = false,
			bool waitForExit = true,
			string cwd = null
			)
		{
			var procSpec = new ProcessStartInfo();
			procSpec.FileName = exe;
			procSpec.UseShellExecute = false;
			procSpec.Arguments = arguments;
			// set LANG so that the output could be predictable not affected by the user's terminal system settings
			procSpec.EnvironmentVariables["LANG"] = "C";
			// erase all these env variables
			procSpec.EnvironmentVariables["SOFTWARE"] = "";
			// Output is redirected only when the caller waits, because the streams are read only
			// on that path.
			procSpec.RedirectStandardOutput = waitForExit;
			procSpec.RedirectStandardError = waitForExit;
			procSpec.CreateNoWindow = true;
			if (cwd != null)
			{
				procSpec.WorkingDirectory = cwd;
			}
			var timedOut = false;
			var exitCode = -1;
			Exception exception = null;
			string stdout = null;
			string stderr = null;
			ExecuteCmdResult cmdResult;

			try
			{
				using (var proc = Process.Start(procSpec))
				{
					// Fire-and-forget: this returns at once with exit code 0, which Succeeded
					// treats as success. Disposing the Process object here does not stop the
					// child.
					if (!waitForExit)
					{
						return new ExecuteCmdResult(false, 0, null, null, null); ;
					}
					// Both streams are drained asynchronously before waiting, so a child that
					// fills a pipe buffer cannot block while this thread waits for it to exit.
					var stdoutTask = proc.StandardOutput.ReadToEndAsync();
					var stderrTask = proc.StandardError.ReadToEndAsync();
					// A timeoutMs of -1 waits without limit. On timeout the child is killed,
					// ExitCode stays -1 and both outputs stay null.
					if (!proc.WaitForExit(timeoutMs))
					{
						timedOut = true;
						proc.Kill();
					}
					else
					{
						exitCode = proc.ExitCode;
						stdout = stdoutTask.Result;
						stderr = stderrTask.Result;
					}
				}
			}
			catch (Exception e)
			{
				// A failure to start, such as a missing executable, is kept in the result rather
				// than thrown here.
				exception = e;
			}

			cmdResult = new ExecuteCmdResult(timedOut, exitCode, stdout, stderr, exception);

			// Unless dontThrow is set, CheckExitCode rethrows on a stored exception, a timeout or
			// a non-zero exit, checked in that order.
			if (!dontThrow)
			{
				cmdResult.CheckExitCode();
			}

			return cmdResult;
		}

		public class ExecuteCmdResult
		{
			public ExecuteCmdResult(bool timedOut, int exitCode, string stdOut, string stdErr, Exception exception)
			{
				this.TimedOut = timedOut;
				this.ExitCode = exitCode;
				this.StdOut = stdOut;
				this.StdErr = stdErr;
				this.Exception = exception;
			}

			public bool Succeeded => !this.TimedOut && this.Exception == null && this.ExitCode == 0;
			public bool TimedOut { get; }
			public int ExitCode { get; }
			public string StdOut { get; }
			public string StdErr { get; }
			public Exception Exception { get; }

			public void CheckExitCode()
			{
				if (this.Exception != null)
				{
					throw this.Exception;
				}
				if (this.TimedOut)
				{
					throw new TimeoutException();
				}
				if (this.ExitCode != 0)
				{
					throw new InvalidOperationException($"Process failed. ExitCode:{this.ExitCode} StdErr:{this.StdErr}");
				}
			}

			public override string ToString()
			{
				return $"ExecuteCmdResult - TimedOut={this.TimedOut}, ExitCode={this.ExitCode}, Exception={this.Exception?.Message}";
			}
		}
	}
}
