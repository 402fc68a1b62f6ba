using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
	/// <summary>
	/// Policy print: asks the cloud for a user's print policy and uploads the OS groups of the
	/// users printing here.
	/// </summary>
	internal class PolicyPrint : IPolicyPrint
	{
		private readonly ICloudApiGateway _cloudApiGateway;
		private readonly ConcurrentDictionary<string, string> _trackedUsers = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public PolicyPrint(ICloudApiGateway cloudApiGateway)
		{
			_cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
		}

		/// <summary>
		/// The request is a PolicyPrintUser in DataContract XML; the cloud's answer is returned as
		/// it came.
		/// </summary>
		public string GetUserPolicyInformation(string requestXml)
		{
			PolicyPrintUser user;
			using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(requestXml ?? "")))
			{
				user = (PolicyPrintUser)new DataContractSerializer(typeof(PolicyPrintUser)).ReadObject(stream);
			}

			using (var response = _cloudApiGateway.GetUserPolicyInformation(user))
			using (var reader = new StreamReader(response ?? Stream.Null))
			{
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// Users are given as "name@domain".
		/// </summary>
		public void TrackUsers(string[] userPrincipalNames, bool uploadUserGroupsNow)
		{
			var added = false;
			foreach (var upn in userPrincipalNames ?? Array.Empty<string>())
			{
				added |= _trackedUsers.TryAdd(upn, upn);
			}

			if (added && uploadUserGroupsNow)
			{
				UploadUserGroups();
			}
		}

		public void UploadUserGroups()
		{
			var users = _trackedUsers.Keys.Select(upn =>
			{
				var at = upn.LastIndexOf('@');
				var name = at < 0 ? upn : upn.Substring(0, at);
				return new PolicyPrintUser
				{
					Name = name,
					Domain = at < 0 ? null : upn.Substring(at + 1),
					Groups = GetUserGroups(name),
				};
			}).ToArray();

			if (users.Length == 0)
			{
				return;
			}

			Logger.Log($"[PolicyPrint.UploadUserGroups] Uploading groups of {users.Length} users");
			_cloudApiGateway.UploadPolicyPrintUserGroups(users);
		}

		/// <summary>
		/// The OS groups of a local account (id -Gn); none when the account is unknown.
		/// </summary>
		private static string[] GetUserGroups(string name)
		{
			try
			{
				var psi = new ProcessStartInfo("/usr/bin/id", "-Gn " + name) { RedirectStandardOutput = true, UseShellExecute = false };
				using (var process = Process.Start(psi))
				{
					var output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();
					return process.ExitCode == 0 ? output.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
				}
			}
			catch (Exception e)
			{
				Logger.LogError($"[PolicyPrint.GetUserGroups] {name}: {e.Message}");
				return Array.Empty<string>();
			}
		}
	}
}
