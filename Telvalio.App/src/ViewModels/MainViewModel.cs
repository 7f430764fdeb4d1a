using System.ComponentModel;
using System.Runtime.CompilerServices;
using Telvalio.App.Localization;
using Telvalio.Core.Api;
using Telvalio.Core.Api.Models;
using Telvalio.Core.Storage;
using Telvalio.Core.Vpn;

namespace Telvalio.App.ViewModels;

/// <summary>
/// State of the main window: session, account, server choice and tunnel. The tunnel work goes
/// through the Core's <see cref="VpnConnectionManager"/>. PropertyChanged may be raised from any
/// thread; the window marshals it.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly ApiClient _api;
    private readonly ITokenStore _tokenStore;
    private readonly BootstrapStore _bootstrapStore;
    private readonly VpnConfigStore _vpnConfigStore;
    private readonly VpnServerCatalog _catalog;
    private readonly VpnConnectionManager _connection;
    private readonly LocalizationProvider _loc = LocalizationProvider.Instance;

    private string _email = "";
    private bool _isLoggedIn;
    private bool _isBusy;
    private string? _errorMessage;
    private BootstrapResponse? _bootstrap;
    private VpnTunnelStatus _tunnelStatus;
    private VpnProtocol _selectedProtocol = VpnProtocol.WireGuard;
    private RegionSelection _regionSelection = RegionSelection.Automatic;

    public MainViewModel(ApiClient api, ITokenStore tokenStore, BootstrapStore bootstrapStore,
        VpnConfigStore vpnConfigStore, VpnServerCatalog catalog, IVpnTunnel tunnel)
    {
        _api = api;
        _tokenStore = tokenStore;
        _bootstrapStore = bootstrapStore;
        _vpnConfigStore = vpnConfigStore;
        _catalog = catalog;
        _connection = new VpnConnectionManager(api, vpnConfigStore, new VpnServerResolver(catalog), tunnel);
        _tunnelStatus = _connection.Status;
        _connection.StatusChanged += status => TunnelStatus = status;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Email { get => _email; set => Set(ref _email, value ?? ""); }
    public bool IsLoggedIn { get => _isLoggedIn; private set => Set(ref _isLoggedIn, value); }
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
    public string? ErrorMessage { get => _errorMessage; private set => Set(ref _errorMessage, value); }
    public BootstrapResponse? Bootstrap { get => _bootstrap; private set => Set(ref _bootstrap, value); }
    public VpnProtocol SelectedProtocol { get => _selectedProtocol; set => Set(ref _selectedProtocol, value); }
    public RegionSelection RegionSelection { get => _regionSelection; private set => Set(ref _regionSelection, value); }

    public VpnTunnelStatus TunnelStatus
    {
        get => _tunnelStatus;
        private set
        {
            Set(ref _tunnelStatus, value);
            OnPropertyChanged(nameof(IsConnected));
        }
    }

    public bool IsConnected => TunnelStatus == VpnTunnelStatus.Connected;

    public VpnServerCatalog Catalog => _catalog;

    /// <summary>Continents come with the catalog; without them the picker shows a flat list.</summary>
    public bool HasHierarchy => _catalog.LiveContinents.Count > 0;

    /// <summary>Restores a stored session with its cached account, then refreshes both.</summary>
    public async Task InitializeAsync()
    {
        if (!_tokenStore.IsLoggedIn) return;
        var cached = _bootstrapStore.Load();
        if (cached is not null)
        {
            Email = cached.Email;
            Bootstrap = cached.Bootstrap;
        }
        IsLoggedIn = true;
        try
        {
            await LoadAccountAsync();
        }
        catch (SessionExpiredException)
        {
            Logout();
        }
        catch (Exception ex)
        {
            // Offline start: the cached account stays on screen.
            SetError(DescribeError(ex));
        }
    }

    public async Task<bool> LoginAsync(string password)
    {
        var email = Email.Trim();
        if (!EmailValidator.IsValid(email))
        {
            SetError(_loc.Get("error_invalid_email"));
            return false;
        }

        IsBusy = true;
        SetError(null);
        try
        {
            var login = await _api.LoginAsync(email, password, Environment.MachineName);
            _tokenStore.SaveTokens(login.AccessToken, login.RefreshToken);
            Email = string.IsNullOrEmpty(login.User.Email) ? email : login.User.Email;
            await LoadAccountAsync();
            IsLoggedIn = true;
            return true;
        }
        catch (Exception ex)
        {
            _tokenStore.Clear();
            // The API's message is already the user-facing one (server text or localized client text).
            SetError(ex is ApiException api ? api.Message : DescribeError(ex));
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Ends the session on this device: tunnel down, tokens and cached account removed.</summary>
    public void Logout()
    {
        if (TunnelStatus != VpnTunnelStatus.Disconnected)
        {
            _ = _connection.DisconnectAsync();
        }
        _tokenStore.Clear();
        _bootstrapStore.Clear();
        _vpnConfigStore.Clear();
        Bootstrap = null;
        RegionSelection = RegionSelection.Automatic;
        SetError(null);
        IsLoggedIn = false;
    }

    public async Task ConnectAsync()
    {
        SetError(null);
        if (Bootstrap is null || _catalog.LiveOptions.Count == 0)
        {
            await LoadAccountAsync();
        }
        var bootstrap = Bootstrap!;
        if (!bootstrap.Access.CanUseVpn)
        {
            throw new VpnAccessBlockedException(BlockedKey(bootstrap.Access.BlockedReason), bootstrap.Access.BlockedReason);
        }
        var (loads, available) = await LiveLoadAsync();
        await _connection.ConnectAsync(bootstrap, RegionSelection, SelectedProtocol, loads, available);
    }

    public Task DisconnectAsync() => _connection.DisconnectAsync();

    /// <summary>Stores the choice; a live tunnel moves to it at once.</summary>
    public async Task ApplyServerSelectionAsync(RegionSelection selection)
    {
        RegionSelection = selection;
        await SwitchAsync();
    }

    /// <summary>
    /// A chosen server exists for one protocol only, so it widens to its country under the other one.
    /// </summary>
    public async Task ApplyProtocolAsync(VpnProtocol protocol)
    {
        SelectedProtocol = protocol;
        if (RegionSelection is RegionSelection.Server s && _catalog.Option(s.OptionId) is { } option
            && option.Protocol != protocol)
        {
            RegionSelection = new RegionSelection.Country(option.CountryId);
        }
        await SwitchAsync();
    }

    public void SetError(string? message) => ErrorMessage = message;

    public string DescribeError(Exception ex) => _loc.Get(VpnErrorClassifier.Classify(ex).MessageKey);

    /// <summary>The text for the blocked reason, or the generic one when the bundle has none for it.</summary>
    public string BlockedMessage(BootstrapResponse bootstrap)
    {
        var key = BlockedKey(bootstrap.Access.BlockedReason);
        var text = _loc.Get(key);
        return text == key ? _loc.Get("connect_blocked_generic") : text;
    }

    public string? RechargeUrl() => Bootstrap?.Actions.RechargeUrl;
    public string? DashboardUrl() => Bootstrap?.Actions.DashboardUrl;
    public string? PurchaseUrl() => Bootstrap?.Actions.PurchaseUrl;

    public IReadOnlyList<MobileCatalogContinentDto> ContinentsFor(VpnProtocol protocol) =>
        _catalog.ContinentsWithServers(protocol);

    public IReadOnlyList<MobileCatalogCountryDto> CountriesFor(string continentId, VpnProtocol protocol) =>
        _catalog.CountriesInContinent(continentId, protocol);

    public IReadOnlyList<VpnServerOption> ServersFor(string countryId, VpnProtocol protocol) =>
        _catalog.CountryServers(countryId, protocol);

    public IReadOnlyList<VpnServerOption> GetCatalogOptions(VpnProtocol protocol) =>
        _catalog.LiveOptions.Where(o => o.Protocol == protocol).ToList();

    private static string BlockedKey(string? reason) =>
        string.IsNullOrEmpty(reason) ? "connect_blocked_generic" : "connect_blocked_" + reason.ToLowerInvariant();

    /// <summary>Account and catalog from the server; the account is cached for the next start.</summary>
    private async Task LoadAccountAsync()
    {
        var bootstrap = await _api.BootstrapAsync();
        if (!string.IsNullOrEmpty(bootstrap.User.Email)) Email = bootstrap.User.Email;
        _bootstrapStore.Save(Email, bootstrap);
        Bootstrap = bootstrap;
        _catalog.Apply(await _api.VpnCatalogAsync());
        OnPropertyChanged(nameof(Catalog));
    }

    private async Task SwitchAsync()
    {
        if (Bootstrap is null) return;
        var (loads, available) = await LiveLoadAsync();
        await _connection.SwitchAsync(Bootstrap, RegionSelection, SelectedProtocol, loads, available);
    }

    /// <summary>Live loads steer Automatic; without them the choice still works, so an API failure yields none.</summary>
    private async Task<(IReadOnlyDictionary<string, int>?, ISet<string>?)> LiveLoadAsync()
    {
        try
        {
            var load = await _api.ServerLoadAsync();
            return (load.Loads, load.Available is null ? null : new HashSet<string>(load.Available));
        }
        catch (ApiException)
        {
            return (null, null);
        }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
