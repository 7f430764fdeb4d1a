/*
 * Models for the translations endpoint. TranslationsData wraps the JSON bundle, whose entries map
 * each key to per-locale texts that may be null. TranslationsResult holds the outcome of a
 * conditional fetch. Its private constructor leaves the two factories as the only way to build
 * one, so IsModified and Bundle always agree: Unchanged has no bundle, and Modified has the given
 * one.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telvalio.Core.Api.Models;

/// <summary>Data of GET /api/mobile/v1/translations.</summary>
public sealed class TranslationsData
{
    [JsonPropertyName("bundle")]
    public TranslationBundle Bundle { get; set; } = new();
}

public sealed class TranslationBundle
{
    /// <summary>
    /// Nullable, so a bundle sent without a revision can take the fetch result's revision
    /// afterwards.
    /// </summary>
    [JsonPropertyName("revision")]
    public string? Revision { get; set; }

    /// <summary>Dotted key → locale → text.</summary>
    [JsonPropertyName("entries")]
    public Dictionary<string, Dictionary<string, string?>?> Entries { get; set; } = new();
}

/// <summary>
/// Outcome of a conditional translations fetch: a 304 carries no bundle, only the current ETag and
/// revision.
/// </summary>
public sealed class TranslationsResult
{
    private TranslationsResult(bool modified, TranslationBundle? bundle, string? etag, string? revision)
    {
        IsModified = modified;
        Bundle = bundle;
        Etag = etag;
        Revision = revision;
    }

    public bool IsModified { get; }
    public TranslationBundle? Bundle { get; }
    public string? Etag { get; }
    public string? Revision { get; }

    /// <summary>
    /// A 304 answer: callers see IsModified false and keep their cached bundle.
    /// </summary>
    public static TranslationsResult Unchanged(string? etag, string? revision) =>
        new(false, null, etag, revision);

    public static TranslationsResult Modified(TranslationBundle bundle, string? etag, string? revision) =>
        new(true, bundle, etag, revision);
}
