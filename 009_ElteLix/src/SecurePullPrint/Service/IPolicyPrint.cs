/*
 * Contract for policy printing: answering a policy request given as XML text, tracking users by
 * principal name with a flag to upload their groups now, and uploading user groups.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core.Common;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
	public interface IPolicyPrint
	{
		string GetUserPolicyInformation(string requestXml);

		void TrackUsers(string[] userPrincipalNames, bool uploadUserGroupsNow);

		void UploadUserGroups();
	}
}
