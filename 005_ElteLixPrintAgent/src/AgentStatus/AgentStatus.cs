/*
 * Builds a snapshot of the local print agent, sends it to the beacon service, and acts on what the
 * service sends back. GetCurrentAgent gathers machine properties, components, secure pull print or
 * Jalvitor data, customer, status, version and domain. ReportAgent applies the caller's overrides,
 * posts the snapshot and stores the reply in a static field. ProcessAgentUpdates reads that stored
 * reply, so it has work to do only after a ReportAgent call has received a non-null response. Two
 * static fields keep state for the whole process: the last response, and whether the secure keys
 * were found.
 */
using ElteLix.AssetManagement.Asset;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.Offline;
using ElteLix.PrintAgent.Registration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;

using Component = ElteLix.PrintAgent.Contracts.Component;

namespace ElteLix.PrintAgent.AgentStatus
{
    public static class AgentStatus
    {
        /// <summary>
        /// Set only by a ReportAgent call that gets past the beacon call. If that call throws, the
        /// earlier response stays in place, and ProcessAgentUpdates keeps acting on it.
        /// </summary>
        private static ReportAgentResponse lastReportAgentResponse = null;
        /// <summary>
        /// Once true, it stays true for the life of the process. While it is false, every
        /// GetComponents call tries again to load the encrypted key from disk.
        /// </summary>
        private static bool hasSppSecureKeys = false;
        #region Public methods

