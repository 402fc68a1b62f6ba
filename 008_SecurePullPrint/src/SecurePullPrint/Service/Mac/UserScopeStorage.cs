namespace SecurePullPrint.Service.Mac
{
	using System.IO;
	using ElteLix.SecurePullPrint.Core;
	using ElteLix.SecurePullPrint.Service.OsSpecific;

	/// <summary>
	/// Per-user data kept in files under the service's app data folder, one folder per domain and user.
	/// </summary>
	public class UserScopeStorage : IUserScopeStorage
	{
		public byte[] Read(string userName, string domainName, string path)
		{
			var file = FileFor(userName, domainName, path);
			return File.Exists(file) ? File.ReadAllBytes(file) : null;
		}

		public void Write(string userName, string domainName, string path, byte[] data)
		{
			var file = FileFor(userName, domainName, path);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllBytes(file, data);
		}

		public void Delete(string userName, string domainName, string path)
		{
			File.Delete(FileFor(userName, domainName, path));
		}

		private static string FileFor(string userName, string domainName, string path)
		{
			// Null name or domain become empty folder names, as the in-memory store keys them.
			return Path.Combine(CoreConfiguration.SpoolerServiceAppDataFolder, "UserScope", domainName ?? "", userName ?? "", path);
		}
	}
}
