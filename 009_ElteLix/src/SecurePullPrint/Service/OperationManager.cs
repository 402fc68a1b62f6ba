/*
 * Runs caller-supplied actions as background tasks keyed by a Guid and lets callers poll or cancel
 * them by that id. StartOperation registers an OperationEntry in a concurrent dictionary, starts
 * the action on the thread pool and returns a status snapshot at once. QueryOperation and
 * CancelOperation look the entry up and report its status, which is worked out from the task state
 * each time it is asked for. Purging runs only from QueryOperation, at most once an hour.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    internal class OperationManager : IOperationManager
    {
        private readonly ConcurrentDictionary<Guid, OperationEntry> _operations = new ConcurrentDictionary<Guid, OperationEntry>();
        /// <summary>
        /// Starts at the default DateTime, so the first QueryOperation always passes the one-hour
        /// check and purges.
        /// </summary>
        private DateTime _lastPurgeTimeUtc;

        public OperationStatus StartOperation(Action<IOperationContext> action, Guid? operationId = null)
        {
            var entry = new OperationEntry(operationId);
            // TryAdd can fail only for a caller-supplied id that is already registered; the entry
            // is added before its task starts.
            if (!_operations.TryAdd(entry.OperationId, entry))
            {
                throw new InvalidOperationException("OperationId duplicated : " + operationId);
            }
            // The continuation only logs faults, preferring the inner exception; the status
            // returned below is taken right after scheduling, so it is usually InProgress.
            entry.Run(action).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    Logger.LogError($"[OperationManager.StartOperation] Exception occurred: {t.Exception?.InnerException ?? t.Exception}");
                }
            });
            return entry.ResolveOperationStatus();
        }

        public OperationStatus QueryOperation(Guid operationId)
        {
            if (!_operations.TryGetValue(operationId, out OperationEntry value))
            {
                throw new InvalidOperationException("OperationId not found : " + operationId);
            }
            var returnValue = value.ResolveOperationStatus();
            // Purging runs after the snapshot is taken, so the queried entry is reported first; a
            // later query for a purged id throws.
            PurgeEntries();
            return returnValue;
        }

        public OperationStatus CancelOperation(Guid operationId)
        {
            if (!_operations.TryGetValue(operationId, out OperationEntry value))
            {
                throw new InvalidOperationException("OperationId not found : " + operationId);
            }
            // Cancel only signals the token; a running action stops only if it calls Progress
            // without suppressCancel or checks the token itself.
            value.Cancel();
            // wait for 2 seconds
            try
            {
                // Waits at most 2000 ms, so a slow action can still be reported as InProgress.
                value.Task?.Wait(2000);
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[OperationManager.CancelOperation]");
            }
            return value.ResolveOperationStatus();
        }
        private void PurgeEntries()
        {
            var currentTimeUtc = DateTime.UtcNow;
            var threshold = TimeSpan.FromHours(1);
            if (currentTimeUtc - _lastPurgeTimeUtc < threshold)
            {
                // No need to purge
                return;
            }
            _lastPurgeTimeUtc = currentTimeUtc;

            foreach (var entry in _operations.Values)
            {
                // Resolving first stamps EndTimeUtc on tasks that finished without being queried:
                // one that ended at 10:00 but is first seen by a purge at 10:30 is stamped 10:30,
                // and is removed by a purge at 11:30 or later.
                entry.ResolveOperationStatus();
                // Remove entries only if entry has finished and EndTimeUtc is older than 1 hour
                if (entry.EndTimeUtc is { } endTime &&
                    currentTimeUtc - endTime >= threshold)
                {
                    if (_operations.TryRemove(entry.OperationId, out var removedEntry))
                    {
                        removedEntry.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// The entry is also the context handed to the action, which reports progress and reads the
        /// token through it.
        /// </summary>
        private class OperationEntry : IOperationContext, IDisposable
        {
            private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
            private readonly DateTime _startTimeUtc = DateTime.UtcNow;
            private string _message = null;

            /// <summary>
            /// The same dictionary instance goes into every status snapshot.
            /// </summary>
            public Dictionary<string, string> CustomProperties { get; } = new Dictionary<string, string>();

            public OperationEntry(Guid? operationId = null)
            {
                OperationId = operationId ?? Guid.NewGuid();
            }

            public Guid OperationId { get; }

            public Task Task { get; private set; }
            public DateTime? EndTimeUtc { get; private set; } = null;

            public CancellationToken CancellationToken => _cancellationTokenSource.Token;

            public Task Run(Action<IOperationContext> action)
            {
                // Passing the token means a cancel before the task starts leaves it Canceled
                // without running the action.
                Task = Task.Run(() => action(this), CancellationToken);
                return Task;
            }

            public void Cancel()
            {
                _cancellationTokenSource.Cancel();
            }

            /// <summary>
            /// Throws OperationCanceledException once cancellation is requested, unless suppressed;
            /// otherwise it records the message for the next status.
            /// </summary>
            public void Progress(string message, bool suppressCancel = false)
            {
                if (!suppressCancel)
                    CancellationToken.ThrowIfCancellationRequested();
                _message = message;
            }

            public OperationStatus ResolveOperationStatus()
            {
                var task = Task;
                var status = OperationStatusEnum.Unknown;
                if (task != null)
                {
                    // Canceled and faulted tasks also report IsCompleted, so they must be checked
                    // before the IsCompleted branch.
                    if (task.IsCanceled)
                    {
                        // The ?? keeps the first observed end time, which is the time that purging
                        // measures against.
                        EndTimeUtc = EndTimeUtc ?? DateTime.UtcNow;
                        status = OperationStatusEnum.Cancelled;
                    }
                    else if (task.IsFaulted)
                    {
                        EndTimeUtc = EndTimeUtc ?? DateTime.UtcNow;
                        status = OperationStatusEnum.Failed;
                        // A failure replaces the last progress message with the exception's
                        // message.
                        _message = (task.Exception?.InnerException ?? task.Exception)?.Message;
                    }
                    else if (task.IsCompleted)
                    {
                        EndTimeUtc = EndTimeUtc ?? DateTime.UtcNow;
                        status = OperationStatusEnum.Completed;
                    }
                    else
                    {
                        status = OperationStatusEnum.InProgress;
                    }
                }

                return new OperationStatus
                {
                    OperationId = OperationId,
                    Status = status,
                    CustomProperties = CustomProperties,
                    Message = _message
                };
            }

            public void Dispose()
            {
                _cancellationTokenSource.Dispose();
            }

            public override string ToString()
            {
                return $"{OperationId} started:{_startTimeUtc:s} message:{_message}";
            }
        }

        internal class OperationException : Exception
        {
            public OperationException(string message) : base(message)
            {
            }
        }
    }
}
