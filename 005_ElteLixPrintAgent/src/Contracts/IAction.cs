namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Returning true from Execute tells ActionProcessor's caller the service should stop.
    /// </summary>
    public interface IAction
    {
        string Name { get; }
        
        /// <summary>
        /// Execute the current action.
        /// </summary>
        /// <param name="arg"></param>
        /// <returns>if assume service would be stopped.</returns>
        bool Execute(object arg);
    }
}
