/*
 * Contract for tying users to this service: associating a local user, registering an Active
 * Directory user with optional reported user and domain names, listing user ID hashes, and
 * starting an asynchronous login flow.
 */
using ElteLix.SecurePullPrint.Core.Common;
using ElteLix.SecurePullPrint.Service;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElteLix.SecurePullPrint
{
	public interface IUserAssociationManager
	{
		void AssociateUser(LocalUserAssociation registerUser);
		UserInfo RegisterActiveDirectoryUser(Evritro.Mps.SecurePullPrint.Interfaces.User user, string reportedUserName = null, string reportedDomainName = null);
		List<string> GetUserIdHashs();
		Task StartUserLoginFlow(string username, string domain);
	}
}
