using System.IO;

namespace ElteLix.PrintAgent.Registration
{
    /// <summary>
    /// The installation password (site password) an installer may place beside InstallConfig.ini,
    /// which decrypts the values encrypted with the "SitePassword" method.
    /// </summary>
    public static class CustomerSecretsEncryption
    {
        /// <summary>
        /// Null when the folder holds no CustomerSecret.dat.
        /// </summary>
        public static string ReadInstallationPassword(string folder)
        {
            var file = Path.Combine(folder ?? "", InstallConfig.CustomerSecretFileName);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }
    }
}
