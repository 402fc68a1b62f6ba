/*
 * Keeps a JSON list of print queues whose operation may have been interrupted, so that a later run
 * can delete them. RunQueueAction records the queue before running the action and removes it
 * afterwards, so an entry survives only if the action throws or the process stops midway.
 * DeleteBrokenQueues later reads the list, waits, deletes each queue that still exists and drops
 * the file once every entry has been handled. All file access runs under one lock within this
 * process.
 */
using Newtonsoft.Json;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElteLix.SecurePullPrint.Service
{
    public class QueueRecovery
    {

        private static readonly string BrokenQueuesFilePath = Path.Combine(Settings.AppDataFolder, @"BrokenQueues.txt");

        public static void RunQueueAction(string queue, Action action)
        {
            
            RunWithLock(() =>
            {
                // Recording is best-effort: a failure here does not stop the action.
                NoThrow.Run(() => AddQueueForRecovery(queue));

                // If the action throws, the removal below is skipped and the exception leaves the
                // lock, so the queue stays listed.
                action();
                    
                NoThrow.Run(() =>  RemoveQueueForRecovery(queue));
                
            });
        }
        
        public static void DeleteBrokenQueues()
        {
            RunWithLockAndNothrow(() =>
            {
                var brokenQueues = QueueRecovery.LoadFromFile();
                Logger.Log($"[QueueRecovery.DeleteBrokenQueues] Load previous broken queues from {BrokenQueuesFilePath}, Count:{brokenQueues?.Count}");
                if (brokenQueues == null || brokenQueues.Count==0) return;
                // Waits 60 seconds while holding the lock, so RunQueueAction calls block until the
                // cleanup is done.
                System.Threading.Thread.Sleep(60000);
                QueueRecovery.DeleteBrokenQueues(brokenQueues);
            });
        }

        private static void DeleteBrokenQueues(IEnumerable<string> brokenQueues)
        {
            var localQueues = GetCurrentPrinters();
            // Counts the queues whose deletion failed; a queue that no longer exists counts as
            // handled.
            var queuesToRetry = brokenQueues.Count(brokenQueue =>
            {
                Logger.Log($"[QueueRecovery.DeleteBrokenQueues] handle broken queue '{brokenQueue}'");

                if (!localQueues.Contains(brokenQueue))
                {
                    Logger.Log($"[QueueRecovery.DeleteBrokenQueues] '{brokenQueue}' not found. Assume deleted.");
                    return false;
                }

                Logger.Log($"[QueueRecovery.DeleteBrokenQueues] Delete broken queue '{brokenQueue}'");

                return !NoThrow.Run(() => ServiceLocator.Printers.DeleteQueue(brokenQueue), "DeleteQueue failed. ");
            });

            // The file is removed only when nothing failed; otherwise it stays unchanged, so
            // queues already deleted are tried again next time and skipped as not found.
            if (queuesToRetry == 0 && File.Exists(BrokenQueuesFilePath))
            {
                File.Delete(BrokenQueuesFilePath);
            }
                
        }

        /// <summary>
        /// Queue names are matched ignoring case.
        /// </summary>
        private static HashSet<string> GetCurrentPrinters() => new HashSet<string>(ServiceLocator.Printers.ListLocalQueues() ?? new string[0],
            StringComparer.OrdinalIgnoreCase);

        private static void AddQueueForRecovery(string queue)
        {
            Logger.Log($"[QueueRecovery.AddQueueForRecovery] Add '{queue}' to '{BrokenQueuesFilePath}'");
            var brokenQueues = LoadFromFile();
            brokenQueues.Add(queue);
            // Distinct keeps a queue that is added twice from being listed twice.
            SaveToFile(brokenQueues.Distinct().ToList());
        }
        
        private static List<string> LoadFromFile()
        {
            if (!File.Exists(BrokenQueuesFilePath))
            {
                // No file means there are no broken queues.
                return new List<string>();
            }
            return JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(BrokenQueuesFilePath));
        }

        private static void SaveToFile(IReadOnlyCollection<string> queues)
        {
            var folder = Path.GetDirectoryName(BrokenQueuesFilePath) ?? throw new InvalidOperationException("Parent folder  of '"+BrokenQueuesFilePath+"' not found");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(BrokenQueuesFilePath, JsonConvert.SerializeObject(queues));
        }
        
        private static void RemoveQueueForRecovery(string queue)
        {
            Logger.Log($"[QueueRecovery.RemoveQueueForRecovery] Remove '{queue}' from '{BrokenQueuesFilePath}'");

            var brokenQueues = LoadFromFile();
            brokenQueues.Remove(queue);
            SaveToFile(brokenQueues);
        }

        private static void RunWithLockAndNothrow(Action action)
        {
            // Both helpers lock on the same static path string, which serializes all list access,
            // but only inside this process.
            lock (BrokenQueuesFilePath)
            {
                NoThrow.Run(action);
            }
        }

        private static void RunWithLock(Action action)
        {
            lock (BrokenQueuesFilePath)
            {
                action();
            }
        }
    }
}
