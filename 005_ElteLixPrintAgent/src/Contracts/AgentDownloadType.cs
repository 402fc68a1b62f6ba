/*
 * Download types in blocks of 100 per platform, with the full installer at the block start and the
 * update one above; DeviceCollectionRules sits in the Windows block.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public enum AgentDownloadType
    {
        Unknown = -1,
        WindowsFullInstaller = 0,
        WindowsUpdate = 1,
        DeviceCollectionRules = 2,
        MacFullInstaller = 100,
        MacUpdate = 101,
        JalvitorFullInstaller = 200,
        JalvitorUpdate = 201,
        OpenIdLinuxFullInstaller = 300,
        OpenIdLinuxUpdate = 301,
    }
}
