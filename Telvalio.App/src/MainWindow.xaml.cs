/*
 * Code-behind for the main WPF window. It shows either the login view or the main view, depending
 * on the view model's state, and redraws whenever the view model or the localization provider
 * raises PropertyChanged. The server picker is rebuilt from scratch on each render. When the
 * catalog has a hierarchy it drills down from continent to country to server, driven by two
 * nullable ids; otherwise it shows a flat list. Connect, disconnect, protocol switch and server
 * selection all pass through RunTunnelOperationAsync, which holds one in-flight flag, turns
 * exceptions into a logout or an error, and re-renders afterwards. When the tray icon can be
 * created, it mirrors tunnel status, and closing the window hides it unless Exit was picked from
 * the tray.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telvalio.App.Localization;
using Telvalio.App.Platform;
using Telvalio.App.ViewModels;
using Telvalio.Core.Api;
using Telvalio.Core.Config;
using Telvalio.Core.Vpn;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;

namespace Telvalio.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly AppSettings _settings;
    private readonly TranslationsService _translations;
    /// <summary>
    /// Null when tray setup threw; every use goes through ?. or a null check, so the window still
    /// works without a tray.
    /// </summary>
    private readonly TrayIconManager? _tray;
    private readonly LocalizationProvider _loc = LocalizationProvider.Instance;
    /// <summary>
    /// Picker drill-down position. Both null shows continents, a continent id shows its countries,
    /// and a country id shows its servers; PopulateServers checks the country id first.
    /// </summary>
    private string? _pickerContinentId;
    private string? _pickerCountryId;
    /// <summary>
    /// Set only by the tray Exit handler, so OnClosing lets the close go through instead of hiding
    /// the window.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Keeps the minimized-to-tray hint to one showing per window lifetime.
    /// </summary>
    private bool _minimizedHintShown;
    // Sticky for the current disconnected state only — cleared at the
    // start of every operation so a recovered tunnel isn't painted as failed.
    private bool _connectionFailed;
    // The single in-flight operation slot. Disables the whole
    // connect/disconnect/protocol-switch/server-select surface for
    // the duration of an operation so a double-click or a switch
    // race cannot interleave operations.
    private bool _operationInFlight;

    public MainWindow(MainViewModel vm, AppSettings settings, TranslationsService translations)
    {
        _vm = vm;
        _settings = settings;
        _translations = translations;
        // Named elements exist only after InitializeComponent, and every render path below touches
        // them, so the handlers are wired after it.
        InitializeComponent();
        ApplyFlowDirection();

        _loc.PropertyChanged += OnLocalizationChanged;
        _vm.PropertyChanged += OnViewModelChanged;
        Loaded += OnLoaded;

        // Any failure while creating or wiring the tray leaves _tray null; OnClosing then closes
        // the window normally instead of hiding it.
        try
        {
            // Resolve the running process's own executable so the tray
            // icon follows whatever exe name the build produced.
            var iconHost =
                System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
                ?? AppDomain.CurrentDomain.BaseDirectory;
            _tray = new TrayIconManager(iconHost);
            _tray.OpenRequested     += ShowFromTray;
            _tray.ConnectRequested  += OnTrayConnect;
            _tray.DisconnectRequested += OnTrayDisconnect;
            _tray.ExitRequested     += OnTrayExit;
            // Seeds the tray with the current status, since it would otherwise wait for the first
            // PropertyChanged.
            _tray.UpdateStatus(_vm.TunnelStatus);
        }
        catch
        {
            _tray = null;
        }
    }

    private void ApplyFlowDirection()
    {
        FlowDirection = _loc.IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
    }

    private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Invoke marshals onto the UI thread and blocks the raising thread until the redraw
        // finishes, so these events can come from any thread.
        Dispatcher.Invoke(() =>
        {
            ApplyFlowDirection();
            _tray?.RefreshLabels();
            // Pushes the current status again after the labels are refreshed, so the tray text
            // uses the new language.
            _tray?.UpdateStatus(_vm.TunnelStatus);
            // Only the main view holds localized text built in code, so the login view is left
            // alone.
            if (_vm.IsLoggedIn)
            {
                RenderMain();
            }
        });
    }

    /// <summary>
    /// Any status colour other than Success or Danger falls back to the muted brush.
    /// </summary>
    private Brush ColorBrush(VpnStatusColor color) => color switch
    {
        VpnStatusColor.Success => (Brush)FindResource("AccentGreenBrush"),
        VpnStatusColor.Danger  => (Brush)FindResource("DangerBrush"),
        _                      => (Brush)FindResource("MutedBrush")
    };

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // PropertyChanged events raised during initialization already render; this final
        // RenderState covers the case where none were raised.
        await _vm.InitializeAsync();
        RenderState();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            RenderState();
            _tray?.UpdateStatus(_vm.TunnelStatus);
        });
    }

    private void RenderState()
    {
        // The two views are mutually exclusive; IsLoggedIn alone chooses between them.
        LoginView.Visibility = _vm.IsLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        MainView.Visibility = _vm.IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        // The spinner appears only for busy work before login, such as the login call itself, and
        // not for tunnel work.
        LoginProgress.Visibility = _vm.IsBusy && !_vm.IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        // Disabling login while busy keeps a second login from starting before the first returns.
        LoginButton.IsEnabled = !_vm.IsBusy;

        // Errors show on the login card only while logged out; once logged in, RenderMain shows
        // the same message in the snackbar instead.
        if (!string.IsNullOrEmpty(_vm.ErrorMessage) && !_vm.IsLoggedIn)
        {
            LoginError.Text = _vm.ErrorMessage;
            LoginError.Visibility = Visibility.Visible;
        }
        else
        {
            LoginError.Visibility = Visibility.Collapsed;
        }

        if (_vm.IsLoggedIn)
        {
            RenderMain();
        }
    }

    private void RenderMain()
    {
        var bootstrap = _vm.Bootstrap;
        var connected = _vm.IsConnected;
        var status = _vm.TunnelStatus;
        var busy = VpnStatusPresentation.IsBusy(status);
        // The sticky _connectionFailed flag goes into the text and colour lookups, so a failed
        // connect can look different from a plain disconnect.
        StatusText.Text = _loc.Get(VpnStatusPresentation.StatusKey(status, _connectionFailed));
        StatusText.Foreground = ColorBrush(VpnStatusPresentation.StatusColor(status, _connectionFailed));
        ConnectLabel.Text = _loc.Get(VpnStatusPresentation.ButtonLabelKey(status));
        ConnectButton.Tag = VpnStatusPresentation.ButtonTag(status, _connectionFailed);
        ConnectGlyph.Foreground = connected
            ? (Brush)FindResource("AccentGreenBrush")
            : (Brush)FindResource("AccentBrush");

        // Null bootstrap yields an empty plan name instead of throwing.
        PlanText.Text = bootstrap?.Entitlement.PlanName ?? string.Empty;

        PopulateServers();

        // Property pattern: true only when bootstrap is non-null and HasPackage is true; a null
        // bootstrap hides the card.
        if (bootstrap is { Entitlement.HasPackage: true })
        {
            UsageCard.Visibility = Visibility.Visible;
            // The total uses PackageBytes when present, otherwise used plus remaining. Example:
            // used 1536, remaining 512, no package gives "1.5 KB / 2 KB".
            DataUsedValue.Text = FormatBytes(bootstrap.Entitlement.UsedBytes)
                               + " / " + FormatBytes(bootstrap.Entitlement.PackageBytes
                                                     ?? bootstrap.Entitlement.UsedBytes + bootstrap.Entitlement.RemainingBytes);
            // Clamps the percentage into the bar's range; 130 becomes 100 and -5 becomes 0.
            UsageBar.Value = Math.Max(0, Math.Min(100, bootstrap.Entitlement.PercentUsed));
            // A null day count shows the localized not-available text.
            DaysValue.Text = bootstrap.Entitlement.DaysRemaining?.ToString() ?? _loc.Get("status_not_available");
        }
        else
        {
            UsageCard.Visibility = Visibility.Collapsed;
        }

        // Blocked access disables Connect whatever the tunnel status; otherwise the button is
        // enabled only when the status is not a busy one.
        if (bootstrap is { Access.CanUseVpn: false })
        {
            BlockedCard.Visibility = Visibility.Visible;
            BlockedTitle.Text = _loc.Get("connect_blocked_title");
            BlockedDesc.Text = _vm.BlockedMessage(bootstrap);
            ConnectButton.IsEnabled = false;
        }
        else
        {
            BlockedCard.Visibility = Visibility.Collapsed;
            ConnectButton.IsEnabled = !busy;
        }

        // Mirrors the logged-out check in RenderState, so only one place shows an error at a time.
        if (!string.IsNullOrEmpty(_vm.ErrorMessage) && _vm.IsLoggedIn)
        {
            SnackbarText.Text = _vm.ErrorMessage;
            SnackbarText.Visibility = Visibility.Visible;
        }
        else
        {
            SnackbarText.Visibility = Visibility.Collapsed;
        }
    }

    private void PopulateServers()
    {
        var protocol = _vm.SelectedProtocol;
        // Clearing first makes every render a full rebuild, which keeps the checkmarks in step
        // with RegionSelection.
        PickerList.Items.Clear();

        var isAuto = _vm.RegionSelection is RegionSelection.AutomaticSelection;
        // The automatic-selection marker is shown only when the selection is the automatic
        // variant.
        AutoServerCheck.Visibility = isAuto ? Visibility.Visible : Visibility.Collapsed;

        if (!_vm.HasHierarchy)
        {
            // Without a hierarchy the drill-down ids are ignored, and the flat list is always
            // shown.
            BuildFlatServerList(protocol);
            return;
        }

        // Deepest level first, so a stale continent id does not matter while a country id is set.
        if (_pickerCountryId is not null)
        {
            BuildServerLevel(_pickerCountryId, protocol);
            return;
        }

        if (_pickerContinentId is not null)
        {
            BuildCountryLevel(_pickerContinentId, protocol);
            return;
        }

        BuildContinentLevel(protocol);
    }

    private void BuildContinentLevel(VpnProtocol protocol)
    {
        PickerBackButton.Visibility = Visibility.Collapsed;
        PickerTitle.Text = _loc.Get("server_picker_title");

        var continents = _vm.ContinentsFor(protocol);
        PickerEmpty.Visibility = continents.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var continent in continents)
        {
            // The subtitle counts countries available for the chosen protocol, so the same
            // continent can show different counts per protocol.
            var countryCount = _vm.CountriesFor(continent.Id, protocol).Count;
            var subtitle = _loc.Get("server_picker_country_count", countryCount);
            var row = BuildRow(
                chipText: string.IsNullOrEmpty(continent.Icon) ? "🌐" : continent.Icon,
                chipIsEmoji: true,
                title: continent.Name,
                subtitle: subtitle,
                selected: false,
                onClick: () => { _pickerContinentId = continent.Id; PopulateServers(); }
            );
            PickerList.Items.Add(row);
        }
    }

    private void BuildCountryLevel(string continentId, VpnProtocol protocol)
    {
        PickerBackButton.Visibility = Visibility.Visible;
        // If the continent is missing from LiveContinents, the generic picker title is used.
        var continent = _vm.Catalog.LiveContinents.FirstOrDefault(c => c.Id == continentId);
        PickerTitle.Text = continent?.Name ?? _loc.Get("server_picker_title");

        var countries = _vm.CountriesFor(continentId, protocol);
        PickerEmpty.Visibility = countries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var country in countries)
        {
            var servers = _vm.ServersFor(country.Id, protocol);
            // A country row is marked selected when the selected server belongs to one of its
            // servers for this protocol.
            var isActive = _vm.RegionSelection is RegionSelection.Server s
                && servers.Any(o => o.ApiId == s.OptionId);
            var subtitle = _loc.Get("server_picker_server_count", servers.Count);
            var row = BuildRow(
                chipText: CountryFlags.ChipLabel(country.Flag, country.Name),
                chipIsEmoji: false,
                title: country.Name,
                subtitle: subtitle,
                selected: isActive,
                onClick: () => { _pickerCountryId = country.Id; PopulateServers(); }
            );
            PickerList.Items.Add(row);
        }
    }

    private void BuildServerLevel(string countryId, VpnProtocol protocol)
    {
        PickerBackButton.Visibility = Visibility.Visible;
        var country = _vm.Catalog.LiveCountries.FirstOrDefault(c => c.Id == countryId);
        PickerTitle.Text = country?.Name ?? _loc.Get("server_picker_title");

        var options = _vm.ServersFor(countryId, protocol);
        PickerEmpty.Visibility = options.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var opt in options)
        {
            // Selection is matched by exact ApiId, so only the chosen server row gets the
            // checkmark.
            var isSelected = _vm.RegionSelection is RegionSelection.Server s && s.OptionId == opt.ApiId;
            var row = BuildRow(
                chipText: CountryFlags.ChipLabel(opt.Flag, opt.CountryName),
                chipIsEmoji: false,
                title: opt.DisplayLabel,
                subtitle: opt.CountryName,
                selected: isSelected,
                onClick: async () =>
                {
                    await ApplySelectionAsync(new RegionSelection.Server(opt.ApiId));
                }
            );
            PickerList.Items.Add(row);
        }
    }

    private void BuildFlatServerList(VpnProtocol protocol)
    {
        PickerBackButton.Visibility = Visibility.Collapsed;
        PickerTitle.Text = _loc.Get("server_picker_title");

        var options = _vm.GetCatalogOptions(protocol);
        PickerEmpty.Visibility = options.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var opt in options)
        {
            var isSelected = _vm.RegionSelection is RegionSelection.Server s && s.OptionId == opt.ApiId;
            var row = BuildRow(
                chipText: CountryFlags.ChipLabel(opt.Flag, opt.CountryName),
                chipIsEmoji: false,
                title: opt.CountryName + " — " + opt.DisplayLabel,
                subtitle: opt.DisplayLabel,
                selected: isSelected,
                onClick: async () =>
                {
                    await ApplySelectionAsync(new RegionSelection.Server(opt.ApiId));
                }
            );
            PickerList.Items.Add(row);
        }
    }

    /// <summary>
    /// Builds one picker row as a three-column grid: an auto-width chip, a star-width label stack,
    /// and an auto-width trailing marker.
    /// </summary>
    private Button BuildRow(string chipText, bool chipIsEmoji, string title, string subtitle, bool selected, Action onClick)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var chip = new Border
        {
            Style = (Style)FindResource("FlagChip")
        };
        var chipLabel = new TextBlock { Text = chipText, Style = (Style)FindResource("FlagChipText") };
        // Emoji chips get a fixed 14-point size on top of the chip text style.
        if (chipIsEmoji) chipLabel.FontSize = 14;
        chip.Child = chipLabel;
        Grid.SetColumn(chip, 0);
        grid.Children.Add(chip);

        var labelPanel = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        labelPanel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextBrush")
        });
        // An empty subtitle adds no second line, so the title sits alone and centred.
        if (!string.IsNullOrEmpty(subtitle))
        {
            labelPanel.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 11,
                Foreground = (Brush)FindResource("MutedBrush")
            });
        }
        Grid.SetColumn(labelPanel, 1);
        grid.Children.Add(labelPanel);

        var trailing = new TextBlock
        {
            Text = selected ? "✓" : "›",
            FontSize = selected ? 15 : 17,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource(selected ? "AccentBrush" : "MutedBrush")
        };
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);

        var button = new Button
        {
            Style = (Style)FindResource("PickerRow"),
            Content = grid,
        };
        // Only selected rows carry the "sel" tag; other rows leave Tag null.
        if (selected)
        {
            button.Tag = "sel";
        }
        // Async lambdas passed as onClick run fire-and-forget, so the click returns at their first
        // await.
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Goes back one level. With a country set, only that id is cleared, so the view returns to the
    /// remembered continent's countries. In flat mode both ids are null and it just rebuilds.
    /// </summary>
    private void OnPickerBack(object sender, RoutedEventArgs e)
    {
        if (_pickerCountryId is not null)
        {
            _pickerCountryId = null;
        }
        else if (_pickerContinentId is not null)
        {
            _pickerContinentId = null;
        }
        PopulateServers();
    }

    private async void OnPickAuto(object sender, RoutedEventArgs e)
    {
        await ApplySelectionAsync(RegionSelection.Automatic);
    }


    // Operation gate. Server selections go through the same
    // single-operation slot as connect/disconnect and protocol
    // switches, so every tunnel affordance is disabled while an
    // operation is in flight.
    private async Task ApplySelectionAsync(RegionSelection selection)
    {
        // The failure flag is cleared inside the gate, so a selection dropped because another
        // operation is running changes nothing.
        await RunTunnelOperationAsync(async () =>
        {
            _connectionFailed = false;
            await _vm.ApplyServerSelectionAsync(selection);
        });
    }

    // Protocol switch — the VM applies the new protocol to the tunnel
    // in one flow.
    private async void OnProtocolChanged(object sender, RoutedEventArgs e)
    {
        // Radio Checked events can fire while XAML initializes, before the window loads; these are
        // ignored so startup cannot trigger a protocol switch.
        if (!IsLoaded) return;
        // Any state other than the OpenVPN radio being checked counts as WireGuard.
        var newProtocol = ProtoOvpn.IsChecked == true ? VpnProtocol.OpenVpn : VpnProtocol.WireGuard;
        // Both radios raise this handler, and a toggle that matches the current protocol is a
        // no-op.
        if (newProtocol == _vm.SelectedProtocol)
        {
            return;
        }
        if (_operationInFlight)
        {
            // Re-check while an operation is running: snap the radio
            // back to the actual selected protocol and ignore the
            // toggle.
            SyncProtocolToggle();
            return;
        }
        // Resets the drill-down to the top, because continent and country lists are filtered per
        // protocol.
        _pickerContinentId = null;
        _pickerCountryId = null;
        _connectionFailed = false;
        _vm.SelectedProtocol = newProtocol;
        // The picker is rebuilt for the new protocol before the tunnel work starts, so the list
        // changes at once.
        PopulateServers();
        // The gate cannot reject here, since _operationInFlight was checked above on the same UI
        // thread with no await in between.
        await RunTunnelOperationAsync(() => _vm.ApplyProtocolAsync(newProtocol));
    }

    private void SyncProtocolToggle()
    {
        var ovpn = _vm.SelectedProtocol == VpnProtocol.OpenVpn;
        // Writes only on a mismatch, to avoid extra Checked events.
        if (ProtoOvpn.IsChecked != ovpn) ProtoOvpn.IsChecked = ovpn;
        if (ProtoWg.IsChecked != !ovpn) ProtoWg.IsChecked = !ovpn;
    }

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        _vm.Email = EmailBox.Text;
        var ok = await _vm.LoginAsync(PasswordBox.Password);
        // The password box is cleared whether or not login succeeded.
        PasswordBox.Clear();
        if (ok)
        {
            // Translations are refreshed only after a successful login.
            _translations.RefreshInBackground();
        }
    }

    private void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        _vm.Logout();
    }

    private async void OnConnectClick(object sender, RoutedEventArgs e)
    {
        await ToggleConnectionAsync();
    }

    // Single point all connect/disconnect/protocol-switch/server-
    // select entrypoints go through. Disables the action surface for
    // the entire duration of the operation so a re-entrant click
    // cannot kick off a second operation. Cleared in a finally block
    // so a thrown exception still re-enables the UI.
    private async Task<bool> RunTunnelOperationAsync(Func<Task> operation)
    {
        // The check and the set happen synchronously before the first await, so a second click in
        // a later dispatcher turn sees the flag.
        if (_operationInFlight)
        {
            return false;
        }
        _operationInFlight = true;
        ConnectButton.IsEnabled = false;
        try
        {
            await operation();
            return true;
        }
        catch (SessionExpiredException)
        {
            _vm.Logout();
            return true;
        }
        catch (Exception ex)
        {
            // Any other failure sets the sticky flag and shows a described error.
            _connectionFailed = true;
            _vm.SetError(_vm.DescribeError(ex));
            return true;
        }
        finally
        {
            _operationInFlight = false;
            // RenderState re-runs RenderMain, which sets ConnectButton.IsEnabled again from status
            // and access rather than just turning it back on.
            RenderState();
        }
    }

    private Task ToggleConnectionAsync()
    {
        return RunTunnelOperationAsync(async () =>
        {
            // Direction is chosen from IsConnected when the gated work starts, not when the click
            // happened.
            if (_vm.IsConnected)
            {
                await _vm.DisconnectAsync();
                _connectionFailed = false;
            }
            else
            {
                _connectionFailed = false;
                await _vm.ConnectAsync();
                // Treat anything other than an unambiguous "Connected"
                // outcome as a failure.
                _connectionFailed = !_vm.IsConnected;
            }
        });
    }

    private void ShowInfo(string message)
    {
        // Uses the app_name string as the dialog caption.
        System.Windows.MessageBox.Show(message, Strings.Get("app_name"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// All three URLs come from the view model and go through the scheme filter in OpenExternal.
    /// </summary>
    private void OnRechargeClick(object sender, RoutedEventArgs e) => OpenExternal(_vm.RechargeUrl());
    private void OnDashboardClick(object sender, RoutedEventArgs e) => OpenExternal(_vm.DashboardUrl());
    private void OnBuyClick(object sender, RoutedEventArgs e) => OpenExternal(_vm.PurchaseUrl());

    private void OnDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The cast sits inside the try, so a failed cast or window construction becomes an
            // error message instead of an unhandled exception.
            var app = (App)System.Windows.Application.Current;
            var win = new DiagnosticsWindow(app.Tunnel, _vm, _settings.ApiBaseUrl, app.Logger)
            {
                Owner = this
            };
            // Modal with this window as Owner, so it stays on top of the main window and blocks it
            // until closed.
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            _vm.SetError(_vm.DescribeError(ex));
            RenderState();
        }
    }

    // Protocol allow-list: only http(s). Mailto / file / custom URI
    // schemes are silently dropped — without this check, a hostile or
    // misconfigured URL could trigger any registered handler on the
    // user's machine.
    private void OpenExternal(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
        try
        {
            // UseShellExecute lets the OS default handler open the URL.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
        catch
        {
            // hostile default handler / scheme hijack — no side effect
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches TB. Example: 1572864 gives
    /// 1.5 MB. Negative input stays in B, and values past TB stay in TB, e.g. 2048 TB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        var idx = 0;
        while (value >= 1024 && idx < suffixes.Length - 1)
        {
            value /= 1024;
            idx++;
        }
        // "0.##" shows up to two decimals and drops trailing zeros, so 2.0 prints as "2".
        return $"{value:0.##} {suffixes[idx]}";
    }

    // ---- system-tray handlers ----

    private void ShowFromTray()
    {
        // Tray callbacks are marshalled onto the UI thread before the window is touched.
        Dispatcher.Invoke(() =>
        {
            Show();
            WindowState = WindowState.Normal;
            // Restores the taskbar entry that OnClosing removed when the window was hidden to the
            // tray.
            ShowInTaskbar = true;
            Activate();
            // Win32 SetForegroundWindow can silently fail if the target
            // app lost the foreground recently. Flicking Topmost on then
            // off gives a fresh z-order event that brings us to the
            // front and then releases the override.
            Topmost = true;
            Topmost = false;
            Focus();
        });
    }

    private async void OnTrayConnect()
    {
        // When logged out, the tray connect opens the window instead, since there is no session to
        // connect with.
        if (!_vm.IsLoggedIn)
        {
            ShowFromTray();
            return;
        }
        if (_vm.IsConnected)
        {
            // Toggling while connected would disconnect, so an already connected tunnel is left
            // alone.
            return;
        }
        await ToggleConnectionAsync();
    }

    private async void OnTrayDisconnect()
    {
        // Toggling while disconnected would connect, so this check keeps the disconnect command
        // one-way.
        if (!_vm.IsConnected)
        {
            return;
        }
        await ToggleConnectionAsync();
    }

    private void OnTrayExit()
    {
        // User explicitly chose Exit from the tray menu: drop the tray
        // icon and let the app terminate.
        _exitRequested = true;
        Dispatcher.Invoke(() =>
        {
            _tray?.Dispose();
            System.Windows.Application.Current.Shutdown();
        });
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Hide-to-tray needs a live tray to reopen from; without one, or after a tray Exit, the
        // close goes ahead and the tray is disposed.
        if (!_exitRequested && _tray is not null)
        {
            e.Cancel = true;
            Hide();
            ShowInTaskbar = false;
            // The hint appears only on the first hide in this window's lifetime.
            if (!_minimizedHintShown)
            {
                _tray.ShowMinimizedHint();
                _minimizedHintShown = true;
            }
            return;
        }
        _tray?.Dispose();
        base.OnClosing(e);
    }
}
