namespace Telvalio.Core.Storage
{
    /// <summary>Archivio persistente chiave → testo usato dalle cache (bootstrap, config VPN, traduzioni).</summary>
    public interface IKeyValueStore
    {
        /// <summary>Null when the key was never set or was removed.</summary>
        string? Get(string key);

        void Set(string key, string value);

        void Remove(string key);
    }

    /// <summary>Coppia di token della sessione corrente.</summary>
    public interface ITokenStore
    {
        bool IsLoggedIn { get; }

        string? AccessToken { get; }

        string? RefreshToken { get; }

        void SaveTokens(string accessToken, string refreshToken);

        void Clear();
    }
}
