/*
 * Holds the live server catalog and answers lookups for region pickers and the resolver. Apply
 * turns the API response into VpnServerOption objects sorted by SortOrder and builds an id index.
 * It then swaps all the lists and the version together under the gate. The read methods filter
 * these lists by country, continent and protocol. VpnServerOption is immutable, and its equality
 * uses only the API id and the protocol.
 */
using System.Collections.Generic;
using System.Linq;
using Telvalio.Core.Api.Models;

namespace Telvalio.Core.Vpn
{
    /// <summary>Live VPN server catalog (continents, countries and server options).</summary>
    public sealed class VpnServerCatalog
    {
        /// <summary>
        /// Guards the swap in Apply and the reads that combine several lists, so one read sees
        /// continents, countries and options from the same catalog.
        /// </summary>
        private readonly object _gate = new();
        private IReadOnlyList<VpnServerOption> _options = new List<VpnServerOption>();
        private IReadOnlyList<MobileCatalogContinentDto> _continents = new List<MobileCatalogContinentDto>();
        private IReadOnlyList<MobileCatalogCountryDto> _countries = new List<MobileCatalogCountryDto>();
        private IReadOnlyDictionary<string, VpnServerOption> _byId = new Dictionary<string, VpnServerOption>();

        public string Version { get; private set; } = "";
        public IReadOnlyList<VpnServerOption> LiveOptions => _options;
        public IReadOnlyList<MobileCatalogContinentDto> LiveContinents => _continents;
        public IReadOnlyList<MobileCatalogCountryDto> LiveCountries => _countries;

        public void Apply(MobileVpnCatalogResponse catalog)
        {
            // Options keep the catalog's SortOrder, and this order decides which server a
            // continent or country selection resolves to first.
            var options = catalog.Options
                .OrderBy(o => o.SortOrder)
                .Select(o => new VpnServerOption(
                    o.Id,
                    o.Flag,
                    VpnProtocolExtensions.FromApi(o.Protocol),
                    o.CountryId,
                    CountryName(catalog, o.CountryId),
                    o.DisplayLabel,
                    o.OpenVpnChina))
                .ToList();

            // ToDictionary throws on a duplicate ApiId. Because this runs before the lock, the
            // previous catalog then stays in place.
            var byId = options.ToDictionary(o => o.ApiId, o => o);

            // All lists are built before this point and only assigned here, so the lock is held
            // only briefly.
            lock (_gate)
            {
                _options = options;
                _continents = catalog.Continents.OrderBy(c => c.SortOrder).ToList();
                _countries = catalog.Countries.OrderBy(c => c.SortOrder).ToList();
                _byId = byId;
                Version = catalog.Version;
            }
        }

        public VpnServerOption? Option(string? id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            // An unknown id returns null rather than throwing.
            return _byId.TryGetValue(id, out var o) ? o : null;
        }

        public IReadOnlyList<VpnServerOption> CountryServers(string countryId) =>
            _options.Where(o => o.CountryId == countryId).ToList();

        public IReadOnlyList<MobileCatalogCountryDto> CountriesInContinent(string continentId) =>
            _countries.Where(c => c.ContinentId == continentId).ToList();

        /// <summary>Continents that have at least one server of the given protocol.</summary>
        public IReadOnlyList<MobileCatalogContinentDto> ContinentsWithServers(VpnProtocol protocol)
        {
            // Example: options A and B have one WireGuard server between them, in country A. Only
            // the continent of country A is returned. The lock keeps the three lists of one Apply.
            lock (_gate)
            {
                var countryIdsWithProto = new HashSet<string>(
                    _options.Where(o => o.Protocol == protocol).Select(o => o.CountryId));
                var continentIds = new HashSet<string>(
                    _countries.Where(c => countryIdsWithProto.Contains(c.Id)).Select(c => c.ContinentId));
                return _continents.Where(c => continentIds.Contains(c.Id)).ToList();
            }
        }

        /// <summary>Countries in a continent that have at least one server of the given protocol.</summary>
        public IReadOnlyList<MobileCatalogCountryDto> CountriesInContinent(string continentId, VpnProtocol protocol)
        {
            lock (_gate)
            {
                // Holds the ids of countries that offer the protocol. A country in the continent
                // that has only servers of the other protocol is left out.
                var countryIdsWithProto = new HashSet<string>(
                    _options.Where(o => o.Protocol == protocol).Select(o => o.CountryId));
                return _countries
                    .Where(c => c.ContinentId == continentId && countryIdsWithProto.Contains(c.Id))
                    .ToList();
            }
        }

        /// <summary>Servers in a country filtered by protocol.</summary>
        public IReadOnlyList<VpnServerOption> CountryServers(string countryId, VpnProtocol protocol) =>
            _options.Where(o => o.CountryId == countryId && o.Protocol == protocol).ToList();

        /// <summary>
        /// Falls back to the country id when no catalog country has that id or its name is null.
        /// </summary>
        private static string CountryName(MobileVpnCatalogResponse catalog, string countryId) =>
            catalog.Countries.FirstOrDefault(c => c.Id == countryId)?.Name ?? countryId;
    }

    /// <summary>A single live server offer from the catalog (one per protocol).</summary>
    public sealed class VpnServerOption
    {
        public VpnServerOption(
            string apiId,
            string flag,
            VpnProtocol protocol,
            string countryId,
            string countryName,
            string displayLabel,
            bool openVpnChina = false)
        {
            ApiId = apiId;
            Flag = flag;
            Protocol = protocol;
            CountryId = countryId;
            CountryName = countryName;
            DisplayLabel = displayLabel;
            OpenVpnChina = openVpnChina;
        }

        public string ApiId { get; }
        public string Flag { get; }
        public VpnProtocol Protocol { get; }
        public string CountryId { get; }
        public string CountryName { get; }
        public string DisplayLabel { get; }
        /// <summary>OpenVPN China variant flag as delivered by the catalog.</summary>
        public bool OpenVpnChina { get; }

        /// <summary>
        /// Two options are equal when ApiId and protocol match. Flag, labels and country are
        /// ignored, and GetHashCode uses the same two fields.
        /// </summary>
        public override bool Equals(object? obj) =>
            obj is VpnServerOption o && o.ApiId == ApiId && o.Protocol == Protocol;

        /// <summary>
        /// Multiplication binds tighter than XOR, so this computes (ApiId hash * 397) ^ protocol
        /// hash.
        /// </summary>
        public override int GetHashCode() => ApiId.GetHashCode() * 397 ^ Protocol.GetHashCode();
    }
}
