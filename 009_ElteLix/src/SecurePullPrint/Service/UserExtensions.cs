using System;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.OsSpecific;

namespace ElteLix.SecurePullPrint.Service
{
	public static class UserExtensions
	{
		public const int InvalidUserSessionId = -1;

		/// <summary>
		/// A copy of this user with all properties set to null except the Id (and this is the IdHash)
		/// </summary>
		public static User WithIdOnly(this User user) =>
			new() { Id = string.IsNullOrEmpty(user.Id) ? user.IdHash() : user.Id };

		/// <summary>
		/// Fixes security hole where inconsistency of usernames, for example Windows usernames preceded by .\, 
		/// resulted in a new SPP user being added to the database under a new Id with zero balance
		/// </summary>
		public static string IdHash(this User user)
		{
			// The domain is normalized here on demand, so a caller that skips normalization still
			// gets the same hash for the same user.
			if (string.IsNullOrEmpty(user.NormalizedDomain))
			{
				// Caller may have failed to call NormalizeLocalUserDomain, and we don't want
				// to have multiple different ids for the same user.
				NormalizeLocalUserDomain(user);
			}
			var valueStr = $"{user.MangledDomain()}\\{user.Name}".ToLowerInvariant();
			return Obfuscation.AssembleUserHash(valueStr);
		}

		/// <summary>
		/// Reset NormalizedDomain on local user objects to the local domain
		/// </summary>
		/// <remarks>
		/// This is to avoid spoofing (effectively identity theft) that occurred on Windows where the following usernames
		/// represented three different SPP users, but in fact they are the same user:
		///    username, MyMachine\username, .\username, AzureADorADFS\username
		/// We want two different user objects to represent the same user, iff the following hold:
		///    Username and domain compare (case-insensitively) as equal 
		///    Remote execution on the service after impersonation yields the same user in each case 
		/// On Windows all but the first of the above conditions are violated for a variety of cases.
		/// 
		/// Edge cases not handled:
		/// - When there is more than one local domain (e.g. during startup when the last used domain was remote)
		/// 
		/// Test this by deleting a user in the Users service and attempting to print a job.
		/// </remarks>
		public static void NormalizeLocalUserDomain(this User user)
		{
			// The local domain is resolved first, so a missing Users locator throws even for users
			// that are already normalized.
			var localUserDomain = (ServiceLocator.Users ?? throw new InvalidOperationException($"[{nameof(NormalizeLocalUserDomain)}] Users of ServiceLocator cannot be null. Is ServiceLocator registered?")).LocalUserDomain();
			// An existing NormalizedDomain is kept, which makes the call idempotent.
			if (!string.IsNullOrEmpty(user.NormalizedDomain))
			{
				return;
			}

			if (user.Domain == null)
			{
				Logger.Log($"[UserExtensions.OverrideLocalUserDomain] User {user.Name} has null domain; setting NormalizedDomain to {localUserDomain} and treating as a local user");
				user.NormalizedDomain = localUserDomain?.ToLowerInvariant();
				user.IsLocal = true;
				return;
			}

			if (user.IsLocal != true)
			{
				user.IsLocal = user.DomainIndicatesLocalUser();
			}
			// A customized registry domain takes precedence over both local and domain detection
			// and marks the user as non-local.
			var registryCustomizedDomain = (ServiceLocator.Registry ?? throw new InvalidOperationException($"[{nameof(NormalizeLocalUserDomain)}] Registry of ServiceLocator cannot be null. Is ServiceLocator registered?")).CustomizedDomain;
			if (!string.IsNullOrEmpty(registryCustomizedDomain))
			{
				Logger.Log($"[UserExtensions.OverrideLocalUserDomain] Updating NormalizedDomain of local user '{user.Name}' from {user.Domain} to customized domain {registryCustomizedDomain}");
				user.NormalizedDomain = registryCustomizedDomain;
				user.IsLocal = false;
				return;
			}

			if (user.IsLocal == false)
			{
				user.NormalizedDomain = user.Domain?.ToLowerInvariant();
				if (string.IsNullOrEmpty(user.NormalizedDomain))
				{
					Logger.LogError("[UserExtensions.OverrideLocalUserDomain] IsLocal indicates domain user, but Domain is missing.");
					// The lowercased machine name is used as a fallback so that NormalizedDomain
					// is never left empty.
					user.NormalizedDomain = Environment.MachineName.ToLowerInvariant();
				}
				return;
			}

			Logger.Log($"[UserExtensions.OverrideLocalUserDomain] Updating NormalizedDomain of local user '{user.Name}' from {user.Domain} to local domain {localUserDomain}");
			user.NormalizedDomain = localUserDomain?.ToLowerInvariant();
		}

		/// <summary>
		/// The user domain used for hash; for local domains, we use the last character "$"
		/// to be compatible with previous user domains (where we used the domain name without "$")
		/// Has no trailing slash.
		/// </summary>
		public static string MangledDomain(this User user) =>
			(user.NormalizedDomain ?? user.Domain) + ((user.IsLocal ?? user.DomainIndicatesLocalUser()) ? "$" : "");

		private static bool DomainIndicatesLocalUser(this User user)
		{
			var users = ServiceLocator.Users ?? throw new InvalidOperationException($"[{nameof(DomainIndicatesLocalUser)}] Users of ServiceLocator cannot be null. Is ServiceLocator registered?");
			// A domain that matches the full machine name, its first label, or the configured
			// local domain counts as local.
			return (user.Domain is null ||
					user.Domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
					user.Domain.Equals(UnqualifiedMachineName(), StringComparison.OrdinalIgnoreCase) ||
					user.Domain.Equals(users.LocalUserDomain(), StringComparison.OrdinalIgnoreCase));
		}

		public static string UnqualifiedMachineName()
		{
			return Environment.MachineName.Split('.')[0];
		}

		/// <summary>
		/// The current machine domain used when neither the registry nor users.DefaultLocalUserDomain
		/// have set a local user domain.
		/// </summary>
		public static string MachineGuidLocalUserDomain()
		{
			var machineId = SecurePullPrintIdentity.Current.MachineId;
			if (string.IsNullOrWhiteSpace(machineId))
			{
				throw new Exception("[UserExtensions.DefaultLocalUserDomain] Failed to determine default local user domain: MachineId is null or empty");
			}
			return $"guid:" + machineId;
		}

		/// <summary>
		/// Normalized representation of a <see cref="User"/> in UPN format,
		/// however its domain is the unqualified local machine name.
		/// </summary>
		public static string UpnKey(this IUser user)
		{
			var domain = user.NormalizedDomain ?? user.Domain ?? Environment.MachineName;
			var dotPos = domain.IndexOf('.');
			// Only the first label is kept, so "host.corp.com" becomes "host"; a leading dot
			// leaves the domain unchanged.
			var firstLevel = (dotPos > 0) ? domain.Substring(0, dotPos) : domain;
			return user.Name + "@" + firstLevel;
        }
	}
}
