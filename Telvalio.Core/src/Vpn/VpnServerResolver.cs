/*
 * Picks a concrete server for a region selection and a protocol. Candidates expands the selection
 * into catalog options. Resolve then keeps only options of the protocol whose ids are available.
 * An automatic selection takes the least-loaded server, or a random one. A specific server must
 * match the protocol. A continent or country takes the first server in catalog order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvalio.Core.Vpn
{
    /// <summary>Resolves a region + protocol choice from the live server catalog.</summary>
    public sealed class VpnServerResolver
    {
        private readonly VpnServerCatalog _catalog;
        private readonly Random _random;

        public VpnServerResolver(VpnServerCatalog catalog, Random? random = null)
        {
            _catalog = catalog;
            // Passing a seeded Random makes the automatic pick repeatable.
            _random = random ?? new Random();
        }

        public IReadOnlyList<VpnServerOption> Candidates(RegionSelection selection)
        {
            switch (selection)
            {
                case RegionSelection.AutomaticSelection:
                    return _catalog.LiveOptions;
                case RegionSelection.Continent continent:
                    // Countries come in their sort order, and each country's servers in option
                    // order, across both protocols.
                    return _catalog.CountriesInContinent(continent.Id)
                        .SelectMany(country => _catalog.CountryServers(country.Id))
                        .ToList();
                case RegionSelection.Country country:
                    return _catalog.CountryServers(country.Code);
                case RegionSelection.Server server:
                    var opt = _catalog.Option(server.OptionId);
                    return opt != null ? new List<VpnServerOption> { opt } : new List<VpnServerOption>();
                default:
                    return new List<VpnServerOption>();
            }
        }

        public VpnServerOption? Resolve(
            RegionSelection selection,
            VpnProtocol protocol,
            IReadOnlyDictionary<string, int>? loads = null,
            ISet<string>? available = null)
        {
            var pool = Candidates(selection)
                .Where(o => o.Protocol == protocol)
                .ToList();

            if (available != null)
                pool = pool.Where(o => available.Contains(o.ApiId)).ToList();

            if (pool.Count == 0)
                return null;

            switch (selection)
            {
                case RegionSelection.AutomaticSelection:
                    // PickLeastLoaded returns null only when no loads are given, so the random
                    // pick is used only then. Example: loads {a:40, b:10} with pool [a, b, c]
                    // picks b, because c has no load and counts as int.MaxValue.
                    return PickLeastLoaded(pool, loads) ?? pool[_random.Next(pool.Count)];

                case RegionSelection.Server server:
                    var picked = _catalog.Option(server.OptionId);
                    if (picked == null || picked.Protocol != protocol)
                        return null;
                    return picked;

                default:
                    return pool.FirstOrDefault();
            }
        }

        private static VpnServerOption? PickLeastLoaded(List<VpnServerOption> pool, IReadOnlyDictionary<string, int>? loads)
        {
            if (loads == null || loads.Count == 0)
                return null;
            // OrderBy is stable, so servers with equal load, including all those with no entry,
            // keep their pool order.
            return pool.OrderBy(o => loads.TryGetValue(o.ApiId, out var load) ? load : int.MaxValue)
                .FirstOrDefault();
        }
    }
}
