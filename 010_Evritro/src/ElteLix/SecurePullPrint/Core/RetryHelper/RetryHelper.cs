namespace ElteLix.SecurePullPrint.Core.RetryHelper
{
    using System;
    using System.Threading;

    /// <summary>
    /// Runs an action again after transient failures, doubling the wait after each attempt.
    /// </summary>
    public static class RetryHelper
    {
        /// <summary>
        /// Makes at most retryCount + 1 attempts. A failure that isTransient rejects (all count as
        /// transient when it is null), or the last failure, is thrown to the caller.
        /// </summary>
        public static T ExecuteWithRetry<T>(Func<T> func, int retryCount, TimeSpan initialWaitTime,
            Func<Exception, bool> isTransient = null)
        {
            var waitTime = initialWaitTime;
            for (var attempt = 0; ; ++attempt)
            {
                try
                {
                    return func();
                }
                catch (Exception e) when (attempt < retryCount && (isTransient?.Invoke(e) ?? true))
                {
                    Logger.Log("[RetryHelper.ExecuteWithRetry] Attempt {0} failed: {1}. Retrying in {2} ms", attempt + 1, e.Message, waitTime.TotalMilliseconds);
                    Thread.Sleep(waitTime);
                    waitTime = TimeSpan.FromTicks(waitTime.Ticks * 2);
                }
            }
        }

        public static void ExecuteWithRetry(Action action, int retryCount, TimeSpan initialWaitTime,
            Func<Exception, bool> isTransient = null)
        {
            ExecuteWithRetry(() =>
            {
                action();
                return true;
            }, retryCount, initialWaitTime, isTransient);
        }
    }
}
