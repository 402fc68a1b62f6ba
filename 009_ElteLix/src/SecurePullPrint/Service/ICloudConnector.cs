namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Represent an agent that provide access to the cloud.
    /// </summary>
    public interface ICloudConnector
    {
        /// <summary>
        /// Start the cloud agent.
        /// </summary>
        void Start();

        /// <summary>
        /// Stop the cloud agent.
        /// </summary>
        void Stop();
    }
}
