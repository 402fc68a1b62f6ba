/*
 * Keeps a name-to-action map filled by the constructor; GetActionByName returns the registered
 * IAction, or null for an unknown name so callers can report it as unsupported.
 */
using System.Collections.Generic;
using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent.AgentStatus
{
    internal class ActionFactory
    {
        Dictionary<string, IAction> actions = new Dictionary<string, IAction>();

        public ActionFactory()
        {
            RegisterKnownActions();
        }

        public IAction GetActionByName(string name)
        {
            IAction action;
            if (!this.actions.TryGetValue(name, out action))
            {
                action = null;
            }
            return action;
        }

        private void RegisterKnownActions()
        {
        }
    }
}
