/*
 * Keeps per-user byte blobs in process memory, addressed by user name, domain and path. Read
 * returns null for an absent entry, Write replaces any existing one, and nothing survives a
 * restart.
 */
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using System;
using System.Collections.Concurrent;

namespace ElteLix.SecurePullPrint.Service
{
    internal class PrinterServerUserScopeStorage : IUserScopeStorage
    {
        /// <summary>
        /// Keys compare case-insensitively, so names that differ only in case share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> _storage = new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public PrinterServerUserScopeStorage()
        {
            Logger.Log("[PrinterServerUserScopeStorage.ctor] Constructed.");
        }

        public void Delete(string userName, string domainName, string path)
        {
            _storage.TryRemove(KeyFor(userName, domainName, path), out _);
        }

        public byte[]? Read(string userName, string domainName, string path)
        {
            return _storage.TryGetValue(KeyFor(userName, domainName, path), out var result) ? result : null;
        }

        public void Write(string userName, string domainName, string path, byte[] data)
        {
            // Once more than 1,048,576 entries exist, every entry is dropped before the new one is
            // added.
            if (_storage.Count > 1024 * 1024)
            {
                Logger.Log("[PrinterServerUserScopeStorage.Write] Trim in memory PrintServer user scope storage - more than 1 million entries.");
                _storage.Clear();
            }

            _storage[KeyFor(userName, domainName, path)] = data;
        }

        private string KeyFor(string? userName, string? domainName, string path)
        {
            // For user1, CORP and UserIdentity.dat the key is user1@CORP#UserIdentity.dat; a null
            // name or domain becomes an empty segment.
            return $"{userName}@{domainName}#{path}";
        }
    }
}
