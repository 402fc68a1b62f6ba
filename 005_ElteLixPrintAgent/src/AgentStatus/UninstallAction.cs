/*
 * Uninstalls the agent in a way chosen by the configured agent type: Windows runs the installer
 * executable found next to this assembly with uninstall switches, and Jalvitor looks up its MSI
 * product code and runs msiexec. A true result tells ActionProcessor's caller to stop its service;
 * false is returned only when nothing could be launched because the installer file or the product
 * was not found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.AgentStatus
{
    internal sealed class UninstallAction : IAction
    {
        public string Name => ActionNames.Uninstall;

        /// <summary>
        /// Start installer passthrough for uninstall.
        /// </summary>
        /// <param name="arg"></param>
        /// <returns>if assume service would be stopped, which is true for uninstall, false otherwise.</returns>
        public bool Execute(object arg)
        {
            switch (LocalConfig.Current.PrintAgentType)
            {
                case PrintAgentType.Windows:
                    return UninstallPrintAgent(arg);
                case PrintAgentType.Jalvitor:
                    return UninstallJalvitorPrintAgent(arg);
                // Unsupported agent types are logged but still return true, the same result as a
                // started uninstall.
                default:
                    Logger.LogError("[UninstallAction] (Execute) Uninstallation not supported for '{0}'", LocalConfig.Current.PrintAgentType);
                    return true;
            }
        }

        private bool UninstallPrintAgent(object arg)
        {
            var installerPath = Path.Combine(GetAssemblyFolder(), GetUninstaller());
            var installerArgs = " /silent /uninstall /ignoreagentversion";   //Evritro install/uninstall silently

            if (!File.Exists(installerPath))
            {
                Logger.LogError("[UninstallAction] (UninstallPrintAgent) Cannot find the installer at '{0}'", installerPath);
                return false;//return false to let caller continue job processing
            }

            try
            {
                Logger.Log("[UninstallAction] (UninstallPrintAgent) Start {0} {1}", installerPath, installerArgs);
                // Process.Start returns once the process is launched; the uninstall itself goes on
                // in the new process.
                Process.Start(installerPath, installerArgs);
            }
            catch (Exception ex)
            {
                Logger.LogError("[UninstallAction] (UninstallPrintAgent) Failed to start the uninstaller - '{0}'", ex.Message);
            }

            // Also reached when Process.Start threw, so a failed launch still reports true.
            return true;
        }

        private bool UninstallJalvitorPrintAgent(object arg)
        {
            // Looks up the product code by a fixed upgrade code; a null or empty result means no
            // related product was found or the lookup failed.
            var productGuid = MsiHelper.GetProductFromUpgradeCode("{2777FA69-FEC8-4ECE-BF7B-66777E000000}");
            if (string.IsNullOrEmpty(productGuid))
            {
                Logger.LogError("[UninstallAction] (UninstallJalvitorPrintAgent) Failed to find JalvitorPrintAgent from msi upgrade code.");
                return false;//return false to let caller continue job processing
            }

            try
            {
                // msiexec /x removes the product with that code, and /qn runs it with no user
                // interface.
                var arguments = $" /x {productGuid} /qn";
                Logger.Log("[UninstallAction] (UninstallJalvitorPrintAgent) Start msiexec.exe {0}", arguments);
                Process.Start("msiexec.exe", arguments);
            }
            catch (Exception ex)
            {
                Logger.LogError("[UninstallAction] (UninstallJalvitorPrintAgent) Failed to start the msiexec.exe - '{0}'", ex.Message);
            }
            return true;
        }

        private static string GetAssemblyFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        private static string GetUninstaller()
        {
            return "PrintScoutInstaller.exe";
        }
    }
}
