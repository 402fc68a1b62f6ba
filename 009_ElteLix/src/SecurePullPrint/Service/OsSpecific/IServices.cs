namespace ElteLix.SecurePullPrint.Service.OsSpecific
{
	/// <summary>
	/// Host services of the platform: network ports and the cloud region the machine is registered in.
	/// </summary>
	public interface IServices
	{
		/// <summary>
		/// Returns the first port from startPort up that nothing listens on.
		/// </summary>
		int FindAvailablePort(int startPort);

		string CurrentRegion();

		string[] ListRegions();

		void SwitchRegion(string region);
	}
}
