/*
 * Declares the terminal connection contracts and the enums they use. IvCloudTerminal and
 * IvCloudTerminalV2 both expose device identity, a status with a change event, a typed feature
 * lookup and feature updates. GetFeature requires IFeature in the first version and IFeatureV2 in
 * the second, so a terminal only hands out features of its own generation. The second version adds
 * SSL and encrypted-display settings and drops the organization search and repair calls.
 */
using System;
using System.Collections.Generic;

namespace Alsaren.vCloud.Common.FIS
{
    public enum RegisterType
    {
        Success,
        Error,
        Failed
    }

    public interface IvCloudTerminal : IDisposable
    {
        string DeviceCode { get; }
        string Url { get; }
        string UniqueId { get; }
        TerminalStatus Status { get; }

        event EventHandler StatusChanged;
        /// <summary>
        /// featureType selects the feature, and the caller's T must be a type that feature
        /// implements.
        /// </summary>
        T GetFeature<T>(TerminalFeatureType featureType) where T : IFeature;
        IEnumerable<string> GetOrganizations(string keyWord);
        void Disconnect();
        Boolean IsTerminalOrganizationMissging();
        Boolean UpdatelTerminalOrganizationName(string organizationName, Boolean createNewOrganization);
        String GetOrganizationName();

        void UpdateFeatures(IEnumerable<TerminalFeatureType> enabledFeatureTypes);
    }

    public interface IvCloudTerminalV2 : IDisposable
    {
        string DeviceCode { get; }
        string Url { get; }

        bool UseSSL { get; }
        string UniqueId { get; }
        TerminalStatus Status { get; }

        event EventHandler StatusChanged;
        T GetFeature<T>(TerminalFeatureType featureType) where T : IFeatureV2;
        void Disconnect();
        void UpdateFeatures(IEnumerable<TerminalFeatureType> enabledFeatureTypes);
        /// <summary>
        /// The setter and the getter below form a pair; the setter returns a Boolean result.
        /// </summary>
        Boolean SetIsEncryptedShow(Boolean isEncryptedShow);
        Boolean IsEncryptedShow();

        string GetOrganizationName();
    }

    public enum TerminalFeatureType
    {
        Remedical,
        WorkOrder,
        LiveVideo,
        AfterSales,
        Upgrade,
        Teaching,
        Consultation,
        Log
    }

    public enum TerminalStatus
    {
        Offline,
        Online,
        Logoning,
        Logon,
        ReLogin,
        ReplacedNotification,
        LoginFailed,
        OrganizationMissing,
        WrongAccount,
        WrongPassword,
        Reconnecting,
        Logoff
    }

    /// <summary>
    /// NotSure is the first member, so a default ServerTestResult value is NotSure.
    /// </summary>
    public enum ServerTestResult
    {
        NotSure,
        OldServer,
        NewServerWithHttp,
        NewServerWithHttps
    }
}
