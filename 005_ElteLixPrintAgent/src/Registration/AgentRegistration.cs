/*
 * Holds the machine's registration with the Beacon server and one shared instance of it.
 * GetDefaultAgentRegistration returns the cached instance while it is registered. Otherwise it
 * builds a new one and loads the protected customer key file. If that gives no registered key and
 * an install config file exists, it reads a registration from that file and enrols it through
 * Register. SaveKeys writes the key encrypted with SecurityUtil.Protect and LoadKeys reads it
 * back, so both need the same ProtectDataPasswordProvider password.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Logging;
using CustomerKey = ElteLix.SecurePullPrint.Service.CustomerKey;

namespace ElteLix.PrintAgent.Registration
{
    /// <summary>
    /// The machine's enrolment with its Beacon server: the customer key the server issued (kept
    /// protected in RegistrationPath/CustomerKey.bin) and the secure pull-print identity. An agent
    /// that is not registered yet enrols from the install config the installer wrote.
    /// </summary>
    public class AgentRegistration
    {
        public const string CustomerKeyFileName = "CustomerKey.bin";

        /// <summary>
        /// Guards _default, so two threads cannot run the load-and-enrol steps at the same time.
        /// </summary>
        private static readonly object LockObj = new object();
        /// <summary>
        /// The cached result, which is replaced on every call while it is not registered.
        /// </summary>
        private static AgentRegistration _default;

        public AgentRegistration()
        {
            SppIdentity = new SecurePullPrintIdentity();
        }

        public CustomerKey CustomerKey { get; private set; }

        public SecurePullPrintIdentity SppIdentity { get; private set; }

        /// <summary>
        /// False both when no key is loaded and when the loaded key is not marked registered.
        /// </summary>
        public bool IsRegistered => CustomerKey != null && CustomerKey.IsRegistered;

        public static string CustomerKeyFile => Path.Combine(LocalConfig.Current.RegistrationPath, CustomerKeyFileName);

        public void SetCustomerKey(CustomerKey customerKey)
        {
            CustomerKey = customerKey ?? throw new ArgumentNullException(nameof(customerKey));
        }

        /// <summary>
        /// The saved registration; when there is none, the machine enrols with the server named in
        /// InstallConfig.ini. A failed enrolment is logged and leaves the registration unregistered.
        /// </summary>
        public static AgentRegistration GetDefaultAgentRegistration()
        {
            lock (LockObj)
            {
                // An unregistered cached instance is not reused, so every call tries loading and
                // enrolling again until one succeeds.
                if (_default != null && _default.IsRegistered)
                {
                    return _default;
                }

                var registration = new AgentRegistration();
                registration.LoadKeys();
                if (!registration.IsRegistered && InstallConfig.HaveInstallConfigFile)
                {
                    try
                    {
                        Logger.Log("[AgentRegistration.GetDefaultAgentRegistration] Registering from '{0}'", InstallConfig.InstallConfigFilePath);
                        // The out parameter replaces the instance built above with the one read
                        // from the install config.
                        InstallConfig.ReadInstallConfigFile(InstallConfig.InstallConfigFilePath, true, out registration);
                        registration.Register();
                    }
                    catch (Exception ex)
                    {
                        // The failure is only logged; whatever registration is in hand is still
                        // cached and returned below.
                        Logger.LogError("[AgentRegistration.GetDefaultAgentRegistration] Registration failed - {0}", ex.Message);
                    }
                }

                _default = registration;
                return registration;
            }
        }

        /// <summary>
        /// Enrols with the Beacon server, which answers the customer key marked registered.
        /// </summary>
        public void Register()
        {
            var answer = Channels.BeaconService.RegisterAgent(CustomerKey);
            // The answer must be registered and must name the same customer as the key that was
            // sent; otherwise it throws before any state changes.
            if (answer == null || !answer.IsRegistered || answer.Customer != CustomerKey.Customer)
            {
                throw new InvalidOperationException("Registration refused by the server");
            }

            CustomerKey.IsRegistered = true;
            // Keeps the local display name when the server sends none.
            CustomerKey.DisplayName = string.IsNullOrEmpty(answer.DisplayName) ? CustomerKey.DisplayName : answer.DisplayName;
            // Saved only after IsRegistered is set, so the file on disk holds the key marked
            // registered.
            SaveKeys();
            Logger.Log("[AgentRegistration.Register] Registered to '{0}'", CustomerKey.DisplayName);
        }

        public void SaveKeys()
        {
            // When there is no key, only the secure pull-print identity is saved.
            if (CustomerKey != null)
            {
                using (var plain = new MemoryStream())
                {
                    // The key is serialized to XML in memory, and that XML is then protected and
                    // written as one blob.
                    new DataContractSerializer(typeof(CustomerKey)).WriteObject(plain, CustomerKey);
                    Utilities.EnsureFolderCreated(LocalConfig.Current.RegistrationPath);
                    File.WriteAllBytes(CustomerKeyFile, SecurityUtil.Protect(plain.ToArray()));
                }
            }

            SppIdentity.SaveLocalEncryptedSecureKey();
        }

        /// <summary>
        /// A missing or unreadable customer key file leaves the registration empty.
        /// </summary>
        public bool LoadKeys()
        {
            // This load sits outside the try, so an exception from it is not caught here.
            SppIdentity.LoadLocalEncryptedSecureKey();
            try
            {
                if (File.Exists(CustomerKeyFile))
                {
                    using (var plain = new MemoryStream(SecurityUtil.Unprotect(File.ReadAllBytes(CustomerKeyFile))))
                    {
                        CustomerKey = (CustomerKey)new DataContractSerializer(typeof(CustomerKey)).ReadObject(plain);
                        // True only when the file existed and deserialized. A missing file, or any
                        // error in reading, decrypting or deserializing, gives false and leaves
                        // CustomerKey unchanged.
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[AgentRegistration.LoadKeys] Could not load '{0}' - {1}", CustomerKeyFile, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Saves the public APIs the Beacon server names (the cloud endpoints the service uses).
        /// </summary>
        public static bool SyncPublicApisNoThrow()
        {
            try
            {
                var publicApis = Channels.BeaconService.GetPublicApis();
                // A null or empty answer leaves the saved APIs as they are.
                if (publicApis == null || publicApis.Length == 0)
                {
                    Logger.Log("[AgentRegistration.SyncPublicApisNoThrow] No public APIs returned.");
                    return false;
                }

                LocalConfig.Current.PublicApis = publicApis;
                // PublicApis is first set on the current config and then persisted with
                // SaveServerDetails.
                LocalConfig.Current.SaveServerDetails();
                Logger.Log("[AgentRegistration.SyncPublicApisNoThrow] {0} public API(s) saved.", publicApis.Length);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[AgentRegistration.SyncPublicApisNoThrow] Failed - {0}", ex.Message);
                // Any exception, whether from the server call or from saving, is logged and
                // reported as false.
                return false;
            }
        }
    }
}
