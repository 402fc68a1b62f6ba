namespace ElteLix.SecurePullPrint.JobManager
{
	/// <summary>
	/// Enumeration of the kinds of job release transaction
	/// </summary>
	public enum JobReleaseTransactionType
	{
		/// <summary>
		/// None (-1) is distinct from Unknown, which is the default value 0. The values are not
		/// contiguous, so treat them as fixed codes.
		/// </summary>
		None = -1,
		Unknown = 0,
		Direct = 1,
		SecureReleased = 2,
		FailoverReleased = 8,
		SecureDirect = 10,
		Normal = 11,
		DirectReleaseComplete = 12
	}
}
