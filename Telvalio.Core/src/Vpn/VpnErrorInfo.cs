/*
 * Pairs a coarse error category with a message key string, for logging and UI text.
 */
namespace Telvalio.Core.Vpn
{
    /// <summary>
    /// Members take numbers from zero in declared order. If these values are stored or cast,
    /// inserting a member before the end renumbers every later one.
    /// </summary>
    public enum VpnErrorCategory
    {
        NetworkUnreachable,
        SessionExpired,
        SubscriptionRequired,
        ConfigNotOwned,
        ConcurrentDevice,
        ServerNotAuthorized,
        UnsupportedSelection,
        TunnelRejectedHelper,
        InvalidTunnelPath,
        TunnelDropped,
        TunnelDeviceBroken,
        Cancelled,
        Internal,
        ComponentMissing,
        Configuration,
        Permissions,
        DriverOrService,
        Network,
        Server,
        Authentication,
        PlanInactive,
        Unknown,
    }

    /// <summary>Diagnostica non sensibile per il log e la UI; nessun secret, path utente o exception grezza.</summary>
    public sealed class VpnErrorInfo
    {
        /// <summary>
        /// No validation: a null or empty message key is stored as is.
        /// </summary>
        public VpnErrorInfo(VpnErrorCategory category, string messageKey)
        {
            Category = category;
            MessageKey = messageKey;
        }

        public VpnErrorCategory Category { get; }
        public string MessageKey { get; }
    }
}
