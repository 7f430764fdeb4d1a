/*
 * Models for the bootstrap reply that describes the signed-in account: user, plan entitlement,
 * access decision, browser links and selectable servers. Every nested object and the server list
 * start non-null, so a missing section yields defaults instead of null. Nullable members separate
 * "not supplied" from zero or empty, for example PackageBytes and DaysRemaining. ApiClient fills
 * these from the envelope's data element with case-insensitive name matching.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telvalio.Core.Api.Models;

public sealed class BootstrapResponse
{
    [JsonPropertyName("user")]
    public BootstrapUser User { get; set; } = new();

    [JsonPropertyName("entitlement")]
    public BootstrapEntitlement Entitlement { get; set; } = new();

    [JsonPropertyName("vpn")]
    public BootstrapVpn Vpn { get; set; } = new();

    [JsonPropertyName("access")]
    public BootstrapAccess Access { get; set; } = new();

    [JsonPropertyName("actions")]
    public BootstrapActions Actions { get; set; } = new();

    /// <summary>
    /// Starts as an empty list, so a reply without "serverOptions" gives zero entries rather than
    /// null.
    /// </summary>
    [JsonPropertyName("serverOptions")]
    public List<BootstrapServerOption> ServerOptions { get; set; } = new();
}

public sealed class BootstrapServerOption
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("flag")]
    public string Flag { get; set; } = "";

    [JsonPropertyName("protocol")]
    public string Protocol { get; set; } = "";

    [JsonPropertyName("serverId")]
    public string ServerId { get; set; } = "";

    /// <summary>
    /// Nullable, unlike the other server fields, so an absent endpoint stays null rather than "".
    /// </summary>
    [JsonPropertyName("publicEndpoint")]
    public string? PublicEndpoint { get; set; }
}

public sealed class BootstrapUser
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("role")]
    public string Role { get; set; } = "";
}

public sealed class BootstrapEntitlement
{
    [JsonPropertyName("planName")]
    public string? PlanName { get; set; }

    /// <summary>
    /// True for plans with a data package; only then are the byte counters meaningful.
    /// </summary>
    [JsonPropertyName("hasPackage")]
    public bool HasPackage { get; set; }

    [JsonPropertyName("usedBytes")]
    public long UsedBytes { get; set; }

    /// <summary>
    /// Nullable while UsedBytes and RemainingBytes are not, so only the package size can be
    /// reported as absent; the others read 0 when missing.
    /// </summary>
    [JsonPropertyName("packageBytes")]
    public long? PackageBytes { get; set; }

    [JsonPropertyName("remainingBytes")]
    public long RemainingBytes { get; set; }

    /// <summary>
    /// A double taken as sent; nothing here checks or recomputes it from the byte counts.
    /// </summary>
    [JsonPropertyName("percentUsed")]
    public double PercentUsed { get; set; }

    /// <summary>
    /// Null when the reply omits it or sends null, which keeps it apart from an explicit 0.
    /// </summary>
    [JsonPropertyName("daysRemaining")]
    public int? DaysRemaining { get; set; }
}

public sealed class BootstrapAccess
{
    [JsonPropertyName("canUseVpn")]
    public bool CanUseVpn { get; set; }

    /// <summary>A code such as NO_PLAN or QUOTA_EXHAUSTED; null while access is allowed.</summary>
    [JsonPropertyName("blockedReason")]
    public string? BlockedReason { get; set; }
}

/// <summary>Links the account screens open in the browser.</summary>
public sealed class BootstrapActions
{
    [JsonPropertyName("rechargeUrl")]
    public string? RechargeUrl { get; set; }

    [JsonPropertyName("dashboardUrl")]
    public string? DashboardUrl { get; set; }

    [JsonPropertyName("purchaseUrl")]
    public string? PurchaseUrl { get; set; }
}

public sealed class BootstrapVpn
{
}
