/*
 * Contracts exposing the service's shared parts and its machine identity. The service hands out
 * settings, identity, notifications, user tokens, offline support and its local base URI. The
 * identity supplies customer, machine and site values, signs data into an authorization string and
 * RSA-decrypts bytes.
 */
using ElteLix.SecurePullPrint.Core;
using System;

namespace ElteLix.SecurePullPrint.Service
{  
    public interface ISecurePrintService
    {
        ISettingsManager SettingsManager { get; }
        ISecurePullPrintIdentity Identity { get; }
        INotificationServer NotificationServer { get; }
        IUserTokenManager UserTokenManager { get; }
        IOfflinePrintSupport OfflinePrintSupport { get; }
        Uri LocalServiceBaseUri { get; }
    }

    public interface ISecurePullPrintIdentity
    {
        string CustomerId { get; }
        string MachineId { get; }
        string SiteKey { get; }
        string GetAuthorization(byte[] dataToSign);
        byte[] RsaDecrypt(byte[] bytes);
    }
}
