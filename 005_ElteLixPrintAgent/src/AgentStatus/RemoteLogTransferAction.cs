/*
 * Action that starts the remote log transfer with the service's lifetime events and never asks the
 * caller to stop the service.
 */
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.AgentStatus
{
    public class RemoteLogTransferAction : IAction
    {
        private readonly IServiceLifetimeEvents _lifetimeEvents;

        public RemoteLogTransferAction(IServiceLifetimeEvents lifetimeEvents)
        {
            // Without injected events a new ServiceLifetimeEvents instance is used.
            this._lifetimeEvents = lifetimeEvents ?? new ServiceLifetimeEvents();
        }

        public string Name => ActionNames.RemoteLogTransfer;

        /// <summary>
        /// Start processing job in RemoteLog folder.
        /// </summary>
        /// <param name="arg"></param>
        /// <returns>it always returns false.</returns>
        public bool Execute(object arg)
        {
            RemoteLogTransferor.Initiate(_lifetimeEvents);
            return false;
        }
    }
}
