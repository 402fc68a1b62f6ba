/*
 * Serves local requests over a Unix domain socket. Start prepares the socket directory and binds,
 * a thread-pool loop accepts connections, and each connection is handled asynchronously. The
 * caller's identity comes from the kernel via getpeereid rather than from the request. A request
 * is one command line, optionally followed by key=value lines ending at a blank line. Every reply
 * is a single newline-terminated line, after which the send side is shut down. Token and
 * job-status requests are passed on to the ISecurePrintService given to the constructor.
 */
using ElteLix.SecurePullPrint.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mono.Unix.Native;
using ElteLix.SecurePullPrint.Service;

namespace SecurePullPrint.Service.Mac
{
	using ElteLix.PrintAgent;

	internal class DomainSocketServer
	{
		private readonly ISecurePrintService _service;

		private const string _serverSocketPath = "/tmp/MacSpoolerService/server.socket";

		private Socket _socket;
		/// <summary>
		/// Static, so it is shared by every instance. Stop sets it so the accept loop can tell a
		/// deliberate close from a failure.
		/// </summary>
		private static bool _shutdown;

		[DllImport("MonoPosixHelper")]
		public static extern int getpeereid(int socketFd, out int uid, out int gid);

		public DomainSocketServer(ISecurePrintService service)
		{
			if (service == null)
			{
				throw new ArgumentNullException(nameof(service));
			}
			_service = service;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Don't want to die")]
		public void Start()
		{
			Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
			// Only the first Start takes effect; a later call finds _socket already set, discards
			// its own socket and returns.
			if (Interlocked.CompareExchange(ref this._socket, socket, null) != null)
			{
				socket.Dispose();
				return;
			}

			var directory = Path.GetDirectoryName(_serverSocketPath);
			// Ensure directory exists with correct permissions
			if (!Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}
			Stat dirStat;
			// lstat does not follow links, so the path must be a real directory owned by the
			// effective user. Otherwise the slot is cleared so Start can be tried again.
			if (Syscall.lstat(directory, out dirStat) != 0 || (dirStat.st_mode & FilePermissions.S_IFMT) != FilePermissions.S_IFDIR || dirStat.st_uid != Syscall.geteuid())
			{
				Interlocked.Exchange(ref this._socket, null);
				socket.Dispose();
				throw new InvalidOperationException("Socket directory " + directory + " is not a directory owned by the service user.");
			}
			// Set directory permissions to 755 (rwxr-xr-x)
			Syscall.chmod(directory, FilePermissions.S_IRWXU | FilePermissions.S_IRGRP | FilePermissions.S_IXGRP |
						   FilePermissions.S_IROTH | FilePermissions.S_IXOTH);
			// A socket file left from an earlier run would make Bind fail, so it is removed first.
			File.Delete(_serverSocketPath);

			// Bind the socket to the local endpoint and listen for incoming connections.
			this._socket.Bind(new UnixDomainSocketEndPoint(_serverSocketPath));
			// Set socket file permissions to 666 (rw-rw-rw-)
			Syscall.chmod(_serverSocketPath, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR |
										  FilePermissions.S_IRGRP | FilePermissions.S_IWGRP |
										  FilePermissions.S_IROTH | FilePermissions.S_IWOTH);
			// Once the socket file is mode 0666, any local user can connect; what each command
			// allows is decided from the peer's uid. Up to 5 connections may wait for Accept.
			this._socket.Listen(5);
			Logger.Log("[DomainSocketServer.Start] SocketServer is listening on /tmp/MacSpoolerService/server.socket");

			// start accept thread
			ThreadPool.QueueUserWorkItem(ListenerThread, socket);
		}

		public void Stop()
		{
			// The exchange makes the teardown run only once, even if Stop races with the
			// listener's own call.
			Socket socket = Interlocked.Exchange(ref this._socket, null);
			if (socket != null)
			{
				// Set before disposing, so the exception the disposal raises in Accept is not
				// logged as a failure.
				_shutdown = true;
				socket.Dispose(); // will break the  accept thread
				socket = null;
				File.Delete(_serverSocketPath);
				Logger.Log("[DomainSocketServer.Stop] SocketServer has stopped");
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Don't want to die")]
		private void ListenerThread(object state)
		{
			Socket listener = (Socket)state;
			while (true)
			{
				try
				{
					// Each client is handed off without waiting. HandleRequestAsync yields before
					// doing any work, so Accept is called again at once.
					Socket client = listener.Accept();
					HandleRequestAsync(client);
				}
				catch (ThreadAbortException)
				{
					break;
				}
				catch (ObjectDisposedException)
				{
					// shutdown
					break;
				}
				catch (Exception ex)
				{
					// An unexpected error while running stops the whole server, and no further
					// connections are accepted.
					if (!_shutdown)
					{
						Logger.LogError(ex, "[DomainSocketServer.ListenerThread] SocketServer will stop due to an exception.");
						this.Stop();
					}
					break;
				}
			}
		}

		/// <summary>
		/// An exception escaping an async void method reaches no caller, so all work here sits
		/// inside try blocks.
		/// </summary>
		private async void HandleRequestAsync(Socket client)
		{
			try
			{
				await Task.Yield(); // breaks out of the listeners 'accept' loop

				int uid_t, gid_t;
				// Reads the uid and gid of the connected peer process from the kernel.
				if (getpeereid(client.Handle.ToInt32(), out uid_t, out gid_t) != 0)
				{
					throw new Exception("getpeereid failed.");
				}

				// If the uid has no passwd entry, userInfo is null; the resulting exception is
				// logged below and the client gets no reply.
				Passwd userInfo = Syscall.getpwuid((uint)uid_t);
				Group callerGroup = Syscall.getgrgid(userInfo.pw_gid);
				var groupDomain = callerGroup?.gr_name?.Split('\\');

				var callerName = userInfo.pw_name;
				// Example: group name 'CORP\staff' gives domain 'CORP'. Without a backslash the
				// host's short name is used, e.g. 'mac01' for 'mac01.local'.
				var callerDomain = (groupDomain != null && groupDomain.Length > 1) ? groupDomain[0] : Environment.MachineName.Split('.')[0];
				string result = null;
				// The stream does not own the socket, so disposing the reader leaves the socket
				// open for the Send below.
				using (var stream = new NetworkStream(client, false))
				using (var reader = new StreamReader(stream))
				{
					var cmd = reader.ReadLine();
					switch (cmd)
					{
						case "GetUserToken:":
							var args = ParseArguments(reader);
							// Root (uid 0) may ask for any user's token, and other callers only
							// for their own user name, compared case-sensitively. A missing 'user'
							// or 'force' key throws KeyNotFoundException, which is logged, and the
							// client receives no reply.
							if (uid_t != 0 && !string.Equals(callerName, args["user"], StringComparison.Ordinal))
							{
								result = "error access denied\n";
								break;
							}
							// force is true only for the exact lowercase value 'true'.
							result = await HandlerGetUserTokenAsync(callerName, args["user"], args["force"] == "true");
							break;
						case "NotifyJobStatus:":
							args = ParseArguments(reader);
							result = HandleNotifyJobStatus(args["status"], args["user"], args["jobName"]);
							break;
						case "GetSessionTicket:":
							result = GetSessionTicket(callerDomain, callerName);
							break;
						default:
							// Unrecognised commands, and a null first line at end of stream, are
							// answered the same way as GetSessionTicket.
							result = GetSessionTicket(callerDomain, callerName);
							break;
					}
				}

				// A null result becomes just a newline, because appending to a null string yields
				// the appended text.
				if (result == null || !result.EndsWith("\n", StringComparison.Ordinal))
				{
					result += "\n";
				}
				client.Send(Encoding.UTF8.GetBytes(result));
			}
			catch (Exception ex)
			{
				Logger.LogError("[DomainSocketServer.HandleRequestAsync] Exception: " + ex.Message);
			}

			try
			{
				// Shutting down the send side tells the client the reply is complete. Failures
				// here are ignored because the connection is being discarded anyway.
				client.Shutdown(SocketShutdown.Send);
				client.Dispose(); // release resources
			}
			catch { }
		}

		private string GetSessionTicket(string userDomain, string userName)
		{
			Logger.Log($"[DomainSocketServer.SendSessionTicket] {userDomain}\\{userName} requests a session ticket.");
			var principal = SppSessionPrincipal.CachePrincipal(userName, userDomain);
			return principal.ToAuthorization();
		}

		private async Task<String> HandlerGetUserTokenAsync(string caller, string user, bool force)
		{
			Logger.Log($"[DomainSocketServer.HandlerGetUserTokenAsync] {caller} requests a user token for user '{user}', force '{force}'");

			// GetUserDomain sits outside the try, so a failing id command propagates to
			// HandleRequestAsync and the client gets no reply.
			var domain = GetUserDomain(user);
			// If the user's group has no domain prefix, the account is local and is identified
			// with the machine's short name.
			var isLocalTriage = string.IsNullOrEmpty(domain);
			var machineDomain = Environment.MachineName.Split('.').FirstOrDefault();
			var userIdentity = UserFactory.UserFrom(user, domain ?? machineDomain, isLocalTriage);
			var userIdentityManager = _service.UserTokenManager;
			try
			{
				var accessToken = await userIdentityManager.GetUserAccessTokenAsync(userIdentity, force);
				return $"access_token {accessToken}\n";
			}
			catch (Exception ex)
			{
				Logger.Log("[DomainSocketServer.HandlerGetUserTokenAsync] Exception " + ex.Message);
				// Token errors go back to the client as 'error <message>' instead of being thrown.
				return $"error {ex.Message}\n";
			}
		}

		private string HandleNotifyJobStatus(string status, string user, string jobName)
		{
			Logger.Log($"[DomainSocketServer.HandleNotifyJobStatus] user={user}, status={status}.");
			var domain = GetUserDomain(user) ?? Environment.MachineName.Split('.').FirstOrDefault();
			var notifier = _service.NotificationServer;
			// Only the exact status 'Success' counts as ready; any other value is reported as a
			// failed upload.
			if (string.Equals(status, "Success", StringComparison.Ordinal))
			{
				notifier.NotifyJobReadyToRelease(userName: user, domainName: domain, documentName: jobName);
			}
			else
			{
				notifier.NotifyJobUploadFailed(userName: user, domainName: domain, documentName: jobName);
			}
			return "accepted\n";
		}

		private string GetUserDomain(string user)
		{
			// Runs id -n -g for the user, which prints the primary group name, with a 2-second
			// timeout; a timeout or non-zero exit throws. Example: output 'CORP\staff' gives
			// 'CORP', and 'staff' gives null.
			var cmdResult = MacHelper.ExecuteCmd("/usr/bin/id", "-n -g " + QuoteArgument(user), 2000);
			return cmdResult.StdOut.Contains('\\') ? cmdResult.StdOut.Split('\\').First() : null;
		}

		/// <summary>
		/// Quotes a value using the escaping rules .NET uses to split an Arguments string.
		/// Backslashes are literal unless they come before a quote; there they are doubled and the
		/// quote is escaped. Example: a"b becomes "a\"b", and x\ becomes "x\\". A null or empty
		/// value is returned unchanged, so the command then gets no user argument.
		/// </summary>
		private static string QuoteArgument(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}

			var quoted = new StringBuilder("\"");
			var backslashes = 0;
			foreach (var ch in value)
			{
				if (ch == '\\')
				{
					backslashes++;
					continue;
				}
				quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
				backslashes = 0;
				quoted.Append(ch);
			}
			quoted.Append('\\', backslashes * 2).Append('"');
			return quoted.ToString();
		}

		private IDictionary<string, string> ParseArguments(StreamReader reader)
		{
			var dict = new Dictionary<string, string>();

			while (true)
			{
				var line = reader.ReadLine();
				// A blank line or the end of the stream ends the argument block.
				if (string.IsNullOrEmpty(line))
				{
					break;
				}

				// Splits at the first '=' only, so a value may itself contain '='. A line without
				// '=' maps its key to null, and a repeated key keeps its last value.
				var items = line.Split(new[] { '=' }, 2);
				dict[items[0]] = items.Length == 2 ? items[1] : null;
			}
			return dict;
		}
	}
}
