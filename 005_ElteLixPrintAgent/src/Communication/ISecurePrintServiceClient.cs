/*
 * Calls an agent makes to the secure print service for job metadata, user association and
 * registration, policy, telemetry, data protection, privacy regions and print queue details.
 * Default argument values such as retries = 3 are compiled into each caller, so changing one means
 * rebuilding callers.
 */
using System.ComponentModel.DataAnnotations;
using ElteLix.PrintAgent.Contracts;
using LocalUserAssociation = ElteLix.SecurePullPrint.Service.LocalUserAssociation;

namespace ElteLix.PrintAgent.Communication
{
    public interface ISecurePrintServiceClient
    {
     
        void PostJobMetaData(System.Guid jobId, string metaData);

        void AssociateUser(LocalUserAssociation userAssociation);

        string GetOpenIdLoginEmail(User user);
        
        string GetUserPolicyInformation(string requestXml, int retries = 3);

        void ReportTelemetryEvent(TelemetryEvent telemetryEvent);

        string RegisterUser(User user);

        DataProtectionSettings GetUserDataProtectionSettings(User user);

        GetDataPrivacyRegionsResponse GetDataPrivacyRegions(bool refresh = false);

        PrintQueueInfo GetPrintQueueInfo(string osQueueName);
    }
}
