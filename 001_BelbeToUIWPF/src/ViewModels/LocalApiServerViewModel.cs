/*
 * Backs the local API server dialog: it loads listen, network, job-default and API-key values from
 * the settings service, exposes them as bindable properties limited by the license tier, and
 * starts or stops the shared process host. Many setters save at once through PersistSettings,
 * which also rewrites the integration config files. Job-default edits instead restart a 300 ms
 * dispatcher timer whose tick saves and publishes the live-settings document, so a running API can
 * adopt them without a restart. A file watcher works the other way, adopting edits made by other
 * processes while _suppressLiveSync keeps them from being published back. Dispose flushes a
 * pending publish but leaves the server running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BelbeTo.Core.Services;
using BelbeTo.Core.Services.Licensing;
using BelbeTo.Core.Services.Networking;
using BelbeTo.UI.WPF.Commands;
using BelbeTo.UI.WPF.Models;
using BelbeTo.UI.WPF.Resources;
using BelbeTo.UI.WPF.Services;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;

namespace BelbeTo.UI.WPF.ViewModels
{
    /// <summary>
    /// Must be disposed when its window closes, because Dispose stops the debounce timer and the
    /// file watcher and flushes the last edits to disk.
    /// </summary>
    public sealed class LocalApiServerViewModel : BaseViewModel, IDisposable
    {
        private const int DefaultListenPort = 8787;
        /// <summary>
        /// Inclusive bounds checked by IsValidListenPort, so 0 counts as valid here, whereas
        /// BuildPreviewBaseUrl, RefreshRunningUiAsync and CopyMcpConfig require a positive parse
        /// and substitute DefaultListenPort for 0.
        /// </summary>
        private const int MinListenPort = 0;
        private const int MaxListenPort = 65535;
        /// <summary>
        /// Quiet period before a job-default edit is saved and published; each further edit inside
        /// the window restarts the countdown.
        /// </summary>
        private const int LiveSyncDebounceMilliseconds = 300;
        private readonly SettingsService _settingsService;
        private readonly BelbeTo.Core.Services.Licensing.ILicenseManager _licenseManager;
        private readonly BelbeTo.Core.Services.FormatProfileService _formatProfileService;
        private readonly AppSettings _settings;
        /// <summary>
        /// Taken from the static Shared member, so every instance of this view model drives the
        /// same host object, and disposing the dialog leaves that host and its server untouched.
        /// </summary>
        private readonly LocalApiProcessHost _host = LocalApiProcessHost.Shared;
        private string _hostName = "localhost";
        private string _bindAddress = string.Empty;
        private string _portText = DefaultListenPort.ToString();
        /// <summary>
        /// Holds one of the BindModes strings after the setter's normalisation; CreateHostSettings
        /// still substitutes Loopback for non-enterprise licenses when it builds host settings.
        /// </summary>
        private string _bindMode = "Loopback";
        private string _clientAllowlistText = string.Empty;
        private string _defaultStyleName = "Standard";
        private string _defaultDiagramContext = "TechnicalSoftware";
        private string _defaultOutputDirectory;
        private bool _defaultExportPdf;
        private bool _startWithWindows;
        private bool _requireApiKey;
        private string _apiKey = string.Empty;
        private string _statusText = "Stopped";
        private string _baseUrl = string.Empty;
        private bool _isBusy;
        private bool _disposed;
        /// <summary>
        /// Watches the live-settings file for writes from other processes; started at the end of
        /// the constructor and disposed in Dispose.
        /// </summary>
        private readonly LocalApiHostSettingsSync _settingsSync = new LocalApiHostSettingsSync();
        private DispatcherTimer? _liveSyncTimer;
        /// <summary>
        /// Starts true so that property writes made while the constructor loads settings neither
        /// start the debounce timer nor compute the restart hint; cleared once the timer exists,
        /// and raised again temporarily by ApplyLiveSettingsFromFile.
        /// </summary>
        private bool _suppressLiveSync = true;
        /// <summary>
        /// Most recent style name found in AvailableStyles; BuildHostSettingsForSync uses it in
        /// place of a typed name that matches no known style.
        /// </summary>
        private string _lastValidStyleName = "Standard";
        private string _restartRequiredText = string.Empty;
        private string _enterpriseStyleLibraryPath;
        private bool _enableOfflineStyleMirror;
        /// <summary>
        /// Records where the enterprise library path came from; it decides whether the path and
        /// mirror fields are editable and which managed-by note is shown.
        /// </summary>
        private EnterpriseStyleLibrarySource _enterpriseStyleLibrarySource;
        /// <summary>
        /// Set for the duration of TestEnterpriseAccessAsync so the test command cannot start a
        /// second, overlapping run.
        /// </summary>
        private bool _isTestingEnterpriseAccess;
        private readonly BelbeTo.Core.Services.DiagramContextProfileService _diagramProfileService;
        private string _enterpriseMirrorLastSyncedText = string.Empty;
        private string _enterpriseAccessStatusText = string.Empty;

        /// <summary>
        /// Raised by CloseCommand; the view that owns this view model handles closing the window.
        /// </summary>
        public event Action RequestClose;

        /// <summary>
        /// Construction order matters: settings are loaded and license limits applied while
        /// _suppressLiveSync is still true and the timer is null, so those initial writes never
        /// schedule a publish. Only then is the timer created, suppression cleared, the
        /// live-settings file reconciled and watched, and the running state queried.
        /// </summary>
        public LocalApiServerViewModel(SettingsService settingsService, BelbeTo.Core.Services.Licensing.ILicenseManager licenseManager, BelbeTo.Core.Services.FormatProfileService formatProfileService)
        {
            _settingsService = settingsService;
            _licenseManager = licenseManager;
            _formatProfileService = formatProfileService;
            _diagramProfileService = new BelbeTo.Core.Services.DiagramContextProfileService(_licenseManager);
            // _settings is a single mutable settings object; PersistSettings writes every field
            // back into it and saves it, so it must stay the same instance for the dialog's
            // lifetime.
            _settings = settingsService.LoadSettings();

            // RefreshAvailableStyles later clears and refills this same collection instead of
            // replacing it, so bindings to it keep working.
            AvailableStyles = new ObservableCollection<string>(_formatProfileService.GetAvailableProfiles());
            BindModes = new ObservableCollection<string> { "Loopback", "PrivateNetwork" };
            // Bind address candidates are computed once here and are not refreshed while the
            // dialog stays open.
            AvailableBindAddresses = new ObservableCollection<string>(
                PrivateNetworkAccess.GetLocalBindCandidateStrings());

            LoadFromSettings();
            // Runs after LoadFromSettings so that license limits override stored network values;
            // it also loads the enterprise style library state.
            ApplyLicenseNetworkDefaults();

            // The async Start and Stop tasks are discarded, so each command returns at its first
            // await; CanExecute predicates are re-queried when RefreshCommandStates calls
            // CommandManager.InvalidateRequerySuggested.
            StartCommand = new RelayCommand(_ => _ = StartAsync(), _ => CanStart);
            StopCommand = new RelayCommand(_ => _ = StopAsync(), _ => CanStop);
            CloseCommand = new RelayCommand(_ => RequestClose?.Invoke());
            CopyBaseUrlCommand = new RelayCommand(_ => CopyText(BaseUrl));
            CopyApiKeyCommand = new RelayCommand(_ => CopyText(ApiKeyDisplay));
            CopyMcpConfigCommand = new RelayCommand(_ => CopyMcpConfig());
            CopyPowerAppsFieldsCommand = new RelayCommand(_ => CopyPowerAppsFields());
            RegenerateApiKeyCommand = new RelayCommand(_ => RegenerateApiKey(), _ => CanEditSettings);
            ClearApiKeyCommand = new RelayCommand(_ => ClearApiKey(), _ => CanEditSettings);
            BrowseOutputDirectoryCommand = new RelayCommand(_ => BrowseOutputDirectory(), _ => CanEditJobDefaults);
            OpenHelpCommand = new RelayCommand(_ => BelbeTo.UI.WPF.Services.HelpService.OpenIntegrationGuide(null));
            BrowseEnterpriseStyleLibraryCommand = new RelayCommand(
                _ => BrowseEnterpriseStyleLibrary(),
                _ => IsEnterpriseStyleLibraryEditable);
            // Disabled while no enterprise path is set, while network editing is off, or while a
            // previous access test is still running.
            TestEnterpriseAccessCommand = new RelayCommand(
                _ => _ = TestEnterpriseAccessAsync(),
                _ => CanEditEnterpriseNetwork && !string.IsNullOrWhiteSpace(EnterpriseStyleLibraryPath) && !_isTestingEnterpriseAccess);

            // Coalesces a burst of changes (e.g. typing a custom output folder) into one publish.
            _liveSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(LiveSyncDebounceMilliseconds) };
            _liveSyncTimer.Tick += OnLiveSyncTimerTick;
            // Cleared only after the timer exists, because OnLiveSettingChanged returns early
            // while either suppression is on or the timer is null.
            _suppressLiveSync = false;

            // Start from the api-host.json that is actually live: a headless `belbeTo mcp`
            // launch (or another window) may have configured the running API more recently
            // than this dialog's own settings.json.
            ReconcileWithApiHostFile();

            // Registers the watcher callback only after reconciliation, so the dialog's own
            // publish during ReconcileWithApiHostFile happens before any watching starts.
            _settingsSync.StartWatching(OnApiHostFileChanged);
            RefreshRestartRequired();
            // Fire-and-forget query of the host; its result arrives later on the dispatcher and
            // sets StatusText and BaseUrl.
            _ = RefreshRunningUiAsync();
        }

        public ObservableCollection<string> AvailableStyles { get; }
        public ObservableCollection<string> BindModes { get; }
        public ObservableCollection<string> AvailableBindAddresses { get; }

        public ICommand StartCommand { get; }
        public ICommand StopCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand CopyBaseUrlCommand { get; }
        public ICommand CopyApiKeyCommand { get; }
        public ICommand CopyMcpConfigCommand { get; }
        public ICommand CopyPowerAppsFieldsCommand { get; }
        public ICommand RegenerateApiKeyCommand { get; }
        public ICommand ClearApiKeyCommand { get; }
        public ICommand BrowseOutputDirectoryCommand { get; }
        public ICommand OpenHelpCommand { get; }
        public ICommand BrowseEnterpriseStyleLibraryCommand { get; }
        public ICommand TestEnterpriseAccessCommand { get; }

        public string WindowTitle => Strings.LocalApiWindowTitle;
        public string HeaderTitle => Strings.LocalApiHeaderTitle;
        public string HeaderSubtitle => Strings.LocalApiHeaderSubtitle;
        public string StatusLabel => Strings.LocalApiStatusLabel;
        /// <summary>
        /// Combines label and state; the StatusText setter raises the change for this property,
        /// since it has no setter of its own.
        /// </summary>
        public string StatusLine => $"{StatusLabel} {StatusText}";
        public string LabelHostName => Strings.LocalApiLabelHostName;
        public string LabelPort => Strings.LocalApiLabelPort;
        public string LabelBindMode => Strings.LocalApiLabelBindMode;
        public string LabelBindAddress => Strings.LocalApiLabelBindAddress;
        public string LabelClientAllowlist => Strings.LocalApiLabelClientAllowlist;
        public string HintClientAllowlist => Strings.LocalApiHintClientAllowlist;
        public string LabelDefaultStyle => Strings.LocalApiLabelDefaultStyle;
        public string LabelDefaultOutputDirectory => Strings.LocalApiLabelDefaultOutputDirectory;
        public string HintOutputDirectoryEmpty => Strings.LocalApiHintOutputDirectoryEmpty;
        public string CheckDefaultExportPdf => Strings.LocalApiCheckDefaultExportPdf;
        public string CheckStartWithWindows => Strings.LocalApiCheckStartWithWindows;
        public string CheckRequireApiKey => Strings.LocalApiCheckRequireApiKey;
        public string LabelBaseUrl => Strings.LocalApiLabelBaseUrl;
        public string LabelApiKey => Strings.LocalApiLabelApiKey;
        public string ApiKeyHint => Strings.LocalApiApiKeyHint;
        public string ButtonCopyBaseUrl => Strings.LocalApiButtonCopyBaseUrl;
        public string ButtonCopyApiKey => Strings.LocalApiButtonCopyApiKey;
        public string ButtonCopyMcpConfig => Strings.LocalApiButtonCopyMcpConfig;
        public string ButtonCopyPowerApps => Strings.LocalApiButtonCopyPowerApps;
        public string ButtonRegenerateKey => Strings.LocalApiButtonRegenerateKey;
        public string ButtonClearApiKey => Strings.LocalApiButtonClearApiKey;
        public string ButtonBrowse => Strings.LocalApiButtonBrowse;
        public string ButtonStart => Strings.LocalApiButtonStart;
        public string ButtonStop => Strings.LocalApiButtonStop;
        public string ButtonClose => Strings.LocalApiButtonClose;
        public string ButtonHelp => Strings.LocalApiButtonHelp;
        public string ConnectorPackageNote => Strings.LocalApiConnectorPackageNote;
        /// <summary>
        /// Evaluated on every read from the license manager rather than cached, so a changed
        /// license shows after the next notification, such as the ones from
        /// ApplyLicenseNetworkDefaults or RefreshCommandStates.
        /// </summary>
        public bool IsEnterpriseLicense => _licenseManager.CurrentEntitlements.LicenseType == LicenseType.Enterprise;
        public string LabelEnterpriseStyleLibraryPath => Strings.LocalApiLabelEnterprisePath;
        public string EnterpriseSectionTitle => Strings.LocalApiEnterpriseSectionTitle;
        public string EnterpriseSectionHint => Strings.LocalApiEnterpriseSectionHint;
        public string CheckEnableOfflineStyleMirror => Strings.LocalApiCheckEnableOfflineMirror;
        public string ButtonTestAccess => Strings.LocalApiButtonTestAccess;
        /// <summary>
        /// The path is editable only when it comes from user settings or is not configured at all;
        /// a path from an environment variable or an installed config is read-only.
        /// </summary>
        public bool IsEnterpriseStyleLibraryEditable =>
            CanEditEnterpriseNetwork &&
            (_enterpriseStyleLibrarySource == EnterpriseStyleLibrarySource.Settings
             || _enterpriseStyleLibrarySource == EnterpriseStyleLibrarySource.None);
        /// <summary>
        /// Unlike the path, the mirror flag stays editable when the path comes from an environment
        /// variable; only an installed config locks it.
        /// </summary>
        public bool IsEnterpriseMirrorEditable =>
            CanEditEnterpriseNetwork
            && _enterpriseStyleLibrarySource != EnterpriseStyleLibrarySource.InstalledConfig;

        /// <summary>
        /// Explains why the path field is locked; empty when the path is user-controlled or unset.
        /// </summary>
        public string EnterpriseStyleLibraryManagedByItNote =>
            _enterpriseStyleLibrarySource switch
            {
                EnterpriseStyleLibrarySource.EnvironmentVariable =>
                    string.Format(Strings.LocalApiEnterpriseManagedByIt, Strings.LocalApiEnterpriseSourceEnvironmentVariable),
                EnterpriseStyleLibrarySource.InstalledConfig =>
                    string.Format(Strings.LocalApiEnterpriseManagedByIt, Strings.LocalApiEnterpriseSourceProgramData),
                _ => string.Empty,
            };

        /// <summary>
        /// Setter writes are ignored when the path is not editable. Blank input becomes null and
        /// other input is trimmed; on change the settings are saved, then
        /// ApplyEnterpriseStyleLibraryChange reloads path and source from
        /// EnterpriseStyleLibraryConfig, so the field ends up holding what that config reports
        /// after the save.
        /// </summary>
        public string EnterpriseStyleLibraryPath
        {
            get => _enterpriseStyleLibraryPath;
            set
            {
                if (!IsEnterpriseStyleLibraryEditable)
                {
                    return;
                }

                var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                if (SetProperty(ref _enterpriseStyleLibraryPath, normalized))
                {
                    PersistSettings();
                    ApplyEnterpriseStyleLibraryChange();
                }
            }
        }

        /// <summary>
        /// Same flow as the path: ignored when locked, saved on change, then caches are invalidated
        /// and the style list reloaded so the mirror setting takes effect.
        /// </summary>
        public bool EnableOfflineStyleMirror
        {
            get => _enableOfflineStyleMirror;
            set
            {
                if (!IsEnterpriseMirrorEditable)
                {
                    return;
                }

                if (SetProperty(ref _enableOfflineStyleMirror, value))
                {
                    PersistSettings();
                    ApplyEnterpriseStyleLibraryChange();
                }
            }
        }

        public string EnterpriseMirrorLastSyncedText => _enterpriseMirrorLastSyncedText;

        /// <summary>
        /// Cleared by ApplyEnterpriseStyleLibraryChange so a result from an earlier path is never
        /// shown for a new one.
        /// </summary>
        public string EnterpriseAccessStatusText
        {
            get => _enterpriseAccessStatusText;
            private set => SetProperty(ref _enterpriseAccessStatusText, value);
        }
        /// <summary>
        /// Three cases: enterprise note for enterprise licenses, otherwise the Pro note when IsPro
        /// is true, otherwise the free note.
        /// </summary>
        public string LicenseNote => !IsEnterpriseLicense
            ? (_licenseManager.IsPro
                ? Strings.LocalApiLicenseProNote
                : Strings.LocalApiLicenseFreeNote)
            : Strings.LocalApiLicenseEnterpriseNote;

        /// <summary>
        /// Non-enterprise licenses always store localhost whatever was typed; enterprise stores the
        /// value as given, untrimmed. The setter only refreshes the preview; the value is saved on
        /// the next PersistSettings.
        /// </summary>
        public string HostName
        {
            get => _hostName;
            set
            {
                var normalized = IsEnterpriseLicense ? value : "localhost";
                if (SetProperty(ref _hostName, normalized))
                {
                    UpdateBaseUrlPreview();
                }
            }
        }

        /// <summary>
        /// Null is stored as empty; neither this setter nor the allowlist setter saves or
        /// publishes, so these fields reach disk on the next PersistSettings call.
        /// </summary>
        public string BindAddress
        {
            get => _bindAddress;
            set => SetProperty(ref _bindAddress, value ?? string.Empty);
        }

        public string ClientAllowlistText
        {
            get => _clientAllowlistText;
            set => SetProperty(ref _clientAllowlistText, value ?? string.Empty);
        }

        public string PortText
        {
            get => _portText;
            set
            {
                var raw = value ?? string.Empty;
                // Intermediate text is stored without validation so typing is not interrupted:
                // blank text, text ending in '-', or text holding any character other than a digit
                // or '-' is kept as typed, e.g. "80a" stays "80a" and nothing is saved until a
                // later PersistSettings falls back to 8787.
                if (string.IsNullOrWhiteSpace(raw) ||
                    raw.EndsWith("-", StringComparison.Ordinal) ||
                    (raw.Length > 0 && !raw.All(c => char.IsDigit(c) || c == '-')))
                {
                    if (SetProperty(ref _portText, raw))
                    {
                        UpdateBaseUrlPreview();
                    }

                    return;
                }

                // Text of digits and dashes that fails parsing or the range check, e.g. "-5",
                // "8-0" or "70000", shows a warning and resets the field to 8787. The field is
                // written directly and the change raised manually, then the default is saved.
                if (!TryParseValidListenPort(raw, out var parsed))
                {
                    MessageBox.Show(
                        Strings.LocalApiInvalidPortMessage,
                        Strings.LocalApiWindowTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    _portText = DefaultListenPort.ToString();
                    OnPropertyChanged(nameof(PortText));
                    UpdateBaseUrlPreview();
                    PersistSettings();
                    return;
                }

                // Valid input is stored in canonical form, e.g. "0808" becomes "808", then the
                // preview is refreshed and the settings saved; port edits do not go through the
                // debounce timer.
                var normalized = parsed.ToString();
                if (SetProperty(ref _portText, normalized))
                {
                    UpdateBaseUrlPreview();
                    PersistSettings();
                }
                else if (!string.Equals(_portText, normalized, StringComparison.Ordinal))
                {
                    _portText = normalized;
                    OnPropertyChanged(nameof(PortText));
                    UpdateBaseUrlPreview();
                    PersistSettings();
                }
            }
        }

        /// <summary>
        /// Non-enterprise licenses always get Loopback; for enterprise, AllInterfaces is also
        /// mapped to Loopback. The value is not saved here.
        /// </summary>
        public string BindMode
        {
            get => _bindMode;
            set
            {
                var normalized = value;
                if (!IsEnterpriseLicense)
                {
                    normalized = "Loopback";
                }
                else if (string.Equals(normalized, "AllInterfaces", StringComparison.OrdinalIgnoreCase))
                {
                    normalized = "Loopback";
                }

                if (SetProperty(ref _bindMode, normalized))
                {
                    OnPropertyChanged(nameof(CanEditEnterpriseNetwork));
                }
            }
        }
        public string DefaultStyleName
        {
            get => _defaultStyleName;
            set
            {
                // _lastValidStyleName keeps the value exactly as typed when it matches, and the
                // edit is saved and published through the debounce timer rather than at once.
                if (SetProperty(ref _defaultStyleName, value))
                {
                    // Always re-derive the AI context from the current template.
                    // Never persist a stale value: a half-typed name like "De"
                    // must not poison the profile for "Default".
                    _defaultDiagramContext = ResolveAiDiagramPolicyFromTemplate(value);
                    OnPropertyChanged(nameof(DefaultDiagramContext));
                    if (IsKnownStyle(value))
                    {
                        _lastValidStyleName = value;
                    }

                    OnLiveSettingChanged();
                }
            }
        }

        /// <summary>
        /// Read-only view of the context derived from the current style; updated by the style
        /// setter, CreateHostSettings, PersistSettings and ApplyLiveSettingsFromFile.
        /// </summary>
        public string DefaultDiagramContext => _defaultDiagramContext;
        /// <summary>
        /// Null or empty is accepted as is; the setter only schedules the debounced save and
        /// publish.
        /// </summary>
        public string DefaultOutputDirectory
        {
            get => _defaultOutputDirectory;
            set
            {
                if (SetProperty(ref _defaultOutputDirectory, value))
                {
                    OnLiveSettingChanged();
                }
            }
        }

        public bool DefaultExportPdf
        {
            get => _defaultExportPdf;
            set
            {
                if (SetProperty(ref _defaultExportPdf, value))
                {
                    OnLiveSettingChanged();
                }
            }
        }

        /// <summary>
        /// Forced to false without a Pro license, so a non-Pro attempt to enable it changes
        /// nothing. On a real change the startup preference is applied with error messages, then
        /// the settings are saved at once rather than through the timer.
        /// </summary>
        public bool StartWithWindows
        {
            get => _startWithWindows;
            set
            {
                var normalized = value;
                if (!_licenseManager.IsPro)
                {
                    normalized = false;
                }
                if (!SetProperty(ref _startWithWindows, normalized))
                {
                    return;
                }

                ApplyWindowsStartupPreference(showErrors: true);
                PersistSettings();
            }
        }

        /// <summary>
        /// Debounced like the other job defaults; ClearApiKey also sets it to false.
        /// </summary>
        public bool RequireApiKey
        {
            get => _requireApiKey;
            set
            {
                if (SetProperty(ref _requireApiKey, value))
                {
                    OnLiveSettingChanged();
                }
            }
        }

        /// <summary>
        /// The code assigns four states: Stopped, Starting, Running and Error. Each change
        /// refreshes StatusLine and every command-state flag.
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            private set
            {
                if (SetProperty(ref _statusText, value))
                {
                    OnPropertyChanged(nameof(StatusLine));
                    RefreshCommandStates();
                }
            }
        }

        public string RestartRequiredText => _restartRequiredText;
        public string BaseUrl
        {
            get => _baseUrl;
            private set => SetProperty(ref _baseUrl, value);
        }

        /// <summary>
        /// Plaintext key held only in memory; it has no setter, so every code path that replaces
        /// _apiKey raises this property's change by hand.
        /// </summary>
        public string ApiKeyDisplay => _apiKey;

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    RefreshCommandStates();
                }
            }
        }

        /// <summary>
        /// Read from the host on every access; it never notifies by itself, which is why
        /// RefreshCommandStates raises its change explicitly.
        /// </summary>
        public bool IsRunning => _host.IsRunning;
        /// <summary>
        /// Settings are locked while the server runs or an operation is in progress, whereas job
        /// defaults stay editable while running because they are applied live.
        /// </summary>
        public bool CanEditSettings => !IsRunning && !IsBusy;
        public bool CanEditEnterpriseNetwork => CanEditSettings && IsEnterpriseLicense;
        public bool CanEditJobDefaults => !IsBusy;
        public bool CanEditListenPort => !IsBusy && _licenseManager.IsPro;
        /// <summary>
        /// Starting needs a Pro license, no running server and no operation in progress.
        /// </summary>
        public bool CanStart => !IsRunning && !IsBusy && _licenseManager.IsPro;
        public bool CanStop => IsRunning && !IsBusy;

        /// <summary>
        /// Asks the shared host whether a server answers for the current host and port, then
        /// applies the result on the UI thread, since ConfigureAwait(false) may resume elsewhere.
        /// Any exception only refreshes command states and leaves the status text unchanged.
        /// </summary>
        private async Task RefreshRunningUiAsync()
        {
            try
            {
                // Adopt the port only through the live-state file that matches the host this
                // dialog is attached to. Loading a profile-based default from the host status
                // file here would jump the Listen port to another install's URL.
                var port = int.TryParse(PortText, out var parsedPort) && parsedPort > 0
                    ? parsedPort
                    : DefaultListenPort;
                var running = await _host.RefreshRunningStateAsync(
                    HostName,
                    port,
                    useHttps: false,
                    true).ConfigureAwait(false);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (running)
                    {
                        StatusText = "Running";
                        // Prefers the URL the host reports for the running server and falls back
                        // to the preview built from the dialog fields.
                        BaseUrl = _host.BaseUrl ?? BuildPreviewBaseUrl();
                    }
                    else
                    {
                        StatusText = "Stopped";
                        UpdateBaseUrlPreview();
                    }

                    RefreshCommandStates();
                });
            }
            catch
            {
                await Application.Current.Dispatcher.InvokeAsync(RefreshCommandStates);
            }
        }

        /// <summary>
        /// Copies stored settings into the view model while live sync is suppressed. HostName and
        /// BindMode go through their setters for normalisation, while port, style and
        /// start-with-Windows are written to fields with manual notifications to skip their
        /// setters' side effects: warnings and saving, timer scheduling, and applying the startup
        /// preference.
        /// </summary>
        private void LoadFromSettings()
        {
            HostName = string.IsNullOrWhiteSpace(_settings.LocalApiHostName) ? "localhost" : _settings.LocalApiHostName;
            BindAddress = _settings.LocalApiBindAddress ?? string.Empty;
            // A stored port outside 0 to 65535 is replaced by 8787 in the UI only; the stored
            // value is overwritten on the next save.
            var port = _settings.LocalApiPort;
            if (!IsValidListenPort(port))
            {
                port = DefaultListenPort;
            }

            _portText = port.ToString();
            OnPropertyChanged(nameof(PortText));
            BindMode = string.IsNullOrWhiteSpace(_settings.LocalApiBindMode) ? "Loopback" : _settings.LocalApiBindMode;
            if (string.Equals(BindMode, "AllInterfaces", StringComparison.OrdinalIgnoreCase))
            {
                BindMode = "Loopback";
            }

            // Stored entries are joined one per line; ParseAllowlistLines splits them back when
            // saving or starting.
            ClientAllowlistText = _settings.LocalApiClientAllowlist == null || _settings.LocalApiClientAllowlist.Count == 0
                ? string.Empty
                : string.Join(Environment.NewLine, _settings.LocalApiClientAllowlist);
            var initialStyleName = string.IsNullOrWhiteSpace(_settings.LocalApiDefaultStyleName)
                ? "Standard"
                : _settings.LocalApiDefaultStyleName;
            _defaultStyleName = initialStyleName;
            _lastValidStyleName = initialStyleName;
            OnPropertyChanged(nameof(DefaultStyleName));
            _defaultDiagramContext = ResolveAiDiagramPolicyFromTemplate(initialStyleName);
            DefaultOutputDirectory = _settings.LocalApiDefaultOutputDirectory;
            DefaultExportPdf = _settings.LocalApiDefaultExportPdf;
            // On when either the saved flag or WindowsStartupService.IsEnabled() is true, so a
            // startup entry set outside this dialog is reflected here.
            _startWithWindows = _settings.LocalApiStartWithWindows || WindowsStartupService.IsEnabled();
            OnPropertyChanged(nameof(StartWithWindows));
            RequireApiKey = _settings.LocalApiRequireApiKey;

            if (!string.IsNullOrWhiteSpace(_settings.EncryptedLocalApiKey))
            {
                // A failed or null decryption leaves the key empty instead of null.
                _apiKey = _settingsService.DecryptApiKey(_settings.EncryptedLocalApiKey) ?? string.Empty;
            }
            else
            {
                _apiKey = string.Empty;
            }

            OnPropertyChanged(nameof(ApiKeyDisplay));
            UpdateBaseUrlPreview();
        }

        /// <summary>
        /// Writes every dialog value into the shared settings object, saves it, then rewrites the
        /// integration configs. The style name is saved as typed even when it matches no known
        /// style; only BuildHostSettingsForSync substitutes the last valid name. The diagram
        /// context is recomputed here as a side effect.
        /// </summary>
        private void PersistSettings()
        {
            _settings.LocalApiHostName = HostName;
            _settings.LocalApiBindAddress = BindAddress;
            // Text that does not parse into the valid range is saved as 8787 while the field
            // itself keeps the text.
            _settings.LocalApiPort = TryParseValidListenPort(PortText, out var portValue) ? portValue : DefaultListenPort;
            _settings.LocalApiBindMode = BindMode;
            _settings.LocalApiClientAllowlist = ParseAllowlistLines(ClientAllowlistText);
            _settings.LocalApiDefaultStyleName = DefaultStyleName;
            _defaultDiagramContext = ResolveAiDiagramPolicyFromTemplate(DefaultStyleName);
            _settings.LocalApiDefaultDiagramContext = _defaultDiagramContext;
            _settings.LocalApiDefaultOutputDirectory = DefaultOutputDirectory;
            _settings.LocalApiDefaultExportPdf = DefaultExportPdf;
            _settings.LocalApiStopOnAppExit = false;
            _settings.LocalApiStartWithWindows = StartWithWindows;
            _settings.LocalApiRequireApiKey = RequireApiKey;
            // An empty key is saved as null, which LoadFromSettings reads back as an empty key.
            _settings.EncryptedLocalApiKey = string.IsNullOrWhiteSpace(_apiKey)
                ? null
                : _settingsService.EncryptApiKey(_apiKey);
            // Enterprise values are saved only when the user controls them, so paths from an
            // environment variable or installed config are never copied into user settings.
            if (IsEnterpriseStyleLibraryEditable)
            {
                _settings.EnterpriseStyleLibraryPath = string.IsNullOrWhiteSpace(_enterpriseStyleLibraryPath)
                    ? null
                    : _enterpriseStyleLibraryPath.Trim();
            }

            if (IsEnterpriseMirrorEditable)
            {
                _settings.EnableOfflineStyleMirror = _enableOfflineStyleMirror;
            }

            _settingsService.SaveSettings(_settings);
            // Uses the validated saved port rather than the raw field text, so the config files
            // always receive a port in range.
            WriteIntegrationConfigs(HostName, _settings.LocalApiPort, useHttps: false);
        }

        /// <summary>
        /// Used for starting and for the startup registration write. Unlike the sync variant it
        /// resets an invalid port field to 8787 in the UI and passes the style name through
        /// unchanged.
        /// </summary>
        private LocalApiHostSettings BuildHostSettings()
        {
            if (!TryParseValidListenPort(PortText, out var port))
            {
                port = DefaultListenPort;
                _portText = DefaultListenPort.ToString();
                OnPropertyChanged(nameof(PortText));
            }

            return CreateHostSettings(port);
        }

        /// <summary>
        /// Settings used for the live api-host.json live-settings doc: identical except an unusable
        /// style typed in the MCP Server dialog resolves to the last usable style, so the
        /// running API never adopts a half-typed name.
        /// </summary>
        private LocalApiHostSettings BuildHostSettingsForSync()
        {
            var port = TryParseValidListenPort(PortText, out var listenPort) ? listenPort : DefaultListenPort;
            var settings = CreateHostSettings(port);
            // Only an unknown style name is replaced; a known name keeps its typed form.
            if (!IsKnownStyle(DefaultStyleName))
            {
                settings.DefaultStyleName = _lastValidStyleName;
                settings.DefaultDiagramContext = ResolveAiDiagramPolicyFromTemplate(_lastValidStyleName);
            }

            return settings;
        }

        /// <summary>
        /// Matches the trimmed name case-insensitively against the current list, e.g. " standard "
        /// matches "Standard"; blank or null names never match.
        /// </summary>
        private bool IsKnownStyle(string styleName)
        {
            return !string.IsNullOrWhiteSpace(styleName)
                   && AvailableStyles.Any(name => string.Equals(name, styleName.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Non-enterprise licenses are pinned to localhost, Loopback and an empty bind address
        /// regardless of the fields, and HTTPS is always off. Overwrite, follow-links, branding
        /// capture, batch limit and path roots are fixed values here, not user settings. The
        /// diagram context field is updated without a change notification.
        /// </summary>
        private LocalApiHostSettings CreateHostSettings(int port)
        {
            var clientAllowlist = ParseAllowlistLines(ClientAllowlistText);
            var effectiveBindMode = IsEnterpriseLicense ? BindMode : "Loopback";
            // E.g. a Pro license whose fields still show "myhost" and PrivateNetwork produces
            // settings with localhost and Loopback.
            var effectiveHostName = IsEnterpriseLicense
                ? (string.IsNullOrWhiteSpace(HostName) ? "localhost" : HostName.Trim())
                : "localhost";
            var effectiveBindAddress = IsEnterpriseLicense ? (BindAddress ?? string.Empty).Trim() : string.Empty;
            var effectiveDiagramContext = ResolveAiDiagramPolicyFromTemplate(DefaultStyleName);
            _defaultDiagramContext = effectiveDiagramContext;
            return new LocalApiHostSettings
            {
                HostName = effectiveHostName,
                BindAddress = effectiveBindAddress,
                Port = port,
                BindMode = effectiveBindMode,
                ClientAllowlist = clientAllowlist.ToArray(),
                UseHttps = false,
                ApiKey = _apiKey ?? string.Empty,
                RequireApiKey = RequireApiKey,
                DefaultStyleName = DefaultStyleName,
                DefaultDiagramContext = effectiveDiagramContext,
                DefaultOutputDirectory = DefaultOutputDirectory,
                DefaultExportPdf = DefaultExportPdf,
                DefaultOverwrite = true,
                DefaultFollowLinks = true,
                DefaultCaptureBrandingOnTrain = true,
                MaxBatchFiles = 0,
                AllowedPathRoots = Array.Empty<string>()
            };
        }
        /// <summary>
        /// Runs at construction and again at the start of StartAsync, so a license that lost
        /// enterprise rights since the dialog opened has its network fields reset before a start.
        /// </summary>
        private void ApplyLicenseNetworkDefaults()
        {
            if (!IsEnterpriseLicense)
            {
                HostName = "localhost";
                BindMode = "Loopback";
                BindAddress = string.Empty;
                ClientAllowlistText = string.Empty;
            }

            OnPropertyChanged(nameof(IsEnterpriseLicense));
            OnPropertyChanged(nameof(LicenseNote));
            OnPropertyChanged(nameof(CanEditEnterpriseNetwork));
            RefreshEnterpriseStyleLibraryState();
        }

        /// <summary>
        /// Writes the enterprise fields directly instead of through their setters, because those
        /// setters would save and re-run this refresh.
        /// </summary>
        private void RefreshEnterpriseStyleLibraryState()
        {
            var (path, source) = EnterpriseStyleLibraryConfig.GetConfiguredRootWithSource();
            _enterpriseStyleLibrarySource = source;
            _enterpriseStyleLibraryPath = path;
            _enableOfflineStyleMirror = EnterpriseStyleLibraryConfig.IsOfflineMirrorEnabled();
            OnPropertyChanged(nameof(EnterpriseStyleLibraryPath));
            OnPropertyChanged(nameof(EnableOfflineStyleMirror));
            OnPropertyChanged(nameof(IsEnterpriseStyleLibraryEditable));
            OnPropertyChanged(nameof(IsEnterpriseMirrorEditable));
            OnPropertyChanged(nameof(EnterpriseStyleLibraryManagedByItNote));
            RefreshEnterpriseMirrorLastSynced();
            CommandManager.InvalidateRequerySuggested();
        }

        private void RefreshEnterpriseMirrorLastSynced()
        {
            // No text is shown unless a path is configured and mirroring is on.
            if (string.IsNullOrWhiteSpace(_enterpriseStyleLibraryPath) || !_enableOfflineStyleMirror)
            {
                _enterpriseMirrorLastSyncedText = string.Empty;
                OnPropertyChanged(nameof(EnterpriseMirrorLastSyncedText));
                return;
            }

            // The mirror folder is a fixed location under the user's local application data; the
            // last-sync time is read from there and shown in local time.
            var mirror = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BelbeToMD",
                "EnterpriseMirror",
                "Formats");
            var lastSynced = EnterpriseStyleMirrorSync.GetLastSyncedUtc(mirror);
            _enterpriseMirrorLastSyncedText = lastSynced.HasValue
                ? string.Format(Strings.LocalApiEnterpriseMirrorLastSynced, lastSynced.Value.ToLocalTime())
                : Strings.LocalApiEnterpriseMirrorNeverSynced;
            OnPropertyChanged(nameof(EnterpriseMirrorLastSyncedText));
        }

        /// <summary>
        /// Order matters: the config cache is invalidated first so the following reads see the new
        /// path, then both profile caches are cleared before the state and style list are reloaded.
        /// </summary>
        private void ApplyEnterpriseStyleLibraryChange()
        {
            EnterpriseStyleLibraryConfig.InvalidateCache();
            _formatProfileService.ClearCache();
            _diagramProfileService.ClearCache();
            EnterpriseAccessStatusText = string.Empty;
            RefreshEnterpriseStyleLibraryState();
            RefreshAvailableStyles();
        }

        /// <summary>
        /// Refills the same collection in place; a typed style that is no longer listed stays in
        /// the field, but IsKnownStyle then fails for it and live sync falls back to
        /// _lastValidStyleName.
        /// </summary>
        private void RefreshAvailableStyles()
        {
            var styles = _formatProfileService.GetAvailableProfiles();
            AvailableStyles.Clear();
            foreach (var style in styles)
            {
                AvailableStyles.Add(style);
            }
        }

        private void BrowseEnterpriseStyleLibrary()
        {
            var dialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog
            {
                Description = LabelEnterpriseStyleLibraryPath,
                UseDescriptionForTitle = true
            };

            // Only a confirmed selection is assigned, and it goes through the path setter, so a
            // locked path still ignores it.
            if (dialog.ShowDialog() == true)
            {
                EnterpriseStyleLibraryPath = dialog.SelectedPath;
            }
        }

        private async Task TestEnterpriseAccessAsync()
        {
            var path = EnterpriseStyleLibraryPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                EnterpriseAccessStatusText = Strings.LocalApiEnterpriseAccessNotConfigured;
                return;
            }

            // Set on the UI thread before the check runs, so the command is disabled before the
            // background work begins.
            _isTestingEnterpriseAccess = true;
            RefreshCommandStates();

            try
            {
                // The share check runs on the thread pool so a slow or unreachable network path
                // does not freeze the dialog; any status outside the three known ones is shown as
                // not configured.
                var status = await Task.Run(() => EnterpriseShareAccess.TestAccess(path, "Formats")).ConfigureAwait(false);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    EnterpriseAccessStatusText = status switch
                    {
                        EnterpriseStyleAccessStatus.ReadWrite => Strings.LocalApiEnterpriseAccessReadWrite,
                        EnterpriseStyleAccessStatus.ReadOnly => Strings.LocalApiEnterpriseAccessReadOnly,
                        EnterpriseStyleAccessStatus.Unreachable => Strings.LocalApiEnterpriseAccessUnreachable,
                        _ => Strings.LocalApiEnterpriseAccessNotConfigured,
                    };
                });
            }
            finally
            {
                // The flag is cleared in finally, even when the check throws, so the command
                // becomes usable again.
                _isTestingEnterpriseAccess = false;
                await Application.Current.Dispatcher.InvokeAsync(RefreshCommandStates);
            }
        }

        /// <summary>
        /// Checks run in order: Pro license, license network limits, port validity, then for
        /// enterprise PrivateNetwork the allowlist and bind address; any failure shows a message
        /// and returns before IsBusy is set. After a successful start the UI adopts the port and
        /// key the host used, saves, publishes, writes configs and applies the startup preference.
        /// </summary>
        private async Task StartAsync()
        {
            if (!_licenseManager.IsPro)
            {
                MessageBox.Show(
                    Strings.LocalApiLicenseFreeNote,
                    Strings.LocalApiWindowTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            ApplyLicenseNetworkDefaults();
            // An invalid port aborts the start, resets the field to 8787 and saves, so a second
            // click starts on the default port.
            if (!TryParseValidListenPort(PortText, out _))
            {
                MessageBox.Show(
                    Strings.LocalApiInvalidPortMessage,
                    Strings.LocalApiWindowTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                _portText = DefaultListenPort.ToString();
                OnPropertyChanged(nameof(PortText));
                UpdateBaseUrlPreview();
                PersistSettings();
                return;
            }

            if (IsEnterpriseLicense && string.Equals(BindMode, "PrivateNetwork", StringComparison.OrdinalIgnoreCase))
            {
                // The allowlist must parse and contain at least one entry; a parser error message
                // is preferred over the generic one.
                if (!PrivateNetworkAccess.TryParseAllowlist(
                        ParseAllowlistLines(ClientAllowlistText),
                        out var cleanedAllowlist,
                        out var allowlistError)
                    || cleanedAllowlist.Count == 0)
                {
                    MessageBox.Show(
                        allowlistError ?? "Enterprise PrivateNetwork mode requires a non-empty private client allowlist.",
                        Strings.LocalApiWindowTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The cleaned entries replace the typed text, so the UI shows exactly the list the
                // host will use.
                ClientAllowlistText = string.Join(Environment.NewLine, cleanedAllowlist);

                // When no bind address is entered, the host name is validated as the bind target
                // instead.
                var bindValidation = PrivateNetworkAccess.ValidateBindHost(
                    string.IsNullOrWhiteSpace(BindAddress) ? HostName : BindAddress,
                    requireLocalInterface: true);

                if (!bindValidation.Success)
                {
                    MessageBox.Show(
                        bindValidation.Message ?? "Invalid private bind address.",
                        Strings.LocalApiWindowTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            IsBusy = true;
            StatusText = "Starting";
            RefreshCommandStates();

            var startOk = false;
            try
            {
                PersistSettings();
                var settings = BuildHostSettings();
                var ok = await _host.StartAsync(settings).ConfigureAwait(false);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (!ok)
                    {
                        StatusText = "Error";
                        return;
                    }

                    // Goes through the PortText setter; settings.Port is already valid, so this
                    // only normalises the text and saves.
                    PortText = settings.Port.ToString();
                    _apiKey = settings.ApiKey;
                    BaseUrl = _host.BaseUrl ?? IntegrationConfigWriter.BuildBaseUrl(settings.HostName, settings.Port, settings.UseHttps);
                    OnPropertyChanged(nameof(ApiKeyDisplay));
                    PersistSettings();
                    PublishLiveSettings();
                    WriteIntegrationConfigs(settings.HostName, settings.Port, settings.UseHttps);
                    ApplyWindowsStartupPreference(showErrors: false);
                    StatusText = "Running";
                    startOk = true;
                });

                // The failure message is shown in a separate dispatcher call after the status has
                // already been set to Error.
                if (!ok)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        MessageBox.Show(
                            _host.LastError ?? "Failed to start local API.",
                            Strings.LocalApiWindowTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    });
                }
            }
            finally
            {
                // IsBusy is cleared in finally, so the commands unlock even when starting throws.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsBusy = false;
                    RefreshCommandStates();
                });
            }

            // The success message is shown only after IsBusy is cleared, so the dialog's commands
            // are already usable behind it.
            if (startOk)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    MessageBox.Show(
                        $"MCP server started successfully.\n\n" +
                        $"Status: Running\n" +
                        $"Base URL: {BaseUrl}\n\n" +
                        "The toolbar robot icon stays green while the server is running. " +
                        "Closing this window does not stop the server — use Stop.",
                        Strings.LocalApiWindowTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                });
            }
        }

        /// <summary>
        /// Stopping counts as successful only when the host reports the stop and a fresh query
        /// through RefreshRunningUiAsync no longer finds a running server.
        /// </summary>
        private async Task StopAsync()
        {
            IsBusy = true;
            RefreshCommandStates();
            var stopped = false;
            try
            {
                stopped = await _host.StopAsync().ConfigureAwait(false);
                await RefreshRunningUiAsync().ConfigureAwait(false);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (stopped && !IsRunning)
                    {
                        StatusText = "Stopped";
                        UpdateBaseUrlPreview();
                        MessageBox.Show(
                            "MCP server stopped.\n\n" +
                            "The BelbeTo.Api process has been ended. AI client MCP tools will fail until you Start again.",
                            Strings.LocalApiWindowTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        // A server still answering keeps the Running state; otherwise the state
                        // becomes Error.
                        StatusText = IsRunning ? "Running" : "Error";
                        MessageBox.Show(
                            "Stop was requested, but BelbeTo.Api appears to still be running.\n\n" +
                            (_host.LastError ?? "Close any locked installer/build that may be holding the process, then try Stop again or end BelbeTo.Api.exe in Task Manager.") +
                            "\n\nNote: Warp may still show BelbeTo.Mcp.exe while the agent host is open; Stop only ends the API host process.",
                            Strings.LocalApiWindowTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                });
            }
            finally
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsBusy = false;
                    RefreshCommandStates();
                });
            }
        }

        /// <summary>
        /// The new key is the Base64 form of a new GUID's 16 bytes, a 24-character string ending in
        /// "==". Only available while stopped, so a running server keeps its old key until the next
        /// start.
        /// </summary>
        private void RegenerateApiKey()
        {
            _apiKey = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            OnPropertyChanged(nameof(ApiKeyDisplay));
            PersistSettings();
            // Parses the raw field without range or sign checks, unlike PersistSettings, which has
            // already written the configs with the validated port.
            var port = int.TryParse(PortText, out var parsedPort)
                ? parsedPort
                : DefaultListenPort;
            WriteIntegrationConfigs(HostName, port, useHttps: false);
        }

        private void ClearApiKey()
        {
            _apiKey = string.Empty;
            // Also turns off the key requirement, which schedules a debounced publish on top of
            // the immediate save below.
            RequireApiKey = false;
            OnPropertyChanged(nameof(ApiKeyDisplay));
            PersistSettings();
        }

        private void BrowseOutputDirectory()
        {
            var dialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog
            {
                Description = Strings.LocalApiLabelDefaultOutputDirectory,
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog() == true)
            {
                // Goes through the setter, so the chosen folder is saved and published after the
                // debounce delay.
                DefaultOutputDirectory = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Rewrites the config files first, then copies the HTTP MCP config when that file exists
        /// and the stdio config otherwise.
        /// </summary>
        private void CopyMcpConfig()
        {
            var port = int.TryParse(PortText, out var parsedPort) && parsedPort > 0 ? parsedPort : DefaultListenPort;
            var paths = WriteIntegrationConfigs(HostName, port, useHttps: false);
            var mcpConfigJson = System.IO.File.Exists(paths.UserMcpHttpConfigPath)
                ? System.IO.File.ReadAllText(paths.UserMcpHttpConfigPath)
                : System.IO.File.ReadAllText(paths.UserMcpConfigPath);
            CopyText(mcpConfigJson);

            MessageBox.Show(
                $"HTTP MCP config copied to clipboard.\n\n" +
                $"HTTP (Warp, Cursor, VS Code, Claude Code, Codex, Antigravity):\n{paths.UserMcpHttpConfigPath}\n" +
                $"Endpoint: {paths.McpHttpUrl}\n\n" +
                $"Stdio (Claude Desktop, Cline, Windsurf, Gemini, VS Copilot, …):\n{paths.UserMcpConfigPath}\n\n" +
                $"REST base: {paths.BaseUrl}\n\n" +
                "Start the API first, then paste the clipboard JSON into Warp MCP (URL server).",
                Strings.LocalApiWindowTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Copies a plain-text block of connection fields, including the plaintext API key when one
        /// is set, and rewrites the connection config for the same host and port.
        /// </summary>
        private void CopyPowerAppsFields()
        {
            var port = int.TryParse(PortText, out var parsedPort) && parsedPort > 0 ? parsedPort : DefaultListenPort;
            // Keep the connector target consistent with the saved config: a blank Host field means localhost.
            var effectiveHost = string.IsNullOrWhiteSpace(HostName) ? "localhost" : HostName.Trim();
            var paths = WriteIntegrationConfigs(effectiveHost, port, useHttps: false);
            CopyText(
                $"Host: {effectiveHost}{Environment.NewLine}" +
                $"Port: {port}{Environment.NewLine}" +
                $"Scheme: http{Environment.NewLine}" +
                $"Base URL: /{Environment.NewLine}" +
                $"API key required: {RequireApiKey}{Environment.NewLine}" +
                $"API key header: X-Api-Key (optional unless required){Environment.NewLine}" +
                $"API key value: {(string.IsNullOrWhiteSpace(_apiKey) ? "(none)" : _apiKey)}{Environment.NewLine}" +
                $"OpenAPI (install): PowerAppsConnector\\apiDefinition.swagger.json{Environment.NewLine}" +
                $"OpenAPI (updated host): %LOCALAPPDATA%\\BelbeToMD\\PowerAppsConnector\\apiDefinition.swagger.json{Environment.NewLine}" +
                $"Connection JSON: {paths.UserPowerAppsConnectionPath}{Environment.NewLine}" +
                $"Gateway: must reach {effectiveHost}:{port}");

            MessageBox.Show(
                $"Power Apps connection values copied and saved to:\n{paths.UserPowerAppsConnectionPath}",
                Strings.LocalApiWindowTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Best-effort: any exception from writing the configs is swallowed and a result built from
        /// the writer's static paths and locally computed URLs is returned, so callers can still
        /// show paths and a base URL.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Best-effort integration config write; UI continues with fallback paths.")]
        private IntegrationConfigWriteResult WriteIntegrationConfigs(string hostName, int port, bool useHttps)
        {
            try
            {
                return IntegrationConfigWriter.WriteAll(hostName, port, _apiKey, useHttps);
            }
            catch (Exception)
            {
                var fallbackBase = IntegrationConfigWriter.BuildBaseUrl(hostName, port, useHttps);
                return new IntegrationConfigWriteResult(
                    IntegrationConfigWriter.UserMcpConfigPath,
                    IntegrationConfigWriter.UserMcpHttpConfigPath,
                    IntegrationConfigWriter.UserPowerAppsConnectionPath,
                    null,
                    null,
                    null,
                    fallbackBase,
                    IntegrationConfigWriter.BuildMcpHttpUrl(fallbackBase));
            }
        }

        /// <summary>
        /// While running, BaseUrl keeps the host's actual URL; only a stopped server shows the
        /// preview. The restart hint is always re-evaluated.
        /// </summary>
        private void UpdateBaseUrlPreview()
        {
            if (!IsRunning)
            {
                BaseUrl = BuildPreviewBaseUrl();
            }

            RefreshRestartRequired();
        }

        /// <summary>
        /// E.g. host " box " and port text "abc" give a URL for "box" on 8787; a blank host becomes
        /// localhost.
        /// </summary>
        private string BuildPreviewBaseUrl()
        {
            var host = string.IsNullOrWhiteSpace(HostName) ? "localhost" : HostName.Trim();
            var port = int.TryParse(PortText, out var parsed) && parsed > 0 ? parsed : DefaultListenPort;
            return IntegrationConfigWriter.BuildBaseUrl(host, port, useHttps: false);
        }

        /// <summary>
        /// Blank text is not copied, so copying an empty key leaves the clipboard unchanged.
        /// </summary>
        private static void CopyText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            Clipboard.SetText(text);
        }

        /// <summary>
        /// The derived flags do not notify by themselves, so every state change funnels through
        /// here to raise them all and re-query command availability.
        /// </summary>
        private void RefreshCommandStates()
        {
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(CanEditSettings));
            OnPropertyChanged(nameof(CanEditEnterpriseNetwork));
            OnPropertyChanged(nameof(CanEditJobDefaults));
            OnPropertyChanged(nameof(CanEditListenPort));
            OnPropertyChanged(nameof(IsEnterpriseLicense));
            OnPropertyChanged(nameof(CanStart));
            OnPropertyChanged(nameof(CanStop));
            OnPropertyChanged(nameof(IsEnterpriseStyleLibraryEditable));
            OnPropertyChanged(nameof(IsEnterpriseMirrorEditable));
            RefreshRestartRequired();
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnLiveSettingChanged()
        {
            if (_suppressLiveSync || _liveSyncTimer == null)
            {
                return;
            }

            // Debounce: a burst of changes (e.g. typing a path) becomes one publish.
            _liveSyncTimer.Stop();
            _liveSyncTimer.Start();
        }

        /// <summary>
        /// The timer is stopped so it fires once per burst; saving comes before publishing so both
        /// files carry the same values.
        /// </summary>
        private void OnLiveSyncTimerTick(object? sender, EventArgs e)
        {
            _liveSyncTimer?.Stop();
            PersistSettings();
            PublishLiveSettings();
        }

        /// <summary>
        /// Errors are logged and not shown; the info log is written only when the publish call
        /// reports success, while the restart hint is refreshed either way.
        /// </summary>
        private void PublishLiveSettings()
        {
            try
            {
                var settings = BuildHostSettingsForSync();
                if (LocalApiHostSettingsSync.PublishLiveSettings(settings))
                {
                    LoggingService.Instance.Info(
                        $"MCP Server Interface published live settings to api-host.json (style '{settings.DefaultStyleName}', " +
                        $"output '{settings.DefaultOutputDirectory ?? "(beside input)"}', PDF {settings.DefaultExportPdf}). " +
                        "A running API applies them without a restart.");
                }

                RefreshRestartRequired();
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("Could not publish live API settings to api-host.json.", ex);
            }
        }

        /// <summary>
        /// Reads api-host.json and adopts its live settings when that file is newer than this
        /// dialog's own settings.json — e.g. a headless <c>belbeTo mcp</c> launch changed
        /// the running API's defaults after the MCP window opened. When the two agree, or the
        /// dialog's copy wins, the dialog's values are re-published instead.
        /// </summary>
        private void ReconcileWithApiHostFile()
        {
            try
            {
                // When the live file cannot be read, or is not newer than the dialog's settings
                // file, the dialog's own values are published instead.
                if (LocalApiHostSettingsSync.TryReadLiveSettings(out var file)
                    && file != null
                    && LocalApiHostSettingsSync.IsNewerThan(_settingsService.GetSettingsFilePath()))
                {
                    ApplyLiveSettingsFromFile(file, "dialog opened");
                    return;
                }

                PublishLiveSettings();
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("Could not reconcile the dialog with api-host.json.", ex);
            }
        }

        /// <summary>
        /// Another process (another BelbeTo window or a headless <c>belbeTo mcp</c> launch)
        /// changed api-host.json while the dialog is open. Pick up its settings without writing
        /// anything back, so the two processes cannot ping-pong.
        /// </summary>
        private void OnApiHostFileChanged()
        {
            // The watcher callback may run off the UI thread, so properties are touched only
            // inside the dispatcher call; with no application there is nothing to update.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            dispatcher.InvokeAsync(() =>
            {
                // Also skips callbacks that arrive after Dispose has set _disposed.
                if (_disposed || (_liveSyncTimer?.IsEnabled ?? false))
                {
                    // A local edit is pending; the next publish will reconcile both sides.
                    return;
                }

                if (LocalApiHostSettingsSync.TryReadLiveSettings(out var file) && file != null)
                {
                    ApplyLiveSettingsFromFile(file, "api-host.json changed");
                }

                RefreshRestartRequired();
            });
        }

        /// <summary>
        /// Adopts api-host.json's live defaults into the dialog and persists them. Only settings
        /// that changed are applied, with live publishing suppressed so the file is never
        /// rewritten in response to its own observer.
        /// </summary>
        private bool ApplyLiveSettingsFromFile(LocalApiLiveSettings values, string reason)
        {
            var changed = false;
            var previousSuppress = _suppressLiveSync;
            _suppressLiveSync = true;
            try
            {
                // A blank style in the file is ignored and the comparison ignores case, so
                // "standard" does not replace "Standard". The file's diagram context is used when
                // present; otherwise it is derived from the style.
                if (!string.IsNullOrWhiteSpace(values.DefaultStyleName) &&
                    !string.Equals(_defaultStyleName, values.DefaultStyleName, StringComparison.OrdinalIgnoreCase))
                {
                    _defaultStyleName = values.DefaultStyleName;
                    _lastValidStyleName = values.DefaultStyleName;
                    _defaultDiagramContext = string.IsNullOrWhiteSpace(values.DefaultDiagramContext)
                        ? ResolveAiDiagramPolicyFromTemplate(values.DefaultStyleName)
                        : values.DefaultDiagramContext;
                    OnPropertyChanged(nameof(DefaultStyleName));
                    OnPropertyChanged(nameof(DefaultDiagramContext));
                    changed = true;
                }

                // Null and empty count as the same folder, and case is ignored, so only a real
                // change of path is adopted.
                if (!string.Equals(
                        DefaultOutputDirectory ?? string.Empty,
                        values.DefaultOutputDirectory ?? string.Empty,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Goes through the setter, whose OnLiveSettingChanged returns early while
                    // suppression is on, so no publish is scheduled.
                    DefaultOutputDirectory = values.DefaultOutputDirectory;
                    changed = true;
                }

                // The PDF flag is adopted only when the file carries a value for it.
                if (values.DefaultExportPdf.HasValue && DefaultExportPdf != values.DefaultExportPdf.Value)
                {
                    DefaultExportPdf = values.DefaultExportPdf.Value;
                    changed = true;
                }

                if (changed)
                {
                    PersistSettings();
                }
            }
            finally
            {
                // Restores the previous value instead of forcing false, so a call made during
                // construction leaves suppression on.
                _suppressLiveSync = previousSuppress;
            }

            if (changed)
            {
                LoggingService.Instance.Info(
                    $"MCP Server Interface adopted live settings from api-host.json ({reason}): " +
                    $"style '{_defaultStyleName}'.");
            }

            return changed;
        }

        /// <summary>
        /// Shows the hint only while a server runs and its startup settings differ from what the
        /// dialog would publish; the property change is raised only when the text actually changes.
        /// </summary>
        private void RefreshRestartRequired()
        {
            // Suppressed while live sync is suppressed.
            if (_suppressLiveSync)
            {
                return;
            }

            var hint = string.Empty;
            try
            {
                if (IsRunning && LocalApiHostSettingsSync.StartupSettingsDiffer(BuildHostSettingsForSync()))
                {
                    hint = Strings.LocalApiRestartRequiredHint;
                }
            }
            catch (Exception ex)
            {
                // An evaluation error is logged as a warning and the hint is left empty.
                LoggingService.Instance.Warn("Could not evaluate the restart-required hint: " + ex.Message);
            }

            if (!string.Equals(_restartRequiredText, hint, StringComparison.Ordinal))
            {
                _restartRequiredText = hint;
                OnPropertyChanged(nameof(RestartRequiredText));
            }
        }

        /// <summary>
        /// When enabling, the host settings file is written first so a launch at sign-in has
        /// current settings; errors are shown only when showErrors is true, which StartAsync passes
        /// as false.
        /// </summary>
        private void ApplyWindowsStartupPreference(bool showErrors)
        {
            if (StartWithWindows)
            {
                try
                {
                    LocalApiProcessHost.WriteApiHostJson(BuildHostSettings());
                }
                catch
                {
                    // Preference write is best-effort; shortcut still launches BelbeToMD.
                }
            }

            WindowsStartupService.ApplyPreference(StartWithWindows, out var error);
            if (showErrors && !string.IsNullOrWhiteSpace(error))
            {
                MessageBox.Show(
                    $"Could not update Windows startup setting.\n\n{error}",
                    Strings.LocalApiWindowTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Calling it again does nothing. The pending state is read before stopping the timer,
        /// because stopping clears IsEnabled. The watcher is disposed before saving and publishing,
        /// and _disposed is already set, so queued file-change callbacks return early.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            var publishPending = _liveSyncTimer?.IsEnabled ?? false;
            _liveSyncTimer?.Stop();
            _settingsSync.Dispose();
            PersistSettings();
            if (publishPending)
            {
                PublishLiveSettings();
            }
            // Intentionally do not stop server here; server lifecycle is app-level.
        }

        private static bool IsValidListenPort(int port)
        {
            // Both bounds are inclusive, e.g. 0 and 65535 pass while -1 and 65536 fail.
            return port >= MinListenPort && port <= MaxListenPort;
        }

        /// <summary>
        /// Trims before parsing and leaves port at 8787 on every failure, e.g. " 8080 " gives true
        /// and 8080, while "70000" gives false and 8787.
        /// </summary>
        private static bool TryParseValidListenPort(string? text, out int port)
        {
            port = DefaultListenPort;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (!int.TryParse(text.Trim(), out var parsed))
            {
                return false;
            }

            if (!IsValidListenPort(parsed))
            {
                return false;
            }

            port = parsed;
            return true;
        }
        /// <summary>
        /// Splits on line breaks, commas and semicolons, trims entries and keeps the first of any
        /// case-insensitive duplicate, e.g. "alpha, alpha;beta\r\nBETA" gives alpha and beta. Blank
        /// text gives an empty list, never null.
        /// </summary>
        private static List<string> ParseAllowlistLines(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new List<string>();
            }

            return text
                .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns General for a blank name, a missing service, a profile without a context name,
        /// or any load failure; otherwise the profile's context name trimmed.
        /// </summary>
        private string ResolveAiDiagramPolicyFromTemplate(string templateStyleName)
        {
            if (string.IsNullOrWhiteSpace(templateStyleName) || _formatProfileService == null)
            {
                return "General";
            }

            try
            {
                var profile = _formatProfileService.LoadProfile(templateStyleName);
                return string.IsNullOrWhiteSpace(profile.AiDiagramContextProfileName)
                    ? "General"
                    : profile.AiDiagramContextProfileName.Trim();
            }
            catch
            {
                return "General";
            }
        }
    }
}
