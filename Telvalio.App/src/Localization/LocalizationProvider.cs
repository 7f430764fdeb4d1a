using System.ComponentModel;
using System.Globalization;
using Telvalio.Core.Api.Models;
using Telvalio.Core.Localization;

namespace Telvalio.App.Localization;

/// <summary>
/// Shared source of UI texts: resolves keys through the Core's <see cref="LocalizationResolver"/> over
/// the server bundle, and tells the windows when the bundle or the language changes.
/// </summary>
public sealed class LocalizationProvider : INotifyPropertyChanged
{
    public static LocalizationProvider Instance { get; } = new();

    private static readonly string[] RightToLeftLanguages = { "ar", "fa", "he", "ur" };

    private readonly LocalizationResolver _resolver = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Locale => _resolver.Locale;

    public bool IsRightToLeft => RightToLeftLanguages.Contains(Locale.Split('-')[0]);

    public void SetLocale(string? locale)
    {
        _resolver.SetLocale(locale);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Locale)));
    }

    public void SetBundle(TranslationBundle? bundle)
    {
        _resolver.SetBundle(bundle);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    /// <summary>
    /// The key itself stands in for a text the bundle lacks; args fill its {0}, {1}… placeholders.
    /// </summary>
    public string Get(string key, params object[] args)
    {
        var text = _resolver.Resolve(key) ?? key;
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }
}

/// <summary>Short form for code that has no provider at hand.</summary>
public static class Strings
{
    public static string Get(string key) => LocalizationProvider.Instance.Get(key);
}
