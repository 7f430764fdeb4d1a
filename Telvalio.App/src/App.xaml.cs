using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Telvalio.App.Localization;
using Telvalio.App.Platform;
using Telvalio.App.ViewModels;
using Telvalio.Core.Api;
using Telvalio.Core.Config;
using Telvalio.Core.Diagnostics;
using Telvalio.Core.Storage;
using Telvalio.Core.Vpn;

namespace Telvalio.App
{
    /// <summary>
    /// Ciclo di vita: log file, caricamento settings, catalogo traduzioni,
    /// ViewModel, finestra principale, auto-update.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>Intervallo fra i controlli di aggiornamento (se l'auto-update è configurato).</summary>
        private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);
        private DispatcherTimer? _updateTimer;
        private bool _updateInProgress;

        /// <summary>Mutex globale di istanza, tenuta aperta per tutta la vita dell'app.</summary>
        private const string SingleInstanceMutexName = @"Global\SelveVo_SingleInstance";
        private Mutex? _singleInstanceMutex;

        public MainViewModel ViewModel { get; private set; } = null!;
        public TranslationsService Translations { get; private set; } = null!;
        public FileLogger? Logger { get; private set; }
        public WindowsVpnTunnel? Tunnel { get; private set; }
        public AppUpdateService? Updates { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Mutex di istanza: un errore nella sua creazione non blocca l'avvio.
            try
            {
                // The mutex is created with initiallyOwned false, so it only holds the named
                // handle and is never acquired. On failure it stays null, and the exit path
                // disposes it with ?. for that reason.
                _singleInstanceMutex = new Mutex(false, SingleInstanceMutexName);
            }
            catch
            {
                _singleInstanceMutex = null; // mai bloccare l'avvio per un edge case
            }

            // Lingua UI "automatica": prima dell'avvio, così la schermata
            // iniziale nasce già nella lingua salvata o in quella di Windows.
            ApplyUiCulture();

            // This root folder holds the log, both DPAPI stores and the tunnel cache. It is
            // created before the logger because FileLogger writes into it.
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelveVo");
            Directory.CreateDirectory(root);
            Logger = new FileLogger(root);
            Logger.Info($"== Avvio SelveVo v{AppVersion()} ({WindowsVpnTunnel.CurrentArchitecture()}) ==");

            string baseDir = AppContext.BaseDirectory;
            AppSettings settings;
            try
            {
                // A settings failure exits with code 1 before any store, tunnel or window exists,
                // so there is nothing else to tear down here.
                settings = SettingsLoader.Load(baseDir);
            }
            catch (Exception ex)
            {
                Logger.Error("Caricamento appsettings.json fallito", ex);
                MessageBox.Show(ex.Message, "SelveVo", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            // One HttpClient is shared by the API client and the update service, so this 60-second
            // timeout also applies to each update request and installer download.
            var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            var tokenStore = new DpapiTokenStore(root);
            var kvStore = new DpapiKeyValueStore(root);

            LocalizedErrorMessages localizedErrors = new();
            var api = new ApiClient(httpClient, tokenStore, settings, localizedErrors);
            BootstrapStore bootstrapStore = new(kvStore);
            VpnConfigStore vpnConfigStore = new(kvStore);
            var catalog = new VpnServerCatalog();

            // Traduzioni: prima la cache locale, poi l'aggiornamento.
            // RefreshInBackground NON viene atteso: la cache è già caricata.
            var translationsStore = new TranslationsStore(kvStore);
            Translations = new TranslationsService(api, translationsStore, LocalizationProvider.Instance);
            // The cached catalog loads synchronously, so the first window already shows translated
            // strings. The refresh after it is fire-and-forget and is never awaited.
            Translations.LoadCachedIntoProvider();
            Translations.RefreshInBackground();

            string tunnelDir = Path.Combine(root, "tunnel");
            Tunnel = new WindowsVpnTunnel(baseDir, tunnelDir, Logger,
                settings.WireGuardExePath, settings.OpenVpnExePath);

            // Diagnostica iniziale: mai far cadere l'app per un check sui binari.
            try
            {
                // Diagnostics here only go to the log; a failure becomes a warning so startup
                // continues.
                Logger.Info(Tunnel.BuildDiagnostics().ToText());
            }
            catch (Exception ex)
            {
                Logger.Warn("Diagnostica VPN non disponibile: " + ex.Message);
            }

            ViewModel = new MainViewModel(api, tokenStore, bootstrapStore, vpnConfigStore, catalog, Tunnel);

            var window = new MainWindow(ViewModel, settings, Translations);
            window.Show();

            // Auto-update: silenzioso. Una prima ricerca parte dopo qualche
            // secondo dall'avvio, poi a intervallo. Con un tunnel attivo applica
            // solo gli aggiornamenti obbligatori.
            Updates = new AppUpdateService(httpClient, settings, Logger, root,
                WindowsVpnTunnel.CurrentArchitecture());
            StartAutoUpdate();
        }

        /// <summary>Avvia il ciclo di controllo aggiornamenti in background (se configurato).</summary>
        private void StartAutoUpdate()
        {
            // Updates is assigned in OnStartup just before this call. With no feed configured, no
            // timer is created at all.
            if (!Updates!.IsConfigured)
            {
                Logger?.Info("Auto-update non configurato (updateFeedUrl assente): controllo disattivato.");
                return;
            }

            // Primo controllo pochi secondi dopo l'avvio (non rallenta l'ingresso in app).
            var startupDelay = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            // The timer stops itself first, so this startup check runs only once.
            startupDelay.Tick += async (_, _) => { startupDelay.Stop(); await RunUpdateCheckAsync().ConfigureAwait(false); };
            startupDelay.Start();

            // The periodic timer starts at the same time, so its first tick comes 6 hours after
            // launch. The 20-second check covers the period until then.
            _updateTimer = new DispatcherTimer { Interval = UpdateCheckInterval };
            _updateTimer.Tick += async (_, _) => await RunUpdateCheckAsync().ConfigureAwait(false);
            _updateTimer.Start();
        }

        /// <summary>
        /// Un ciclo: controlla → scarica → (applica). Niente in parallelo,
        /// nessuna eccezione verso l'utente, con tunnel attivo solo se obbligatorio.
        /// </summary>
        public async Task RunUpdateCheckAsync()
        {
            // A tick that arrives while a cycle is still checking or downloading returns at once.
            // The finally block clears the flag on every path, including exceptions.
            if (_updateInProgress) return;
            _updateInProgress = true;
            try
            {
                var result = await Updates!.CheckAsync().ConfigureAwait(false);
                if (!result.HasUpdate) return;

                string? installer = await Updates.DownloadAsync(result, null).ConfigureAwait(false);
                if (installer is null) return;

                // Connecting counts as busy too, so an installer never starts in the middle of
                // bringing the tunnel up.
                bool busy = Tunnel?.Status == VpnTunnelStatus.Connected
                         || Tunnel?.Status == VpnTunnelStatus.Connecting;
                // An optional update is skipped while busy, and the next tick repeats the check
                // and the download. A mandatory update installs even with the tunnel up.
                if (busy && !result.IsMandatory)
                {
                    Logger?.Info("Update pronto ma tunnel attivo: verrà installato all'uscita o al prossimo ciclo.");
                    return; // ciclo successivo
                }

                Logger?.Info($"Applico aggiornamento a v{result.AvailableVersion} (installer silenzioso, riavvio app).");
                // The app shuts down only if the launch reports success; otherwise it keeps
                // running and a later cycle tries again. Shutdown is marshalled to the dispatcher
                // because after ConfigureAwait(false) this code may be on a pool thread.
                if (Updates.LaunchInstaller(installer))
                {
                    // Chiudiamo l'app per cedere il controllo all'installer.
                    await Current.Dispatcher.InvokeAsync(() => Shutdown());
                }
            }
            catch (Exception ex)
            {
                Logger?.Warn("Ciclo aggiornamento non riuscito: " + ex.Message);
            }
            finally
            {
                _updateInProgress = false;
            }
        }

        /// <summary>Versione mostrata (da AssemblyVersion, fallback 1.0.0).</summary>
        public static string AppVersion()
        {
            Version? v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }

        /// <summary>Imposta la cultura della UI in base alla scelta (Auto = Windows).</summary>
        private static void ApplyUiCulture()
        {
            // This runs before any window exists. The default thread cultures are set too, so
            // threads created later start with the same culture.
            string code = TranslationsService.CurrentLocale();
            try
            {
                CultureInfo ci = CultureInfo.GetCultureInfo(code);
                CultureInfo.CurrentUICulture = ci;
                CultureInfo.CurrentCulture = ci;
                CultureInfo.DefaultThreadCurrentUICulture = ci;
                CultureInfo.DefaultThreadCurrentCulture = ci;
            }
            catch (CultureNotFoundException)
            {
                // lingua non disponibile a livello di sistema: resta la cultura corrente
            }
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Logging is wrapped so a logger failure cannot throw out of the handler. Handled =
            // true keeps the app running after any UI-thread exception.
            try { Logger?.Error("Eccezione non gestita nel dispatcher UI", e.Exception); } catch { }
            MessageBox.Show(Strings.Get("error_generic"), "SelveVo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            e.Handled = true;
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                // Wait bounds exit to 8 seconds; if it times out it returns false and the tunnel
                // may still be up. A fault in DisconnectAsync arrives here as an
                // AggregateException.
                Logger?.Info("== Uscita SelveVo: arresto tunnel in corso ==");
                // Best-effort con timeout: l'uscita non deve mai bloccarsi.
                Tunnel?.DisconnectAsync().Wait(TimeSpan.FromSeconds(8));
            }
            catch (Exception ex)
            {
                try { Logger?.Warn("Arresto tunnel all'uscita best-effort: " + ex.Message); } catch { }
            }
            finally
            {
                // The mutex and logger are released in finally, so they are freed whether or not
                // the disconnect succeeded; the logger goes last so the messages above can still
                // be written.
                try { _singleInstanceMutex?.Dispose(); } catch { }
                try { Logger?.Dispose(); } catch { }
            }
        }
    }
}
