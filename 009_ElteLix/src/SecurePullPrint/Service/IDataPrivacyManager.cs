using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Data privacy regions: the list the cloud offers, the defaults, and each user's choice.
    /// </summary>
    public interface IDataPrivacyManager
    {
        void Refresh();

        DataPrivacyRegionForScout[] GetRegions();

        string GetDeploymentDefaultRegion();

        UserDataPrivacyRegion GetUserDataPrivacyRegion(IUser user);

        void SetUserDataPrivacyRegion(IUser user, UserDataPrivacyRegion region);

        DataProtectionSettings GetUserDataProtectionSettings(IUser user);
    }
}
