/*
 * Finds delegate users and sets or reads which users may release a user's jobs, either per job or
 * automatically.
 */
using System;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Delegated release of jobs to other users (DelegatePrintManager).
    /// </summary>
    public interface IDelegatePrintManager
    {
        DelegatePrintUser FindUser(string term, IUser requestingUser);

        AutoDelegate GetUserAutoDelegate(IUser user);

        void SetUserAutoDelegate(IUser user, AutoDelegate autoDelegate);

        void SetJobDelegatedUsers(IUser user, Guid jobId, DelegatePrintUser[] delegatePrintUsers);

        void SetJobAutoDelegatedUsers(IUser user, Guid jobId);

        /// <summary>
        /// Reads the delegates of several jobs in one call, answered as a single
        /// GetJobDelegatesResponse.
        /// </summary>
        GetJobDelegatesResponse BatchGetJobDelegates(IUser user, Guid[] jobIds);

        void AddUserEmailWhenNeeded(IUser user, bool dontThrow = false);
    }
}
