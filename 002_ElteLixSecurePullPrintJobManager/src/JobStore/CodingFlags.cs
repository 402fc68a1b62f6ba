namespace ElteLix.SecurePullPrint.JobManager.JobStore
{
	/// <summary>
	/// Explains the coding a JobCoder applies: whether the job is encrypted, and with AES-256
	/// (else AES-128, as the v1 store format was).
	/// </summary>
	public class CodingFlags
	{
		public bool Encrypted { get; set; } = true;

		public bool UseAes256 { get; set; } = true;
	}
}
