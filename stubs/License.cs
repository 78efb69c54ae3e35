// Stand-in for the hosting server's licence services. There is no licence server behind it, so it
// always refuses: no client is ever in the valid state, no user has product codes, and resetting a
// lease does nothing. Nothing (key, setting, date, switch) changes that.
using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.License
{
    public static class ATProductCodes
    {
        /// <summary>TeamDesk analytics (the feature-pack product).</summary>
        public const int TEAMDESK_ANALYTICS = 196608;
    }

    public enum ATLicenseEdition
    {
        Featurepack = 1
    }

    public enum ATLicenseCheckModeEnum
    {
        /// <summary>Ask only the central licence server (optimistic, fast).</summary>
        OnlyCenter
    }

    /// <summary>What a client asks the licence server for.</summary>
    public class ATLicenseRequest
    {
        public int ProductCode { get; set; }
        public int Edition { get; set; }
        /// <summary>Who uses the licence (e.g. a user id).</summary>
        public string UsedBy { get; set; }
        public ATLicenseCheckModeEnum LicenseCheckMode { get; set; }
    }

    /// <summary>One licence held (or asked for) by one user.</summary>
    public class ATSingleLicenseClient
    {
        public enum enumLicenseState
        {
            LICENSE_REFUSED,
            VALID_LICENSE
        }

        internal ATSingleLicenseClient(ATLicenseRequest a_request)
        {
            Guid = new ATGuid(System.Guid.NewGuid());
            LicenseOwner = a_request.UsedBy ?? "";
            ATGuid.TryParse(a_request.UsedBy, out var ownerGuid);
            LicenseOwnerGuid = ownerGuid;
            // Without a licence server no request is ever granted.
            LicenseState = enumLicenseState.LICENSE_REFUSED;
        }

        public ATGuid Guid { get; }
        public enumLicenseState LicenseState { get; }
        public string LicenseOwner { get; }
        /// <summary>The owner as a GUID, EmptyGuid if UsedBy is not one.</summary>
        public ATGuid LicenseOwnerGuid { get; }
    }

    /// <summary>The licence assignment per user (product codes of the user's branch).</summary>
    public sealed class ATLicenseUserConfiguration
    {
        internal ATLicenseUserConfiguration() { }

        /// <summary>No licence server, so no user has any product code.</summary>
        public IEnumerable<int> GetProductCodes(ATGuid a_ownerGuid, ATGuid a_userGuid)
        {
            return Array.Empty<int>();
        }
    }

    /// <summary>The licence server's lease administration.</summary>
    public sealed class ATLicenseServer2
    {
        internal ATLicenseServer2() { }

        /// <summary>No lease is ever granted, so there is none to reset.</summary>
        public void ResetLicenseLeaseTime(ATGuid a_licenseClientGuid)
        {
        }
    }

    public static class ATLicenseServices
    {
        private static readonly ATLicenseUserConfiguration m_userConfiguration = new ATLicenseUserConfiguration();
        private static readonly ATLicenseServer2 m_server = new ATLicenseServer2();

        /// <summary>A client for the request; it is always in the refused state.</summary>
        public static ATSingleLicenseClient CreateSingleLicenseClient(ATLicenseRequest a_request)
        {
            if (a_request == null) throw new ArgumentNullException(nameof(a_request));
            return new ATSingleLicenseClient(a_request);
        }

        public static ATLicenseUserConfiguration GetLicenseUserConfiguration() => m_userConfiguration;

        public static ATLicenseServer2 GetLicenseServer2() => m_server;
    }
}