        /// <summary>
        /// Builds a fresh Agent on each call and does not report it. SecurePullPrint is set only
        /// for non-Jalvitor agents, and JalvitorEnvironment only for Jalvitor agents.
        /// </summary>
        public static Agent GetCurrentAgent()
        {
            Logger.Log("[AgentStatus.GetCurrentAgent] Retrieve current Agent");

            var agent = new Agent();
            MachineHelper.SetLocalMachineProperties(agent);

            agent.AgentType = LocalConfig.Current.PrintAgentType;
            // Must run before the SecurePullPrint check below, because that check looks for the
            // "Keys" component that GetComponents adds.
            agent.Components = GetComponents().ToArray();

            if (agent.AgentType == PrintAgentType.Jalvitor)
            {
                agent.JalvitorEnvironment = GetJalvitorEnvironment();
            }
            else
            {
                // True only when all three hold: the keys component is present, settings have
                // loaded, and the loaded settings enable secure pull print. A null Settings or
                // SecurePullPrint section gives false.
                agent.SecurePullPrint = agent.Components.Any(x => x.Name == "Keys")
                && SettingsManager.Instance.SettingsLoaded
                && SettingsManager.Instance.Settings?.SecurePullPrint?.Enabled == true;
            }

            var identity = AgentIdentity.Current;
            // When no identity exists yet, the literal "<unknown>" is reported as the customer.
            agent.Customer = identity != null ? identity.Customer : "<unknown>";
            // This is the default status; ReportAgent replaces it when the caller passes a status.
            agent.Status = ReadStatusFromRegistry();
            agent.AgentVersion = Convert.ToString(LocalConfig.Current.CurrentVersion);
            agent.DeploymentType = LocalConfig.Current.DeploymentType;
            if (Utilities.MacOS)
            {
                // While macOS supports domain binding, the printagent currently doesn't know how about query because dsquery is not available.
                // GOTCHA: When Mac join the OpenDirectory domain, the 'IPGlobalProperties' is the same as workgroup (WORKSTATION_GROUP).
                agent.Domain = Utilities.GetMacOsDomainName();
            }
            else
            {
                agent.Domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            agent.SetLastJobTime(LocalConfig.Current.GetLastJobPostedTime());
            agent.SetSettingsUpdatedTime(SettingsManager.Instance.SettingsUpdatedTime);
            return agent;
        }

        /// <summary>
        /// Returns true once the beacon call succeeds, even if the later update processing fails
        /// and returns false. With throwOnException set, an exception from GetCurrentAgent, the
        /// beacon call or ProcessAgentUpdates reaches the caller. Otherwise it is logged and the
        /// result is false.
        /// </summary>
        public static bool ReportAgent(string status = null, string customer = null, bool throwOnException = false, bool updateNow = true)
        {
            try
            {
                Logger.Log("[AgentStatus.ReportAgent] Reporting agent status...");
                var agent = GetCurrentAgent();

                // NOTE: AssetManagement.AssetManagement.ReloadFromConfig can throw if we are called before to register for VDI images ...
                // We should make this as safe as possible for before registration...
                if (status != "Uninstalled")
                {
                    // The check against "Uninstalled" here is exact and case-sensitive. The check
                    // at the update step matches any case and any suffix, so a status such as
                    // "uninstalled" still loads the profiles version but skips updates.
                    agent.DeviceCollectionRulesVersion = Convert.ToString(ElteLix.AssetManagement.Asset.AssetDataCollectorProfileFactory.Factory.LoadedProfilesVersion);
                }

                // Determine Agent or Server status
                if (status != null)
                {
                    agent.Status = status;
                }
                if (customer != null)
                {
                    agent.Customer = customer;
                }

                // Stored in the shared field so ProcessAgentUpdates can act on it now or later,
                // for example when updateNow is false.
                lastReportAgentResponse = Communication.Channels.BeaconService.ReportAgent(agent);

                Logger.Log("[AgentStatus.ReportAgent] Successfully reported the agent status - {0}", agent.Status);
                Logger.Log("[AgentStatus.ReportAgent] Components count = {0}", agent.Components.Length);

                // Updates run only when a response came back, updateNow is true, and the status
                // does not start with "Uninstalled" in any case. For example,
                // "Uninstalled:Removed" skips them. A null status is treated as an empty string,
                // so it does not skip them.
                if (lastReportAgentResponse != null && !(agent.Status ?? "").StartsWith("Uninstalled", StringComparison.OrdinalIgnoreCase) && updateNow)
                {
                    ProcessAgentUpdates(throwOnException);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (throwOnException)
                {
                    // A bare throw keeps the original stack trace.
                    throw;
                }
                Logger.LogWarning("[AgentStatus.ReportAgent] Failed to Report the agent - {0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Acts on the last stored beacon response. A null response counts as success, so an agent
        /// without a reply is not reported as failing.
        /// </summary>
        public static bool ProcessAgentUpdates(bool throwOnException = false)
        {
            // Copies the field once, so a concurrent ReportAgent that replaces it cannot change
            // the response partway through this method.
            var lastResponse = lastReportAgentResponse;
            if (lastResponse == null)
            {
                // Nothing returned, we are kind of offline...
                return true;
            }

            try
            {
                // The action name and the two download counts are built only for the log line. A
                // null Downloads list counts as zero.
                var action = lastResponse.Action == null ? null : "Action:" + lastResponse.Action.Name;
                var numRules = lastResponse.Downloads == null ? 0 : lastResponse.Downloads.Count(d => d.Type == AgentDownloadType.DeviceCollectionRules);
                var numUpdates = lastResponse.Downloads == null ? 0 : lastResponse.Downloads.Count(d => (d.Type == AgentDownloadType.WindowsUpdate || d.Type == AgentDownloadType.MacUpdate || d.Type == AgentDownloadType.JalvitorUpdate));

                Logger.Log("[AgentStatus.ProcessAgentUpdates] Server response - {0} rules:{1} updates:{2}", action, numRules, numUpdates);

                // Downloads are processed only when ProcessAction returns false. When an action is
                // handled, pending downloads in the same response are skipped.
                if (!ActionProcessor.ProcessAction(lastResponse))
                {
                    UpdatesProcessor.ProcessAgentDownloads(lastResponse);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (throwOnException)
                {
                    throw;
                }

                Logger.LogError("[AgentStatus.ProcessAgentUpdates] Failed to process agent updates - {0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Precedence is: Disabled from settings, then the fault flag, then the reboot check, then
        /// "OK". A nonzero fault with status "Spooler" gives "Requires Attention:Spooler". A null
        /// or empty status gives just "Requires Attention".
        /// </summary>
        public static string ReadStatusFromRegistry()
        {
            var faulted = 0;
            string status = null;

            // The Disabled check comes before any fault read, so a disabled agent is never
            // reported as faulted or needing a reboot.
            if (SettingsManager.Instance.SettingsLoaded &&
                SettingsManager.Instance.Settings.DesiredAgentState == Contracts.AgentSettings.DesiredAgentState.Disabled)
            {
                return "Disabled";
            }

            try
            {
                // We already know the status of Jalvitor agents, so we don't need to dig for a value that isn't there.
                if (LocalConfig.Current.PrintAgentType == PrintAgentType.Core)
                {
                    // Only Core agents read the fault data. Other agent types keep faulted at 0,
                    // so they report either "RebootRequired" or "OK".
                    LocalConfig.Current.GetFaultStatus(ref faulted, ref status);
                }
            }
            catch (Exception e)
            {
                // The failure is logged, and the status is worked out from whatever values faulted
                // and status hold afterwards.
                Logger.LogWarning("[AgentStatus.ReadStatusFromRegistry] Failed to read 'Faulted' registry key: {0}", e.Message);
            }

            if (faulted == 0)
            {
                return MachineRequiresReboot() ? "RebootRequired" : "OK";
            }

            return "Requires Attention" + (string.IsNullOrEmpty(status) ? "" : ":" + status);
        }

        public static bool MachineRequiresReboot()
        {
            return LocalConfig.Current.MachineRequiresReboot();
        }

        /// <summary>
        /// Returns null when running outside the secure release service process, when the client
        /// assembly is not loaded, when a query returns no reader, or on any exception. The caller
        /// assigns that null as is.
        /// </summary>
        private static JalvitorEnvironment GetJalvitorEnvironment()

        {
            // Only provide Jalvitor environment data from SecureReleaseService, not from print-provider etc.
            try
            {
                if (System.Diagnostics.Process.GetCurrentProcess().ProcessName.Contains("ElteLix.SecureRelease.SecureReleaseService") == false)
                {
                    return null;
                }

                Logger.Log("[AgentStatus.GetJalvitorEnvironment] Retrieving Jalvitor Environment info");

                var ue = new JalvitorEnvironment();

                // We will use reflection to grab data from Jalvitor - attempting to
                // load the appropriate type directly would place a dependence that
                // would cause the agent to fail on non-Jalvitor machines.
                var bcTemp = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.Contains("ElteLix.Jalvitor.BaseComClient,"));
                // Only assemblies already loaded in the current domain are searched. Nothing is
                // loaded from disk here.
                if (bcTemp == null)
                {
                    Logger.LogError("[AgentStatus.GetJalvitorEnvironment] Could not load ElteLix.Jalvitor.BaseComClient assembly");
                    return null;
                }

                var psBaseComClient = bcTemp;
                Type PSComDBClient = psBaseComClient.GetType("ElteLix.Jalvitor.BaseComClient.PSComDBClient");
                // The client is created with the constructor argument "PrintScout" and disposed
                // when the block ends, along with both readers.
                using (var psBaseComClientInstance = Activator.CreateInstance(PSComDBClient, "PrintScout") as IDisposable)
                {
                    // Connect is invoked before either query, so both queries run on the connected
                    // instance.
                    PSComDBClient.InvokeMember("Connect", BindingFlags.InvokeMethod, null, psBaseComClientInstance, new object[] { });
                    using (var psBaseComClientResult = PSComDBClient.InvokeMember("PrintServerListDetail", BindingFlags.InvokeMethod, null, psBaseComClientInstance, new object[] { }) as IDataReader)
                    {
                        if (psBaseComClientResult == null)
                        {
                            Logger.LogError("[AgentStatus.GetJalvitorEnvironment] IDataReader not returned from Jalvitor PrintServerListDetail call");
                            return null;
                        }

                        var psCount = 0;
                        // Each row returned counts as one print server. No column values are read
                        // from these rows.
                        while (psBaseComClientResult.Read())
                        {
                            psCount++;
                        }

                        ue.NumberOfPrintServers = psCount;
                    }

                    using (var psBaseComClientResult = PSComDBClient.InvokeMember("SystemGet", BindingFlags.InvokeMethod, null, psBaseComClientInstance, new object[] { }) as IDataReader)
                    {
                        if (psBaseComClientResult == null)
                        {
                            Logger.LogError("[AgentStatus.GetJalvitorEnvironment] IDataReader not returned from Jalvitor PrintServerListDetail call");
                            return null;
                        }
                        // Only the first row is used. The return value of Read is not checked
                        // before the columns are read.
                        psBaseComClientResult.Read();

                        // Each column is cast straight to int. A value of another type throws, the
                        // exception is caught below, and the method returns null. For example, 5,
                        // 2 and 118 become "5.2.118".
                        var versionMajor = (int)psBaseComClientResult["version_major"];
                        var versionMinor = (int)psBaseComClientResult["version_minor"];
                        var buildNumber = (int)psBaseComClientResult["build_number"];
                        ue.ProductVersion = string.Format("{0}.{1}.{2}", versionMajor, versionMinor, buildNumber);

                        ue.CustomerName = (string)psBaseComClientResult["license_quick_key"];
                    }
                }

                return ue;
            }
            catch (Exception ex)
            {
                Logger.LogError("[AgentStatus.GetJalvitorEnvironment] Failed to retrieve Jalvitor environment information: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Adds components in a fixed order: Keys, then SitePassword, then VdiImage. Each one is
        /// added only when its condition holds, so the list can be empty.
        /// </summary>
        private static List<Component> GetComponents()
        {
            Logger.Log($"[AgentStatus.GetComponents] hasSppSecureKeys = {hasSppSecureKeys}");

            var components = new List<Component>();
            if (!hasSppSecureKeys)
            {
                // any operation that requires secure relationship between printagent and spp shall have this component
                var sppIdentity = new PrintAgent.Registration.SecurePullPrintIdentity();
                hasSppSecureKeys = sppIdentity.LoadLocalEncryptedSecureKey();
            }
            if (hasSppSecureKeys)
            {
                components.Add(new Component() { Name = "Keys", Version = "1" });
            }

            Logger.Log($"[AgentStatus.GetComponents] hasSppSecureKeys = {hasSppSecureKeys}");

            // site password
            var hasSitePassword = AgentIdentity.Current?.HasSitePassword == true;
            if (hasSitePassword)
            {
                components.Add(new Component() { Name = "SitePassword", Version = "1" });
            }
            Logger.Log($"[AgentStatus.GetComponents] hasSitePassword = {hasSitePassword}");

            // VDI
            if (LocalConfig.Current.IsVdiImage())
            {
                components.Add(new Component() { Name = "VdiImage", Version = "1" });
                Logger.Log("[AgentStatus.GetComponents] vdiImage = true");
            }

            // GOTCHA: File transfer is never present as a component, the server data META_DATA table is still going to report
            //         FILE_TRANSFER ="YES|"

            return components;
        }

        #endregion Public methods
    }
}
