namespace ElteLix.SecurePullPrint.JobManager.JobStore
{
	/// <summary>
	/// Enumeration of the categories of job store i.e. local or cloud
	/// </summary>
	public enum JobStoreCategory
	{
		/// <summary>
		/// First member, so it is the default value of an unset field.
		/// </summary>
		Unspecified,
		Local,
		Cloud
	}
}
