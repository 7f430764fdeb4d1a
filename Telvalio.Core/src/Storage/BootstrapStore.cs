/*
 * Keeps one offline copy of a bootstrap response, paired with an account email, as two string
 * entries in an IKeyValueStore. The response is stored as JSON. Load gives back the pair only when
 * both entries are present and the JSON deserializes; otherwise it returns null.
 */
using System.Text.Json;
using Telvalio.Core.Api.Models;

namespace Telvalio.Core.Storage
{
    /// <summary>Cache offline del bootstrap, associata all’email dell’account.</summary>
    public sealed class BootstrapStore
    {
        private const string KeyEmail = "bootstrap.email";
        private const string KeyPayload = "bootstrap.payload";

        /// <summary>
        /// The same options are used for writing and reading. Case-insensitive matching lets
        /// payloads with different property casing still bind.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly IKeyValueStore _store;

        public BootstrapStore(IKeyValueStore store)
        {
            _store = store;
        }

        public void Save(string email, BootstrapResponse bootstrap)
        {
            // There is a single slot, so saving for any email overwrites the previous account's
            // cache.
            _store.Set(KeyEmail, email);
            _store.Set(KeyPayload, JsonSerializer.Serialize(bootstrap, JsonOpts));
        }

        public CachedBootstrap? Load()
        {
            var email = _store.Get(KeyEmail);
            var payload = _store.Get(KeyPayload);
            // A missing or empty entry on either side means no cache, so an email stored without a
            // payload returns null.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(payload))
            {
                return null;
            }

            // Any deserialization exception is treated as no cache. The unreadable entries stay in
            // the store until the next Save or Clear.
            try
            {
                var bootstrap = JsonSerializer.Deserialize<BootstrapResponse>(payload, JsonOpts);
                if (bootstrap == null)
                {
                    return null;
                }

                return new CachedBootstrap(email, bootstrap);
            }
            catch
            {
                return null;
            }
        }

        public void Clear()
        {
            _store.Remove(KeyEmail);
            _store.Remove(KeyPayload);
        }
    }

    public sealed class CachedBootstrap
    {
        public CachedBootstrap(string email, BootstrapResponse bootstrap)
        {
            Email = email;
            Bootstrap = bootstrap;
        }

        public string Email { get; }

        public BootstrapResponse Bootstrap { get; }
    }
}
