/*
 * Static helpers for platform detection, file-system operations that can tolerate errors, and
 * network reachability checks. The processor architecture comes from a native Win32 machine query,
 * cached once per process in Lazy fields, with a WoW64 fallback when that query cannot run. The
 * delete and create helpers either rethrow errors or log and swallow them, depending on dontThrow.
 * The reachability probes open TCP connections within timeouts and report failures as false rather
 * than as exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ElteLix.SecurePullPrint.Core
{
    public static class Utilities
    {
        private static readonly Version Win11InitVersion = new Version(10, 0, 22000, 0);
        private static readonly Version Win11_24H2Version = new Version(10, 0, 26100, 0);

        public static bool MacOS
        {
            get
            {
                var platform = Environment.OSVersion.Platform;
                // Unix also counts, so this is true on any Unix-like platform; the raw value 128
                // is accepted as well.
                return platform == PlatformID.MacOSX || platform == PlatformID.Unix || (int)platform == 128;
            }
        }

        // WoW64-safe (trustable) check for Windows running on ARM64 and X64 CPUs.
        private static readonly Lazy<bool> IsWinAmd64 = new Lazy<bool>(() =>
        {
            // Null means the native query threw. In that case a 64-bit process, or a 32-bit one
            // under WoW64, is taken to be x64.
            var result = IsWindowsOfMachine(ImageFileMachine.Amd64);
            if (!result.HasValue)
                return IntPtr.Size == 8 || IsWow64();
            return result.GetValueOrDefault();
        });

        /// <summary>
        /// A null result from a failed query counts as not ARM64.
        /// </summary>
        private static readonly Lazy<bool> IsWinArm64 = new Lazy<bool>(() => IsWindowsOfMachine(ImageFileMachine.Arm64).GetValueOrDefault());

        public static bool IsWindowsOnArm64
        {
            get { return IsWinArm64.Value; }
        }

        public static bool IsWindowsOnX64
        {
            get { return IsWinAmd64.Value; }
        }

        public static bool IsWindows64Bit
        {
            get { return IsWindowsOnX64 || IsWindowsOnArm64; }
        }

        public static bool IsWin11
        {
            // The comparison includes the build number, so 10.0.22000 or later counts and
            // 10.0.19045 does not.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= Win11InitVersion; }
        }

        public static bool IsWin11_24H2OrHigher
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= Win11_24H2Version; }
        }

        /// <summary>
        /// Deletes recursively. Because of the exception filter, a failure is caught and logged
        /// only when dontThrow is true; otherwise it propagates unchanged.
        /// </summary>
        public static void DeleteDirectory(string directory, bool dontThrow = false)
        {
            try
            {
                Directory.Delete(directory, true);
            }
            catch (Exception e) when (dontThrow)
            {
                Logger.Log($"[Utilities.DeleteDirectory] Ignoring error while deleting directory '{directory}': {e.Message}");
            }
        }

        public static void DeleteFile(string filePath, bool dontThrow = false)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception e) when (dontThrow)
            {
                Logger.Log($"[Utilities.DeleteFileNoThrow] Ignoring error while deleting file '{filePath}': {e.Message}");
            }
        }

        public static void EnsureParentFolderExists(string fullPath, bool dontThrow = false)
        {
            try
            {
                var parentFolder = Path.GetDirectoryName(fullPath);
                // Path.GetDirectoryName gives null for a root path and empty for a bare file name;
                // both cases are skipped without creating anything.
                if (string.IsNullOrEmpty(parentFolder))
                {
                    Logger.LogVerbose("[Utilities.EnsureParentFolderExists] Skip. '" + fullPath + "' not a valid full path");
                    return;
                }

                Directory.CreateDirectory(parentFolder);
            }
            catch (Exception e) when (dontThrow)
            {
                Logger.LogError(e, "[Utilities.EnsureParentFolderExists] Ignore...");
            }
        }

        public static void EnsureFolderExists(string folder, bool dontThrow = false)
        {
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception e) when (dontThrow)
            {
                Logger.LogError(e, "[Utilities.EnsureFolderExists] Ignore...");
            }
        }

        public static bool IsHostResolvable(string host, int millisecondsTimeout = 2000)
        {
            if (string.IsNullOrEmpty(host)) return false;
            try
            {
                // DNS.GetHostEntry throws exception if name cannot be resolved, rather than returning an empty host address array 
                // If it takes longer than the timeout to resolve, so be it (the Windows DNS cache can still make some of this quick - especially if
                // IsHostResolvable is called twice!)
                var t = Dns.GetHostEntryAsync(host);
                // On timeout the lookup is not cancelled; it keeps running in the background while
                // false is returned.
                if (t.Wait(millisecondsTimeout))
                    return t.Result.AddressList.Any();
                Logger.Log("[Utilities.IsHostResolvable] Dns lookup of " + host + " timed out");
                return false;
            }
            catch (Exception e)
            {
                // Wait wraps lookup failures, such as an unknown host, in AggregateException, so
                // the inner exception's message is the one logged.
                var agg = e as AggregateException;
                var ex = agg?.InnerException ?? e;
                Logger.LogError("[Utilities.IsHostResolvable] Dns lookup of " + host + " failed - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Because the method is async, a failed argument check faults the returned task instead of
        /// throwing at the call.
        /// </summary>
        public static async Task<bool> IsHostReachableAsync(string host, int port)
        {
            if (string.IsNullOrEmpty(host)) throw new ArgumentException("host");
            if (port <= 0 || port > 65535) throw new ArgumentException("port");

            try
            {
                // Try to connect on any interface as dual mode sockets aren't supported, in Windows XP
                var sockFamily = Socket.OSSupportsIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
                // This connects using a stream-based socket like TcpClient
                using (var socket = new Socket(sockFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    if (Socket.OSSupportsIPv6)
                    {
                        // Dual mode lets the IPv6 socket also connect to IPv4 addresses.
                        socket.DualMode = true;
                    }
                    // This actually connects the socket - if the host name lookup fails, it throws an exception
                    // If the destination isn't reachable i.e. if the firewall rejects or drops the packets, it can take quite a while before it fails... 
                    await socket.ConnectAsync(host, port); // returns a Task to await ...
                    // If we ge there, the Connect was OK
                    return socket.Connected;
                }
            }
            catch (AggregateException e) when (e.InnerException is SocketException) { }
            catch (SocketException) { /* Firewall can hang for a while before an exception finally occurs */ }
            catch (Exception unknown) { Logger.Log($"[Utilities.IsHostReachableAsync] Unexpected exception: {unknown.Message}"); }

            // Socket errors give false without logging; any other exception is logged first.
            return false;
        }

        public static bool IsHostReachable(string host, int port, int millisecondsTimeout = 2000)
        {
            try
            {
                var asyncWaitTask = IsHostReachableAsync(host, port);
                // On timeout Wait returns false and Result is never read, while the connection
                // attempt continues in the background. A faulted task, for example one with an
                // invalid port, rethrows here and is logged.
                return asyncWaitTask.Wait(millisecondsTimeout) && asyncWaitTask.Result;
            }
            catch (Exception e)
            {
                Logger.Log($"[Utilities.IsHostReachable] Unexpected exception: {e.Message}");
            }

            return false;
        }

        public static async Task<bool> IsPrinterReachableAsync(string networkAddress, TimeSpan timeout, int[] ports = null)
        {
            if (string.IsNullOrEmpty(networkAddress)) return false;

            // Without a ports list, two default ports are probed concurrently, and one reachable
            // port is enough.
            ports ??= new[] { 9100, 631 };
            var arePortsReachableTasks = ports.Select(port => IsHostReachableAsync(networkAddress, port));

            // Task.Delay does not produce a Task<bool>, so the type test tells whether the probes
            // finished before the timeout.
            if (await Task.WhenAny(Task.Delay(timeout), LogicalAny(arePortsReachableTasks)) is Task<bool> checkingPorts)
                return checkingPorts.Result;

            Logger.Log($"[Utilities.IsPrinterReachableAsync] Timed out in '{timeout}' connecting to '{networkAddress}'");
            return false;
        }

        /// <summary>
        /// Returns true as soon as any task completes with true. Returns false once all tasks have
        /// completed false, or at once when there are none. The set merges duplicate task
        /// instances.
        /// </summary>
        public static async Task<bool> LogicalAny(System.Collections.Generic.IEnumerable<Task<bool>> booleanTasks)
        {
            var tasks = new System.Collections.Generic.HashSet<Task<bool>>(booleanTasks);
            while (tasks.Count > 0)
            {
                var completedTask = await Task.WhenAny(tasks);
                if (completedTask.Result)
                    return true;
                tasks.Remove(completedTask);
            }
            return false;
        }

        #region Win32Native

        private enum ImageFileMachine : ushort
        {
            I386 = 0x14C,    // X86 32-bit
            Amd64 = 0x8664,  // X64 64-bit
            Arm64 = 0xAA64   // ARM64
        }

        /// <summary>
        /// If kernel32 has no IsWow64Process2 export, calling it throws, and IsWindowsOfMachine
        /// catches that.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process2(IntPtr hProcess, out ushort pProcessMachine, out ushort pNativeMachine);

        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWow64Process(IntPtr hProcess, [MarshalAs(UnmanagedType.Bool)] out bool wow64);

        /// <summary>
        /// Returns a pseudo-handle for the current process, used as the handle argument to both
        /// queries.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Non-Windows platforms and calls that return failure give false; only an exception gives
        /// null.
        /// </summary>
        private static bool? IsWindowsOfMachine(ImageFileMachine machine)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;

            try
            {
                // The process-machine output is discarded; only the native machine is compared.
                var success = IsWow64Process2(GetCurrentProcess(), out _, out ushort nativeMachine) && nativeMachine == (ushort)machine;
                return success;
            }
            catch (Exception e)
            {
                Logger.Log($"[Utilities.IsWindowsOfMachine] Exception: {e.Message}");
            }

            return null;
        }

        private static bool IsWow64()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;
            try
            {
                // True only when the call succeeds and reports that the process runs under WoW64.
                var success = IsWow64Process(GetCurrentProcess(), out bool retval) && retval;
                return success;
            }
            catch (Exception e)
            {
                Logger.Log($"[Utilities.IsWow64] Exception: {e.Message}");
            }

            return false;
        }

        #endregion
    }
}
