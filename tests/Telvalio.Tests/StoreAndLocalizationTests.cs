/*
 * Checks the three key-value backed stores and the translation resolver against an in-memory
 * store. Each store test saves, reads back, and then corrupts or clears the data to check what an
 * absent or broken entry yields. The resolver test builds one bundle whose keys each hit one step
 * of the locale fallback.
 */
using Telvalio.Core.Api.Models;
using Telvalio.Core.Localization;
using Telvalio.Core.Storage;
using Xunit;

namespace Telvalio.Tests;

public class StoreAndLocalizationTests
{
    [Fact]
    public void Bootstrap_store_round_trips_and_a_partial_cache_is_absent()
    {
        var kv = new MemoryKeyValueStore();
        var store = new BootstrapStore(kv);

        store.Save("anna@example.com", Fixtures.Bootstrap(canUseVpn: false, blockedReason: "QUOTA_EXHAUSTED"));
        var loaded = store.Load()!;

        Assert.Equal("anna@example.com", loaded.Email);
        Assert.Equal("QUOTA_EXHAUSTED", loaded.Bootstrap.Access.BlockedReason);
        Assert.Equal(4096, loaded.Bootstrap.Entitlement.PackageBytes);
        // With only the payload left the cache is partial and Load gives null; a payload that is
        // not JSON also gives null rather than an exception.
        kv.Remove("bootstrap.email");
        Assert.Null(store.Load());
        kv.Set("bootstrap.email", "x");
        kv.Set("bootstrap.payload", "{not json");
        Assert.Null(store.Load());
    }

    [Fact]
    public void Vpn_config_store_round_trips_and_matches_option_and_protocol()
    {
        var store = new VpnConfigStore(new MemoryKeyValueStore());
        // A null option id never matches, even before anything is saved.
        Assert.False(store.MatchesOptionAndProtocol(null, "WIREGUARD"));

        store.Save("WIREGUARD", "[Interface]", "p1", "it-wg-1");

        Assert.Equal(("WIREGUARD", "[Interface]", "p1", "it-wg-1"), (store.Protocol(), store.Payload(), store.ProfileId(), store.OptionId()));
        Assert.True(store.SavedAtMs() > 0);
        Assert.True(store.MatchesOptionAndProtocol("it-wg-1", "WIREGUARD"));
        Assert.False(store.MatchesOptionAndProtocol("it-wg-1", "OPENVPN"));
        // Saving without an option id drops the one saved before.
        store.Save("OPENVPN", "client");
        Assert.Null(store.OptionId());
        store.Clear();
        Assert.False(store.HasConfig());
    }

    [Fact]
    public void Translations_store_round_trips_and_keeps_the_etag_when_none_is_given()
    {
        var store = new TranslationsStore(new MemoryKeyValueStore());
        var bundle = new TranslationBundle { Revision = "r1", Entries = { ["hello"] = new() { ["it"] = "Ciao" } } };

        store.Save(bundle, "\"e1\"");
        // A null etag keeps "e1", while the revision moves to r2 and the entries become those of
        // the empty second bundle.
        store.Save(new TranslationBundle { Revision = "r2" }, null);

        Assert.Equal(("\"e1\"", "r2"), (store.Etag, store.Revision));
        Assert.Empty(store.Load()!.Entries);
        store.Clear();
        Assert.Null(store.Load());
        Assert.Null(store.Etag);
    }

    [Fact]
    public void Resolver_falls_back_from_locale_to_english_to_italian_to_any()
    {
        var resolver = new LocalizationResolver();
        resolver.SetBundle(new TranslationBundle
        {
            Entries =
            {
                ["a"] = new() { ["de"] = "Hallo", ["en"] = "Hello", ["it"] = "Ciao" },
                ["b"] = new() { ["de"] = "", ["en"] = "Only English", ["it"] = "Solo italiano" },
                ["c"] = new() { ["it"] = "Solo italiano" },
                ["d"] = new() { ["fr"] = "Seulement" },
                ["e"] = null,
            },
        });
        // The locale is trimmed and lower-cased, so " DE " becomes "de".
        resolver.SetLocale(" DE ");

        Assert.Equal("de", resolver.Locale);
        Assert.Equal("Hallo", resolver.Resolve("a"));
        // "b" has an empty German text, so it falls to English.
        Assert.Equal("Only English", resolver.Resolve("b"));
        // No German or English, so Italian is used; "d" below has only French, so any language is
        // taken.
        Assert.Equal("Solo italiano", resolver.Resolve("c"));
        Assert.Equal("Seulement", resolver.Resolve("d"));
        // A key mapped to null and a missing key both resolve to null.
        Assert.Null(resolver.Resolve("e"));
        Assert.Null(resolver.Resolve("missing"));
        // For Italian the chain is it then en, with it listed only once.
        Assert.Equal(new[] { "it", "en" }, LocalizationResolver.FallbackChain("it"));
    }
}
