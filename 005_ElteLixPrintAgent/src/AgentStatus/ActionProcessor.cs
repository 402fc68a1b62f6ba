/*
 * Runs the action named in a server report response through one shared ActionFactory and returns
 * whether the caller should stop its service; a missing action, an unknown name, or a false result
 * from the action all mean carry on.
 */
using System;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.AgentStatus
{
    internal static class ActionProcessor
    {
        /// <summary>
        /// Built once when the class is first used and shared by every ProcessAction call.
        /// </summary>
        private static ActionFactory actionFactory = new ActionFactory();

        /// <summary>
        /// Process action and return serviceStopPending
        /// </summary>
        /// <param name="reportAgentResponse"></param>
        /// <returns>if serviceStopPending is false, otherwise caller should stop current udpater service.</returns>
        public static bool ProcessAction(ReportAgentResponse reportAgentResponse)
        {
            if (reportAgentResponse == null || reportAgentResponse.Action == null)
            {
                return false;
            }

            var actionName = reportAgentResponse.Action.Name;
            var action = actionFactory.GetActionByName(actionName);
            if (action == null)
            {
                Logger.LogError("[ActionProcessor] (ProcessAction) Action name '{0}' not supported.", actionName);
                return false;
            }

            Logger.Log("[ActionProcessor] (ProcessAction) Starting action '{0}'...", actionName);
            // Actions are called with a null argument; UninstallAction and RemoteLogTransferAction
            // make no use of it.
            var serviceStopPending = action.Execute(null);
            Logger.Log("[ActionProcessor] (ProcessAction) Action '{0}' returned with serviceStopPending:{1}.", actionName, serviceStopPending);
            return serviceStopPending;
        }
    }
}
