/*
 * Puts the app's icon in the Windows notification area with a menu of Open, a status line,
 * Connect, Disconnect and Exit, and turns clicks and double-clicks into events that subscribers
 * handle. UpdateStatus maps a tunnel status to the status text, the tooltip and which of Connect
 * or Disconnect is enabled. Menu texts are read from the shared LocalizationProvider only when
 * set. Dispose hides and releases the icon once.
 */
using System.Drawing;
using System.Windows.Forms;
using Telvalio.App.Localization;
using Telvalio.Core.Vpn;

namespace Telvalio.App.Platform;

public sealed class TrayIconManager : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _openItem;
    private readonly ToolStripMenuItem _connectItem;
    private readonly ToolStripMenuItem _disconnectItem;
    private readonly ToolStripMenuItem _statusItem;
    private readonly ToolStripMenuItem _exitItem;
    private bool _disposed;
    /// <summary>
    /// Texts are copied from this provider when assigned, so the menu shows new translations only
    /// after RefreshLabels or UpdateStatus runs.
    /// </summary>
    private readonly LocalizationProvider _loc = LocalizationProvider.Instance;

    public event Action? OpenRequested;
    public event Action? ConnectRequested;
    public event Action? DisconnectRequested;
    public event Action? ExitRequested;

    public TrayIconManager(string exePathForIcon)
    {
        _openItem = new ToolStripMenuItem(_loc.Get("tray_open"), null, (_, _) => OpenRequested?.Invoke());
        // Voce predefinita evidenziata in grassetto
        _openItem.Font = new Font(SystemFonts.MenuFont!, FontStyle.Bold);

        // This placeholder stays until the first UpdateStatus call, and it is disabled so it only
        // displays text.
        _statusItem = new ToolStripMenuItem("…")
        {
            Enabled = false,
        };

        _connectItem = new ToolStripMenuItem(_loc.Get("tray_connect"), null, (_, _) => ConnectRequested?.Invoke());
        _disconnectItem = new ToolStripMenuItem(_loc.Get("tray_disconnect"), null, (_, _) => DisconnectRequested?.Invoke());
        _exitItem = new ToolStripMenuItem(_loc.Get("tray_exit"), null, (_, _) => ExitRequested?.Invoke());

        var menu = new ContextMenuStrip();
        menu.Items.Add(_openItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_statusItem);
        menu.Items.Add(_connectItem);
        menu.Items.Add(_disconnectItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_exitItem);

        _icon = new NotifyIcon
        {
            Text = _loc.Get("tray_tooltip"),
            Visible = true,
            ContextMenuStrip = menu,
            Icon = LoadIcon(exePathForIcon),
        };

        // A double-click raises OpenRequested, the same event as the bold default item.
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
    }

    public void UpdateStatus(VpnTunnelStatus status)
    {
        // Any status not listed, including Disconnected, shows the disconnected label.
        var statusKey = status switch
        {
            VpnTunnelStatus.Connected     => "status_connected",
            VpnTunnelStatus.Connecting    => "status_connecting",
            VpnTunnelStatus.Disconnecting => "status_disconnecting",
            VpnTunnelStatus.Error         => "status_error",
            _                             => "status_disconnected",
        };
        var label = _loc.Get(statusKey);
        _statusItem.Text = label;

        var isConnected = status == VpnTunnelStatus.Connected;
        var isBusy = status == VpnTunnelStatus.Connecting || status == VpnTunnelStatus.Disconnecting;

        // Connect is enabled only when the tunnel is neither connected nor busy, and Disconnect
        // only when it is connected and idle; for example, Error enables Connect and disables
        // Disconnect.
        _connectItem.Enabled = !isConnected && !isBusy;
        _disconnectItem.Enabled = isConnected && !isBusy;

        var prefix = _loc.Get("tray_tooltip");
        // The tooltip reads "<tooltip> — <status>", and a 70-character result keeps only its first
        // 63 characters.
        var fullText = $"{prefix} — {label}";
        // NotifyIcon.Text max length is 63 chars
        _icon.Text = fullText.Length > 63 ? fullText[..63] : fullText;
    }

    /// <summary>
    /// Only the four fixed items are updated here; the status line and tooltip get new text on the
    /// next UpdateStatus call.
    /// </summary>
    public void RefreshLabels()
    {
        _openItem.Text = _loc.Get("tray_open");
        _connectItem.Text = _loc.Get("tray_connect");
        _disconnectItem.Text = _loc.Get("tray_disconnect");
        _exitItem.Text = _loc.Get("tray_exit");
    }

    public void ShowMinimizedHint()
    {
        try
        {
            _icon.BalloonTipTitle = _loc.Get("tray_minimized_title");
            _icon.BalloonTipText = _loc.Get("tray_minimized_body");
            // The balloon timeout is 3000 ms, and any failure to show it is ignored.
            _icon.ShowBalloonTip(3000);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Tries the WPF pack resource Assets/app.ico first, then the icon associated with the
    /// executable, then the generic system application icon, falling through on each failure.
    /// </summary>
    private static Icon LoadIcon(string exePath)
    {
        try
        {
            var resourceUri = new Uri("pack://application:,,,/Assets/app.ico", UriKind.Absolute);
            var resource = System.Windows.Application.GetResourceStream(resourceUri);
            if (resource?.Stream is not null)
            {
                using var s = resource.Stream;
                return new Icon(s);
            }
        }
        catch
        {
            // fallback below
        }

        try
        {
            var icon = Icon.ExtractAssociatedIcon(exePath);
            if (icon is not null) return icon;
        }
        catch
        {
            // fallback below
        }

        return SystemIcons.Application;
    }

    /// <summary>
    /// The flag makes repeated calls do nothing, and the icon is hidden before it is released so it
    /// leaves the tray.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            _icon.Visible = false;
            _icon.Dispose();
        }
        catch
        {
            // ignore
        }
    }
}
