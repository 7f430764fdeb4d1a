using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telvalio.Core.Api.Models;

/// <summary>Body of POST /api/mobile/vpn/provision.</summary>
public sealed class ProvisionRequest
{
    [JsonPropertyName("variant")]
    public string Variant { get; set; } = "standard";

    [JsonPropertyName("protocol")]
    public string Protocol { get; set; } = "";

    [JsonPropertyName("option")]
    public string? Option { get; set; }
}

/// <summary>
/// The config stays raw: the caller parses it as WireGuard or OpenVPN by the protocol it asked for.
/// </summary>
public sealed class ProvisionResponse
{
    [JsonPropertyName("config")]
    public JsonElement Config { get; set; }
}

public sealed class WireGuardConfigDto
{
    [JsonPropertyName("interface")]
    public WireGuardInterfaceDto Interface { get; set; } = new();

    [JsonPropertyName("peer")]
    public WireGuardPeerDto Peer { get; set; } = new();

    /// <summary>AmneziaWG obfuscation values; null when the server sends none.</summary>
    [JsonPropertyName("jc")]
    public int? Jc { get; set; }

    [JsonPropertyName("jmin")]
    public int? Jmin { get; set; }

    [JsonPropertyName("jmax")]
    public int? Jmax { get; set; }

    [JsonPropertyName("s1")]
    public int? S1 { get; set; }

    [JsonPropertyName("s2")]
    public int? S2 { get; set; }

    [JsonPropertyName("h1")]
    public long? H1 { get; set; }

    [JsonPropertyName("h2")]
    public long? H2 { get; set; }

    [JsonPropertyName("h3")]
    public long? H3 { get; set; }

    [JsonPropertyName("h4")]
    public long? H4 { get; set; }

    [JsonPropertyName("variant")]
    public string? Variant { get; set; }
}

public sealed class WireGuardInterfaceDto
{
    [JsonPropertyName("privateKey")]
    public string PrivateKey { get; set; } = "";

    [JsonPropertyName("address")]
    public string Address { get; set; } = "";

    [JsonPropertyName("dns")]
    public List<string> Dns { get; set; } = new();

    [JsonPropertyName("mtu")]
    public int? Mtu { get; set; }
}

public sealed class WireGuardPeerDto
{
    [JsonPropertyName("publicKey")]
    public string PublicKey { get; set; } = "";

    [JsonPropertyName("presharedKey")]
    public string? PresharedKey { get; set; }

    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = "";

    [JsonPropertyName("allowedIPs")]
    public List<string> AllowedIPs { get; set; } = new();

    [JsonPropertyName("persistentKeepalive")]
    public int? PersistentKeepalive { get; set; }
}

public sealed class OpenVpnConfigDto
{
    /// <summary>The whole .ovpn profile as text.</summary>
    [JsonPropertyName("ovpn")]
    public string Ovpn { get; set; } = "";
}

public sealed class MobileVpnCatalogResponse
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("options")]
    public List<MobileCatalogOptionDto> Options { get; set; } = new();

    [JsonPropertyName("continents")]
    public List<MobileCatalogContinentDto> Continents { get; set; } = new();

    [JsonPropertyName("countries")]
    public List<MobileCatalogCountryDto> Countries { get; set; } = new();
}

public sealed class MobileCatalogContinentDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("icon")]
    public string? Icon { get; set; }

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; }
}

public sealed class MobileCatalogCountryDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("flag")]
    public string Flag { get; set; } = "";

    [JsonPropertyName("continentId")]
    public string ContinentId { get; set; } = "";

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; }
}

/// <summary>One server offer: a server in one country for one protocol.</summary>
public sealed class MobileCatalogOptionDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("flag")]
    public string Flag { get; set; } = "";

    [JsonPropertyName("protocol")]
    public string Protocol { get; set; } = "";

    [JsonPropertyName("countryId")]
    public string CountryId { get; set; } = "";

    [JsonPropertyName("displayLabel")]
    public string DisplayLabel { get; set; } = "";

    [JsonPropertyName("openVpnChina")]
    public bool OpenVpnChina { get; set; }

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; }
}

/// <summary>
/// Live load per option id, and the option ids that take connections now. A missing
/// <c>available</c> list means no availability filter.
/// </summary>
public sealed class ServerLoadResponse
{
    [JsonPropertyName("loads")]
    public Dictionary<string, int> Loads { get; set; } = new();

    [JsonPropertyName("available")]
    public List<string>? Available { get; set; }
}
