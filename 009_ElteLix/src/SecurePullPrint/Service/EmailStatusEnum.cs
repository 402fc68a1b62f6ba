/*
 * Three outcomes of an email lookup: no user found, a user without a PIN, and a user with a PIN.
 */
namespace ElteLix.SecurePullPrint.Service
{
	public enum EmailStatusEnum
	{
		UserNotFound = 0,
		NoPin = 1,
		HasPin = 2,
	}
}
