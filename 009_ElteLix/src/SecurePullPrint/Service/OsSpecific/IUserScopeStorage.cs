namespace ElteLix.SecurePullPrint.Service.OsSpecific
{
	/// <summary>
	/// Data kept per user, under a path in that user's scope.
	/// </summary>
	public interface IUserScopeStorage
	{
		/// <summary>
		/// Returns null when nothing is stored.
		/// </summary>
		byte[] Read(string userName, string domainName, string path);
		void Write(string userName, string domainName, string path, byte[] data);
		void Delete(string userName, string domainName, string path);
	}
}
