using Telvalio.Core.Storage;

namespace Telvalio.App.Platform;

/// <summary>The session's token pair, in its own DPAPI file.</summary>
public sealed class DpapiTokenStore : ITokenStore
{
    private const string KeyAccess = "access";
    private const string KeyRefresh = "refresh";

    private readonly DpapiKeyValueStore _store;

    public DpapiTokenStore(string root)
    {
        _store = new DpapiKeyValueStore(root, "session.dat");
    }

    public bool IsLoggedIn => !string.IsNullOrEmpty(RefreshToken);

    public string? AccessToken => _store.Get(KeyAccess);

    public string? RefreshToken => _store.Get(KeyRefresh);

    public void SaveTokens(string accessToken, string refreshToken)
    {
        _store.Set(KeyAccess, accessToken);
        _store.Set(KeyRefresh, refreshToken);
    }

    public void Clear()
    {
        _store.Remove(KeyAccess);
        _store.Remove(KeyRefresh);
    }
}
