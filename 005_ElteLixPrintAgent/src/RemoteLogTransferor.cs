using System;
using System.IO;
using Ionic.Zip;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Answers a remote log transfer request: the agent's logs are packed into one zip in the
    /// RemoteLog folder, from where they are collected.
    /// </summary>
    public static class RemoteLogTransferor
    {
        public static string RemoteLogPath => Path.Combine(LocalConfig.Current.ApplicationDataPath, "RemoteLog");

        public static void Initiate(IServiceLifetimeEvents lifetimeEvents)
        {
            try
            {
                var logs = Path.Combine(LocalConfig.Current.ApplicationDataPath, "Logs");
                if (!Directory.Exists(logs))
                {
                    Logger.Log("[RemoteLogTransferor.Initiate] No logs in '{0}'", logs);
                    return;
                }

                Utilities.EnsureFolderCreated(RemoteLogPath);
                var package = Path.Combine(RemoteLogPath, "Logs-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".zip");
                using (var zip = new ZipFile())
                {
                    foreach (var file in Directory.GetFiles(logs))
                    {
                        // Log files are open for writing; a copy of what is there is packed.
                        zip.AddEntry(Path.GetFileName(file), ReadShared(file));
                    }
                    zip.Save(package);
                }
                Logger.Log("[RemoteLogTransferor.Initiate] Logs packed to '{0}'", package);
            }
            catch (Exception ex)
            {
                Logger.LogError("[RemoteLogTransferor.Initiate] Failed - {0}", ex.Message);
            }
        }

        private static byte[] ReadShared(string file)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
