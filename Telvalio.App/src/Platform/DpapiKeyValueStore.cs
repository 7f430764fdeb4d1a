using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telvalio.Core.Storage;

namespace Telvalio.App.Platform;

/// <summary>
/// Key → text map kept in one file under the app root, encrypted with DPAPI for the current Windows
/// user; every change rewrites the file.
/// </summary>
public sealed class DpapiKeyValueStore : IKeyValueStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Telvalio.Store");

    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, string>? _values;

    public DpapiKeyValueStore(string root, string fileName = "store.dat")
    {
        _path = Path.Combine(root, fileName);
    }

    public string? Get(string key)
    {
        lock (_gate) return Values().TryGetValue(key, out var v) ? v : null;
    }

    public void Set(string key, string value)
    {
        lock (_gate)
        {
            Values()[key] = value;
            Write();
        }
    }

    public void Remove(string key)
    {
        lock (_gate)
        {
            if (Values().Remove(key)) Write();
        }
    }

    /// <summary>An unreadable file (other user, damaged) counts as empty.</summary>
    private Dictionary<string, string> Values()
    {
        if (_values is not null) return _values;
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            _values = JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? new();
        }
        catch
        {
            _values = new();
        }
        return _values;
    }

    private void Write()
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(_values);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
    }
}
