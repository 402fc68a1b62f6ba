namespace ElteLix.SecurePullPrint.Service
{
    using System;
    using Core;
    using DeviceDiscovery;

    /// <summary>
    /// Reports this agent to the cloud and acts on any action the server returns.
    /// </summary>
    internal sealed class AgentStatus
    {
        /// <summary>
        /// Reports to the Cloud that this Spooler is running.
        /// </summary>
        /// <param name="cloudApiGateway">Cloud API gateway object</param>
        /// <param name="deviceManager"> The device manager object </param>
        public static void ReportAgent(ICloudApiGateway cloudApiGateway, IDeviceManager deviceManager)
        {
            try
            {
                Logger.Log("[AgentStatus.ReportAgent] start reporting current agent");

                // Customer and machine ids must be GUID strings; a bad value throws here and is
                // logged by the outer catch, so nothing is reported.
                var request = new ReportAgentRequest()
                {
                    CustomerId = new Guid(SecurePullPrintIdentity.Current.CustomerId),
                    AgentId = new Guid(SecurePullPrintIdentity.Current.MachineId),
                    SecurePrintVersion = ServiceLocator.Registry.GetAgentVersion()
                };

                var response = cloudApiGateway.ReportAgent(request);

                // Only the action named "RunDeviceDiscovery" is handled; any other action, or
                // none, is ignored.
                if (response?.ActionRequested?.Name == "RunDeviceDiscovery")
                {
                    try
                    {
                        Logger.Log("[AgentStatus.ReportAgent] Action requested by the server: '{0}'", response.ActionRequested.Name);
                        // Scan with no target filter and an empty id.
                        deviceManager.RunDeviceDiscoveryTask(null, Guid.Empty);
                    }
                    catch (InvalidOperationException ex)
                    {
                        Logger.Log("[AgentStatus.ReportAgent] Failed to start device discovery task. Error: {0}", ex.Message);
                        // Skip running deviceDiscovery, as soon as another status update comes in, it will try again
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[AgentStatus.ReportAgent] Failed with exception: {0}", ex.Message);
            }
        }
    }
}
