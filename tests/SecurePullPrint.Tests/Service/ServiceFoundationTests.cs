/*
 * Checks storage, cryptography, identity, logging and process helpers shared by the service and
 * the agent, using the real application data paths. The static constructor runs once before any
 * test. It creates the data directory, makes local config use KeyValueStorage, and gives both
 * security utilities the same machine password provider. The cross-component tests depend on that
 * shared provider: data protected by one side is unprotected by the other. Other tests cover the
 * plist storage files, loading the installer-saved identity, logging through appenders, reading a
 * user id from a token, long command output and desktop user refresh. Putting the class in the
 * "Service" collection keeps xUnit from running it in parallel with other tests in that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Claunia.PropertyList;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Contracts;
using ElteLix.SecurePullPrint.Core;
using Xunit;
using AgentIdentity = ElteLix.PrintAgent.Registration.SecurePullPrintIdentity;
using AgentSecurity = ElteLix.PrintAgent.SecurityUtil;
using ServiceIdentity = ElteLix.SecurePullPrint.Service.SecurePullPrintIdentity;
using ServiceSecurity = ElteLix.SecurePullPrint.Service.SecurityUtil;

namespace SecurePullPrint.Tests.Service
{
    /// <summary>
    /// Runs on the program's own paths, created as the installer would, like both programs set them up.
    /// </summary>
    [Collection("Service")]
    public class ServiceFoundationTests
    {
        static ServiceFoundationTests()
        {
            // The directory has to exist before any KeyValueStorage reads or writes its plist
            // files.
            Directory.CreateDirectory(KeyValueStorage.ApplicationDataPath);
            LocalConfigImpl.KeyValueStorageFactory = () => new KeyValueStorage();
            // Both utilities get the same password function, so keys derived for the service and
            // for the agent agree.
            AgentSecurity.ProtectDataPasswordProvider = MachinePasswordManager.GetOrCreatePrintScoutMachinePassword;
            ServiceSecurity.ProtectDataPasswordProvider = MachinePasswordManager.GetOrCreatePrintScoutMachinePassword;
        }

        [Theory]
        // Main, Roamed, Default and SettingsStore are one storage type under the names its callers use.
        [InlineData(StorageType.Default, true)]
        [InlineData(StorageType.Volatile, false)]
        public void KeyValueStorage_ValueWrittenIsReadBackFromItsPlistFile(StorageType storageType, bool inMainFile)
        {
            // The storage files persist between runs, so a GUID suffix gives each run a new key.
            var key = "Test" + storageType + Guid.NewGuid().ToString("N");
            new KeyValueStorage().WriteString(storageType, key, "value-" + storageType);

            Assert.Equal("value-" + storageType, new KeyValueStorage().ReadString(storageType, key));
            // Default writes go to MainSettingsFile and Volatile writes go to
            // VolatileSettingsFile. Parsing that plist directly proves the value reached disk.
            var file = inMainFile ? KeyValueStorage.MainSettingsFile : KeyValueStorage.VolatileSettingsFile;
            Assert.Equal("value-" + storageType, ((NSDictionary)PropertyListParser.Parse(file)).ObjectForKey(key)?.ToString());
            // The overload without a storage type sees the Default value, but for a Volatile key
            // it returns the fallback "fallback".
            Assert.Equal(inMainFile ? "value-" + storageType : "fallback", new KeyValueStorage().ReadString(key, "fallback"));
        }

        [Fact]
        public void MachinePassword_IsCreatedOnceAndKeptInTheMachineKeyFile()
        {
            var first = MachinePasswordManager.GetOrCreatePrintScoutMachinePassword();

            Assert.True(File.Exists(MachinePasswordManager.EncryptedPasswordFile));
            // A second call has to return the stored password rather than create a new one.
            Assert.Equal(first, MachinePasswordManager.GetOrCreatePrintScoutMachinePassword());
            // The machine GUID is stored as a string under "MachineGuid" in Default storage and
            // must parse to the value PrepareMachineGuid returns.
            Assert.Equal(LocalConfig.Current.PrepareMachineGuid(), Guid.Parse(new KeyValueStorage().ReadString(StorageType.Default, "MachineGuid")));
        }

        [Fact]
        public void SecurityUtil_ServiceAndAgentReadEachOthersProtectedData()
        {
            var data = Encoding.UTF8.GetBytes("customer settings");
            // Protection works in both directions, for bytes and for strings. Unprotecting with
            // another password throws a CryptographicException or a subtype of it.
            var protectedData = ServiceSecurity.Protect(data);

            Assert.NotEqual(data, protectedData);
            Assert.Equal(data, AgentSecurity.Unprotect(protectedData));
            Assert.Equal("proxy-password", ServiceSecurity.Unprotect(AgentSecurity.Protect("proxy-password")));
            Assert.ThrowsAny<CryptographicException>(() => AgentSecurity.UnprotectWith("another password", protectedData));
        }

        [Fact]
        public void MachineEncrypt_FileWrittenByTheServiceIsDecryptedByTheAgent()
        {
            var file = Path.GetTempFileName();
            using (var fs = new FileStream(file, FileMode.Create))
            {
                // as JobReporter writes a job upload: the writer disposes the stream it is given
                ServiceSecurity.MachineEncrypt(fs, secure => { using (var w = new StreamWriter(secure)) w.Write("{\"JobId\":1}"); });
            }

            // The encrypted file must not contain the plaintext field name.
            Assert.DoesNotContain("JobId", File.ReadAllText(file));
            string raw = null;
            using (var fs = File.OpenRead(file))
            {
                AgentSecurity.MachineDecrypt(fs, secure => { using (var r = new StreamReader(secure)) raw = r.ReadToEnd(); });
            }
            Assert.Equal("{\"JobId\":1}", raw);
            File.Delete(file);
        }

        [Fact]
        public void Encrypt_SitePasswordValueNeedsThePassphrase()
        {
            var encrypted = AgentSecurity.Encrypt("site-key", () => "site password");

            // Encrypting with a passphrase marks the value with the method "SitePassword". When
            // the last Decrypt argument is true, a wrong passphrase gives null.
            Assert.Equal("SitePassword", AgentSecurity.GetEncryptionMethod(encrypted));
            Assert.Equal("site-key", AgentSecurity.Decrypt(encrypted, () => "site password", false));
            Assert.Null(AgentSecurity.Decrypt(encrypted, () => "wrong", true));
            // With a null passphrase, the value still round-trips through Encrypt and Decrypt.
            Assert.Equal("plain", AgentSecurity.Decrypt(AgentSecurity.Encrypt("plain", () => null), () => null, false));
        }

        [Fact]
        public void SecurePullPrintIdentity_ReadsTheKeySavedByTheInstaller()
        {
            using var rsa = RSA.Create(2048);
            var customerId = Guid.NewGuid().ToString();
            var machineId = Guid.NewGuid().ToString();
            var installer = new AgentIdentity();
            // The installer side saves the full RSA key pair as XML; ServiceIdentity.Current must
            // load the same ids and key.
            installer.SetSecureKey(new SecureKey { CustomerId = customerId, MachineId = machineId, SiteKey = "site-key", PrivateRsaKey = rsa.ToXmlString(true) });
            installer.SaveLocalEncryptedSecureKey();

            var identity = ServiceIdentity.Current;

            Assert.Equal(customerId, identity.CustomerId);
            Assert.Equal(machineId, identity.MachineId);
            Assert.Equal("site-key", identity.SiteKey);
            // GetAuthorization returns a base64 SHA-256 PKCS#1 v1.5 signature, which the test
            // checks with the public half of the key. RsaDecrypt reverses PKCS#1 encryption.
            var signature = Convert.FromBase64String(identity.GetAuthorization(Encoding.UTF8.GetBytes("tag")));
            Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes("tag"), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.Equal("token", Encoding.UTF8.GetString(identity.RsaDecrypt(rsa.Encrypt(Encoding.UTF8.GetBytes("token"), RSAEncryptionPadding.Pkcs1))));
        }

        [Fact]
        public void AgentLogging_ReachesTheCoreLogAndItsAppenders()
        {
            var appender = new ListAppender();
            ElteLix.Library.Log.AddAppender(appender);
            try
            {
                ElteLix.PrintAgent.Logging.Logger.LogWarning("[Test] agent {0}", 1);
                ElteLix.Library.Log.ReportError("[Test] library {0}", 2);
            }
            finally
            {
                // Removes the logger that wraps this appender, so later tests do not keep writing
                // into its list.
                Logger.RemoveLogger(Array.Find(Logger.GetLoggers(), x => (x as ElteLix.Library.LogAppenderLogger)?.Appender == appender));
            }

            // The agent's LogWarning call arrives at the appender at Info level. EndsWith allows a
            // prefix on the logged message.
            Assert.Contains(appender.Lines, l => l.level == ElteLix.Library.LogLevel.Info && l.message.EndsWith("[Test] agent 1"));
            Assert.Contains(appender.Lines, l => l.level == ElteLix.Library.LogLevel.Error && l.message.EndsWith("[Test] library 2"));
        }

        [Fact]
        public void Obfuscation_ReadsTheUserIdFromABase64UrlIdentityToken()
        {
            // {"urn:mps:claim:user-reference-id":"???"} in base64url: a '_' and no padding, as identity servers send it.
            var token = "eyJhbGciOiJub25lIn0.eyJ1cm46bXBzOmNsYWltOnVzZXItcmVmZXJlbmNlLWlkIjoiPz8_In0.";
            Assert.Equal("???", ElteLix.SecurePullPrint.Service.Obfuscation.TryGetUserReferenceIdFromToken(token));
        }

        [Fact]
        public void MacHelper_CommandWithMoreOutputThanAPipeHoldsFinishes()
        {
            // Printing 1 to 100000 produces 588,895 bytes of output. The command has to finish
            // without being flagged as timed out, and the last number must be present.
            var result = MacHelper.ExecuteCmd("/usr/bin/seq", "100000", 10000, dontThrow: true);

            Assert.False(result.TimedOut);
            Assert.EndsWith("100000\n", result.StdOut);
        }

        [Fact]
        public void DesktopUserManager_RefreshThatFailsKeepsTheUsersItHad()
        {
            var sessions = new List<ElteLix.SecurePullPrint.Service.OsSpecific.DesktopUserSession>
            {
                new ElteLix.SecurePullPrint.Service.OsSpecific.DesktopUserSession { Name = "anna", Domain = "corp", SessionId = 1 }
            };
            // The fake returns the shared list for ListDesktopUsers, so later inserts into the
            // list show up in the next refresh.
            var users = Cloud.Fake<ElteLix.SecurePullPrint.Service.OsSpecific.IUsers>.Of((name, args) => name == "ListDesktopUsers" ? sessions : null);
            // The factory throws for the session named "broken" and builds a User for every other
            // name.
            var factory = Cloud.Fake<ElteLix.SecurePullPrint.Service.IUserFactory>.Of((name, args) => (string)args[0] == "broken"
                ? throw new InvalidOperationException("no identity")
                : new Evritro.Mps.SecurePullPrint.Interfaces.User { Name = (string)args[0] });
            var manager = new ElteLix.SecurePullPrint.Service.DesktopUserManager(users, factory, Cloud.Fake<ElteLix.SecurePullPrint.Service.IUserIdentityReader>.Of());
            manager.Refresh(false);

            // Inserting at index 0 puts the failing session first, so it fails before the good
            // session is handled. Only the users from the earlier refresh should remain.
            sessions.Insert(0, new ElteLix.SecurePullPrint.Service.OsSpecific.DesktopUserSession { Name = "broken", SessionId = 2 });
            manager.Refresh(true);

            Assert.Equal(new[] { "anna" }, manager.ListLoggedOnUsers().Select(u => ((Evritro.Mps.SecurePullPrint.Interfaces.User)u).Name));
        }

        private sealed class ListAppender : ElteLix.Library.ILogAppender
        {
            public readonly List<(ElteLix.Library.LogLevel level, string message)> Lines = new List<(ElteLix.Library.LogLevel, string)>();
            /// <summary>
            /// The lock guards the list if logging calls arrive from more than one thread.
            /// </summary>
            public void WriteLine(ElteLix.Library.LogLevel level, string message) { lock (Lines) Lines.Add((level, message)); }
            public void Dispose() { }
        }
    }
}
