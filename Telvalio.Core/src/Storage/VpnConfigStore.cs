/*
 * Caches the last downloaded VPN config as five string entries: protocol, payload, optional
 * profile and option ids, and the save time in Unix milliseconds. Save rewrites or removes every
 * entry, so no value from an earlier save survives. The getters read the store on each call, and
 * HasConfig and MatchesOptionAndProtocol build on them to compare the cached entry with a
 * requested option and protocol.
 */
using System;

namespace Telvalio.Core.Storage
{
    /// <summary>
    /// Cache dell’ultima config VPN scaricata: payload + protocollo, con profilo,
    /// opzione e istante di salvataggio.
    /// </summary>
    public sealed class VpnConfigStore
    {
        private const string KeyProtocol = "vpn_config.protocol";
        private const string KeyPayload = "vpn_config.payload";
        private const string KeyProfileId = "vpn_config.profile_id";
        private const string KeyOptionId = "vpn_config.option_id";
        private const string KeySavedAtMs = "vpn_config.saved_at_ms";

        private readonly IKeyValueStore _store;

        public VpnConfigStore(IKeyValueStore store)
        {
            _store = store;
        }

        public void Save(string protocol, string payload, string? profileId = null, string? optionId = null)
        {
            _store.Set(KeyProtocol, protocol);
            _store.Set(KeyPayload, payload);
            // A null id removes the stored one rather than leaving the previous save's id beside
            // the new payload.
            if (profileId != null)
            {
                _store.Set(KeyProfileId, profileId);
            }
            else
            {
                _store.Remove(KeyProfileId);
            }

            if (optionId != null)
            {
                _store.Set(KeyOptionId, optionId);
            }
            else
            {
                _store.Remove(KeyOptionId);
            }

            // The time is taken at save, after the other entries are written, in UTC milliseconds.
            _store.Set(KeySavedAtMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
        }

        public string? Protocol() => _store.Get(KeyProtocol);

        public string? Payload() => _store.Get(KeyPayload);

        public string? ProfileId() => _store.Get(KeyProfileId);

        public string? OptionId() => _store.Get(KeyOptionId);

        public long SavedAtMs()
        {
            var raw = _store.Get(KeySavedAtMs);
            // Returns 0 when the entry is missing or not a whole number, for example after Clear.
            return long.TryParse(raw, out var v) ? v : 0L;
        }

        public void Clear()
        {
            _store.Remove(KeyProtocol);
            _store.Remove(KeyPayload);
            _store.Remove(KeyProfileId);
            _store.Remove(KeyOptionId);
            _store.Remove(KeySavedAtMs);
        }

        /// <summary>
        /// A whitespace-only payload or protocol counts as no config.
        /// </summary>
        public bool HasConfig() => !string.IsNullOrWhiteSpace(Payload()) && !string.IsNullOrWhiteSpace(Protocol());

        /// <summary>
        /// Uses ordinal, case-sensitive string equality. After Save("p1", data, optionId: "a"),
        /// asking ("a", "p1") gives true, while ("a", "P1") or ("b", "p1") gives false.
        /// </summary>
        public bool MatchesOptionAndProtocol(string? optionId, string protocol) =>
            HasConfig() && OptionId() == optionId && Protocol() == protocol;
    }
}
