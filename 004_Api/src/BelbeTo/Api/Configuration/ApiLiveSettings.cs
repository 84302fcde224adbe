using BelbeTo.Api.Services;
using BelbeTo.Core.Services.Networking;
using System.Text.Json;

namespace BelbeTo.Api.Configuration;

/// <summary>
/// The values a settings-file save may change while the API is running.
/// Immutable: readers pin one <see cref="ApiLiveSettingsSnapshot"/> for the
/// whole request, so a concurrent save swaps in a new instance instead of
/// mutating this one.
/// </summary>
public sealed record ApiLiveSettingsSnapshot
{
    private const string FallbackStyleName = "Standard";
    private const string FallbackDiagramContext = "General";

    public ApiLiveSettingsSnapshot()
    {
        DefaultStyleName = FallbackStyleName;
        DefaultDiagramContext = FallbackDiagramContext;
        DefaultOverwrite = true;
        DefaultFollowLinks = true;
        DefaultCaptureBrandingOnTrain = true;
        ApiKey = string.Empty;
        ClientAllowlist = [];
    }

    /// <summary>
    /// The store's generation. 1 is the load at startup; every successful
    /// settings-file reload that changed a value bumps it by one.
    /// </summary>
    public long Version { get; init; }

    /// <summary>When this generation was loaded.</summary>
    public DateTime LoadedAtUtc { get; init; }

    /// <summary>Default style name for new jobs (catalog-normalized).</summary>
    public string DefaultStyleName { get; init; }

    /// <summary>Diagram context paired with the default style.</summary>
    public string DefaultDiagramContext { get; init; }

    /// <summary>Default output directory for new jobs; null when none is set.</summary>
    public string? DefaultOutputDirectory { get; init; }

    /// <summary>Default for the export-PDF toggle.</summary>
    public bool DefaultExportPdf { get; init; }

    /// <summary>Default overwrite flag for new jobs.</summary>
    public bool DefaultOverwrite { get; init; }

    /// <summary>Default follow-links flag for new jobs.</summary>
    public bool DefaultFollowLinks { get; init; }

    /// <summary>Default capture-branding flag for new jobs.</summary>
    public bool DefaultCaptureBrandingOnTrain { get; init; }

    /// <summary>Whether an API key is required.</summary>
    public bool RequireApiKey { get; init; }

    /// <summary>The configured API key; empty means unset.</summary>
    public string ApiKey { get; init; }

    /// <summary>
    /// Enterprise client allowlist entries, empty for the community build.
    /// A reload below the PrivateNetwork floor never lands here (it is
    /// rejected whole).
    /// </summary>
    public IReadOnlyList<string> ClientAllowlist { get; init; }

    /// <summary>Maximum source files one batch job may carry; never negative.</summary>
    public int MaxBatchFiles { get; init; }

    /// <summary>Builds generation <paramref name="version"/> from startup options.</summary>
    public static ApiLiveSettingsSnapshot FromOptions(ApiHostOptions options, long version, DateTime loadedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(options);

        return new ApiLiveSettingsSnapshot
        {
            Version = version,
            LoadedAtUtc = loadedAtUtc,
            DefaultStyleName = string.IsNullOrWhiteSpace(options.DefaultStyleName) ? FallbackStyleName : options.DefaultStyleName.Trim(),
            DefaultDiagramContext = string.IsNullOrWhiteSpace(options.DefaultDiagramContext) ? FallbackDiagramContext : options.DefaultDiagramContext.Trim(),
            DefaultOutputDirectory = string.IsNullOrWhiteSpace(options.DefaultOutputDirectory) ? null : options.DefaultOutputDirectory,
            DefaultExportPdf = options.DefaultExportPdf,
            DefaultOverwrite = options.DefaultOverwrite,
            DefaultFollowLinks = options.DefaultFollowLinks,
            DefaultCaptureBrandingOnTrain = options.DefaultCaptureBrandingOnTrain,
            RequireApiKey = options.RequireApiKey,
            ApiKey = options.ApiKey ?? string.Empty,
            ClientAllowlist = (options.ClientAllowlist ?? []).ToArray(),
            MaxBatchFiles = Math.Max(0, options.MaxBatchFiles)
        };
    }

    /// <summary>
    /// True when every live value matches <paramref name="other"/> (ignoring
    /// version and load time), which lets a reload that changed nothing skip
    /// the version bump and the change log.
    /// </summary>
    public bool HasSameValues(ApiLiveSettingsSnapshot other)
    {
        if (other is null)
        {
            return false;
        }

        return string.Equals(DefaultStyleName, other.DefaultStyleName, StringComparison.Ordinal)
            && string.Equals(DefaultDiagramContext, other.DefaultDiagramContext, StringComparison.Ordinal)
            && string.Equals(DefaultOutputDirectory ?? string.Empty, other.DefaultOutputDirectory ?? string.Empty, StringComparison.Ordinal)
            && DefaultExportPdf == other.DefaultExportPdf
            && DefaultOverwrite == other.DefaultOverwrite
            && DefaultFollowLinks == other.DefaultFollowLinks
            && DefaultCaptureBrandingOnTrain == other.DefaultCaptureBrandingOnTrain
            && RequireApiKey == other.RequireApiKey
            && string.Equals(ApiKey, other.ApiKey, StringComparison.Ordinal)
            && MaxBatchFiles == other.MaxBatchFiles
            && ClientAllowlist.SequenceEqual(other.ClientAllowlist, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Names the fields that differ from <paramref name="previous"/> for the change log.</summary>
    public IReadOnlyList<string> DescribeChangesFrom(ApiLiveSettingsSnapshot previous)
    {
        ArgumentNullException.ThrowIfNull(previous);

        var changes = new List<string>();
        AddIfChanged(changes, "DefaultStyleName", previous.DefaultStyleName, DefaultStyleName);
        AddIfChanged(changes, "DefaultDiagramContext", previous.DefaultDiagramContext, DefaultDiagramContext);
        AddIfChanged(changes, "DefaultOutputDirectory", previous.DefaultOutputDirectory ?? string.Empty, DefaultOutputDirectory ?? string.Empty);
        AddIfChanged(changes, "DefaultExportPdf", previous.DefaultExportPdf, DefaultExportPdf);
        AddIfChanged(changes, "DefaultOverwrite", previous.DefaultOverwrite, DefaultOverwrite);
        AddIfChanged(changes, "DefaultFollowLinks", previous.DefaultFollowLinks, DefaultFollowLinks);
        AddIfChanged(changes, "DefaultCaptureBrandingOnTrain", previous.DefaultCaptureBrandingOnTrain, DefaultCaptureBrandingOnTrain);
        AddIfChanged(changes, "RequireApiKey", previous.RequireApiKey, RequireApiKey);
        AddIfChanged(changes, "MaxBatchFiles", previous.MaxBatchFiles, MaxBatchFiles);
        // The key's value is never put in the change log; only the fact that it changed is
        // recorded.
        if (!string.Equals(previous.ApiKey, ApiKey, StringComparison.Ordinal))
        {
            changes.Add("ApiKey changed");
        }

        if (!previous.ClientAllowlist.SequenceEqual(ClientAllowlist, StringComparer.OrdinalIgnoreCase))
        {
            // Only the entry counts are logged. For example, a swap of one entry for another shows
            // as "3 -> 3 entries".
            changes.Add($"ClientAllowlist {previous.ClientAllowlist.Count} -> {ClientAllowlist.Count} entries");
        }

        return changes;
    }

    private static void AddIfChanged<T>(List<string> changes, string name, T previous, T current)
    {
        if (!EqualityComparer<T>.Default.Equals(previous, current))
        {
            changes.Add($"{name} '{previous}' -> '{current}'");
        }
    }
}

/// <summary>
/// Hot-reloadable settings behind <see cref="ApiHostOptions"/>. Startup
/// values are the first snapshot; watching the settings file swaps in new
/// snapshots after a debounced reload. Readers call <see cref="Current"/>
/// once per request and carry that snapshot through the whole handler, so
/// an in-flight job never changes config mid-flight.
/// </summary>
public interface IApiLiveSettings
{
    /// <summary>The active snapshot; cheap to read, always non-null.</summary>
    ApiLiveSettingsSnapshot Current { get; }

    /// <summary>Absolute path of the settings file the watcher reads.</summary>
    string SettingsFilePath { get; }

    /// <summary>
    /// Re-reads and re-validates the settings file now. Only the live
    /// settings are applied; other keys in the same file are ignored.
    /// Returns true when a new snapshot (and version) was published.
    /// </summary>
    bool TryReload(string reason);
}

/// <summary>
/// Watches the settings file and swaps in a new snapshot per real change.
/// </summary>
/// <remarks>
/// A save applies DefaultStyleName (+ DefaultDiagramContext) when it names a
/// real catalog style, DefaultOutputDirectory, the per-command switch
/// defaults (DefaultExportPdf, DefaultOverwrite, DefaultFollowLinks,
/// DefaultCaptureBrandingOnTrain), RequireApiKey/ApiKey, MaxBatchFiles, and
/// the enterprise ClientAllowlist when it still meets the PrivateNetwork
/// floor. All other keys are not re-applied. Reloads are serialized under a
/// gate and published as one new snapshot, so a reader sees either the old
/// or the new snapshot intact, never a partial one.
/// </remarks>
public sealed class ApiLiveSettingsProvider : IApiLiveSettings, IDisposable
{
    private const string LogSource = "BelbeTo.Api.Settings";

    /// <summary>
    /// Quiet period that collapses a burst of file events, such as a
    /// temp-then-rename save, into one reload.
    /// </summary>
    private const int DebounceMilliseconds = 250;

    /// <summary>Version of the generation loaded at startup.</summary>
    private const long InitialVersion = 1;

    private const string DefaultOutputDirectoryKey = "DefaultOutputDirectory";
    private const string DefaultExportPdfKey = "DefaultExportPdf";
    private const string DefaultOverwriteKey = "DefaultOverwrite";
    private const string DefaultFollowLinksKey = "DefaultFollowLinks";
    private const string DefaultCaptureBrandingKey = "DefaultCaptureBrandingOnTrain";
    private const string RequireApiKeyKey = "RequireApiKey";
    private const string ApiKeyKey = "ApiKey";
    private const string ClientAllowlistKey = "ClientAllowlist";
    private const string MaxBatchFilesKey = "MaxBatchFiles";

    /// <summary>
    /// Lenient settings-file parsing: comments and trailing commas are
    /// tolerated. Genuine syntax errors still fail the parse and warn.
    /// </summary>
    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    private readonly IStyleCatalog _styleCatalog;
    private readonly bool _isEnterprise;
    private readonly bool _requireAllowlist;
    private readonly object _reloadGate = new();
    private readonly object _timerGate = new();

    private ApiLiveSettingsSnapshot _current;
    private FileSystemWatcher? _watcher;
    private Timer? _debounceTimer;
    private string _pendingReason = "file-change";
    private bool _disposed;

    /// <summary>
    /// Live values for <paramref name="startupOptions"/>, with watching on
    /// <paramref name="settingsFilePath"/> arming only once
    /// <see cref="StartWatching"/> is called.
    /// </summary>
    public ApiLiveSettingsProvider(ApiHostOptions startupOptions, IStyleCatalog styleCatalog, bool isEnterprise, string settingsFilePath)
    {
        ArgumentNullException.ThrowIfNull(startupOptions);
        ArgumentNullException.ThrowIfNull(styleCatalog);
        if (string.IsNullOrWhiteSpace(settingsFilePath))
        {
            throw new ArgumentException("Settings file path is required.", nameof(settingsFilePath));
        }

        _styleCatalog = styleCatalog;
        _isEnterprise = isEnterprise;
        SettingsFilePath = settingsFilePath;
        // The PrivateNetwork floor is fixed from the startup bind mode; a reload that changes
        // BindMode never moves it.
        _requireAllowlist = isEnterprise
            && string.Equals(startupOptions.BindMode, "PrivateNetwork", StringComparison.OrdinalIgnoreCase);
        _current = ApiLiveSettingsSnapshot.FromOptions(startupOptions, InitialVersion, DateTime.UtcNow);
    }

    /// <inheritdoc />
    public ApiLiveSettingsSnapshot Current => Volatile.Read(ref _current);

    /// <inheritdoc />
    public string SettingsFilePath { get; }

    /// <summary>
    /// Arms the file watcher once; does nothing after disposal or when
    /// already watching.
    /// </summary>
    public void StartWatching()
    {
        lock (_timerGate)
        {
            if (_disposed || _watcher is not null)
            {
                return;
            }

            try
            {
                var directory = Path.GetDirectoryName(SettingsFilePath);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    ApiAppLog.Warn(LogSource, "Settings file has no directory; live reload disabled.");
                    return;
                }

                // Watching a not-yet-existing directory throws; create it so a
                // fresh install can start live before its first settings save.
                Directory.CreateDirectory(directory);
                // The filter is the file name alone, so writes to other files in the directory do
                // not trigger a reload.
                _watcher = new FileSystemWatcher(directory, Path.GetFileName(SettingsFilePath))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    EnableRaisingEvents = false
                };
                _watcher.Changed += OnFileEvent;
                _watcher.Created += OnFileEvent;
                // A temp-then-rename save shows up as a rename onto this name, not as a change.
                _watcher.Renamed += OnFileRenamed;
                _watcher.Error += OnWatcherError;
                // Events are enabled only after every handler is attached, so no early event is
                // missed.
                _watcher.EnableRaisingEvents = true;
                ApiAppLog.Info(LogSource, $"Watching {SettingsFilePath} for live settings changes (version {Current.Version}).");
            }
            catch (Exception ex)
            {
                ApiAppLog.Error(LogSource, "Could not start watching the settings file; live reload disabled.", ex);
            }
        }
    }

    /// <inheritdoc />
    public bool TryReload(string reason)
    {
        // One reload at a time; a queued duplicate sees its predecessor's bump
        // and no-ops through HasSameValues.
        lock (_reloadGate)
        {
            if (_disposed)
            {
                return false;
            }

            try
            {
                var content = ApiHostJsonFile.TryReadAllText(SettingsFilePath);
                // An empty file, for example one caught mid-save, is treated as unreadable and
                // never as a request to reset the values.
                if (string.IsNullOrWhiteSpace(content))
                {
                    ApiAppLog.Warn(LogSource, $"Reload ({reason}): settings file is missing or unreadable; keeping version {Current.Version}.");
                    return false;
                }

                return TryApplyText(content, reason);
            }
            catch (Exception ex)
            {
                ApiAppLog.Error(LogSource, $"Reload ({reason}) failed; keeping version {Current.Version}.", ex);
                return false;
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_timerGate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Disposing the timer stops a pending reload from firing. A reload already running
            // still finishes, and later calls return early on _disposed.
            _debounceTimer?.Dispose();
            _debounceTimer = null;
            if (_watcher is not null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }
        }
    }

    private bool TryApplyText(string text, string reason)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(text, ParseOptions);
        }
        catch (JsonException ex)
        {
            ApiAppLog.Warn(LogSource, $"Reload ({reason}): settings file is not valid JSON; keeping version {Current.Version}. {ex.Message}");
            return false;
        }

        using (document)
        {
            // Everything from here on builds snapshots from elements of this document, so it must
            // not be disposed until Publish returns.
            var settings = ApiHostJsonFile.FindSettingsObject(document.RootElement);
            if (settings is null)
            {
                ApiAppLog.Warn(LogSource, $"Reload ({reason}): settings file root is not an object; keeping version {Current.Version}.");
                return false;
            }

            return Publish(BuildCandidate(settings.Value, Current), reason);
        }
    }

    /// <summary>
    /// Publishes <paramref name="candidate"/> as the next version when it
    /// differs from the live values. Returns false for no-op reloads.
    /// </summary>
    private bool Publish(ApiLiveSettingsSnapshot candidate, string reason)
    {
        // This read happens inside _reloadGate, so no other reload can publish between the
        // comparison and the write below.
        var previous = Current;
        if (candidate.HasSameValues(previous))
        {
            ApiAppLog.Debug(LogSource, $"Reload ({reason}): no live settings changed (version {previous.Version}).");
            return false;
        }

        // Only this path bumps the version, so a reload that changes nothing leaves the version as
        // it was. The candidate already carries the previous version and load time, and both are
        // replaced here.
        var next = candidate with
        {
            Version = previous.Version + 1,
            LoadedAtUtc = DateTime.UtcNow
        };
        // The snapshot is swapped as one reference write, so a concurrent reader of Current sees
        // either the whole old snapshot or the whole new one.
        Volatile.Write(ref _current, next);
        ApiAppLog.Info(LogSource, $"Live settings applied ({reason}) version {previous.Version} -> {next.Version}: " + string.Join("; ", next.DescribeChangesFrom(previous)));
        return true;
    }

    /// <summary>
    /// Starts from the current snapshot and lets each recognized settings key
    /// override it; absent or mistyped keys inherit, so a reload can never
    /// blank a value. All other keys are ignored.
    /// </summary>
    private ApiLiveSettingsSnapshot BuildCandidate(JsonElement settings, ApiLiveSettingsSnapshot baseline)
    {
        // The style is applied first so the later fields build on a candidate that already has its
        // style and context settled.
        var candidate = ApplyStyle(settings, baseline);
        candidate = candidate with
        {
            DefaultOutputDirectory = ReadOptionalString(settings, DefaultOutputDirectoryKey, candidate.DefaultOutputDirectory),
            DefaultExportPdf = ReadBool(settings, DefaultExportPdfKey, candidate.DefaultExportPdf),
            DefaultOverwrite = ReadBool(settings, DefaultOverwriteKey, candidate.DefaultOverwrite),
            DefaultFollowLinks = ReadBool(settings, DefaultFollowLinksKey, candidate.DefaultFollowLinks),
            DefaultCaptureBrandingOnTrain = ReadBool(settings, DefaultCaptureBrandingKey, candidate.DefaultCaptureBrandingOnTrain),
            RequireApiKey = ReadBool(settings, RequireApiKeyKey, candidate.RequireApiKey),
            ApiKey = ReadString(settings, ApiKeyKey, candidate.ApiKey),
            MaxBatchFiles = ReadNonNegativeInt(settings, MaxBatchFilesKey, candidate.MaxBatchFiles)
        };

        // The allowlist goes last because its rejection paths return the candidate as passed in,
        // and that must already hold the other fields.
        return ApplyAllowlist(settings, candidate);
    }

    /// <summary>
    /// Applies DefaultStyleName only when the catalog knows it, taking the
    /// diagram context from the file when given and otherwise from the
    /// resolved style.
    /// </summary>
    private ApiLiveSettingsSnapshot ApplyStyle(JsonElement settings, ApiLiveSettingsSnapshot candidate)
    {
        // A missing or non-string DefaultStyleName leaves both style and context unchanged. A
        // DefaultDiagramContext given on its own is then ignored.
        if (!ApiHostJsonFile.TryGetProperty(settings, "DefaultStyleName", out var styleElement)
            || styleElement.ValueKind != JsonValueKind.String)
        {
            return candidate;
        }

        var requested = styleElement.GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(requested))
        {
            ApiAppLog.Warn(LogSource, "Ignoring empty DefaultStyleName in settings file.");
            return candidate;
        }

        var explicitContext = ReadOptionalString(settings, "DefaultDiagramContext", null);
        // Saving the current style name again, in any letter case, skips the catalog lookup. Only
        // a non-blank DefaultDiagramContext in the file changes the context in that case.
        if (string.Equals(requested, candidate.DefaultStyleName, StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(explicitContext)
                ? candidate
                : candidate with { DefaultDiagramContext = explicitContext };
        }

        // An unknown name leaves both the style and its context as they were, even if the file
        // also gave a context.
        if (!_styleCatalog.TryResolve(requested, out var resolved) || resolved is null)
        {
            ApiAppLog.Warn(LogSource, $"Rejected DefaultStyleName '{requested}': no such style. Keeping '{candidate.DefaultStyleName}'.");
            return candidate;
        }

        return candidate with
        {
            DefaultStyleName = resolved.Name,
            DefaultDiagramContext = string.IsNullOrWhiteSpace(explicitContext) ? resolved.DiagramContext : explicitContext
        };
    }

    /// <summary>
    /// Replaces the client allowlist (enterprise only). An invalid list is
    /// rejected whole, and so is an empty one when the PrivateNetwork bind
    /// mode is live. The community build clears it so a hand-edited file
    /// cannot widen access.
    /// </summary>
    private ApiLiveSettingsSnapshot ApplyAllowlist(JsonElement settings, ApiLiveSettingsSnapshot candidate)
    {
        if (!_isEnterprise)
        {
            // The community build always clears the list, whatever the file holds, so a list
            // cannot reach the snapshot there.
            return candidate with { ClientAllowlist = [] };
        }

        // A missing key or a non-array value keeps the current list; only an array replaces it.
        if (!ApiHostJsonFile.TryGetProperty(settings, ClientAllowlistKey, out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return candidate;
        }

        var raw = element.EnumerateArray()
            .Where(static item => item.ValueKind == JsonValueKind.String)
            .Select(static item => item.GetString() ?? string.Empty)
            .Where(static entry => !string.IsNullOrWhiteSpace(entry))
            .ToList();
        // One bad entry rejects the whole list, and the rest of the candidate is still applied.
        if (!PrivateNetworkAccess.TryParseAllowlist(raw, out var validated, out var error))
        {
            ApiAppLog.Warn(LogSource, $"Rejected ClientAllowlist change: {error}");
            return candidate;
        }

        // Under the PrivateNetwork bind in the enterprise build, an array that validates to zero
        // entries is rejected and the previous list kept. This covers both [] and an array of only
        // blanks.
        if (_requireAllowlist && validated.Count == 0)
        {
            ApiAppLog.Warn(LogSource, "Rejected ClientAllowlist change: PrivateNetwork bind requires a non-empty allowlist.");
            return candidate;
        }

        return candidate with { ClientAllowlist = validated.ToArray() };
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e) => ScheduleReload("file-change");

    private void OnFileRenamed(object sender, RenamedEventArgs e) => ScheduleReload("file-replaced");

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        ApiAppLog.Warn(LogSource, $"Settings file watcher error: {e.GetException().Message}. Scheduling a reload.");
        // A watcher error, such as a buffer overflow, can drop events, so a reload is forced to
        // catch up.
        ScheduleReload("watcher-error");
    }

    /// <summary>
    /// Collapses a burst of events into one reload
    /// <see cref="DebounceMilliseconds"/> after the last change. Disposal
    /// cancels a pending reload.
    /// </summary>
    private void ScheduleReload(string reason)
    {
        lock (_timerGate)
        {
            if (_disposed)
            {
                return;
            }

            _pendingReason = reason;
            // The timer callback reads _pendingReason when it fires, not when it was scheduled, so
            // a burst logs the reason of its last event. The callback runs outside _timerGate and
            // takes only _reloadGate, so a reload in progress never blocks new file events from
            // rescheduling.
            _debounceTimer ??= new Timer(_ => TryReload(_pendingReason), null, Timeout.Infinite, Timeout.Infinite);
            // Each event pushes the due time back by the full quiet period; for example, events at
            // 0, 100 and 200 ms fire a single reload near 450 ms. The period is one-shot, so the
            // timer never repeats on its own.
            _debounceTimer.Change(DebounceMilliseconds, Timeout.Infinite);
        }
    }

    private static string? ReadOptionalString(JsonElement settings, string key, string? fallback)
    {
        if (!ApiHostJsonFile.TryGetProperty(settings, key, out var element))
        {
            return fallback;
        }

        // An explicit JSON null clears the value, whereas a missing key or a wrong type inherits
        // the fallback. A blank or whitespace string also clears it.
        if (element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            return fallback;
        }

        var text = element.GetString()?.Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Unlike ReadOptionalString, this keeps the text untrimmed, and any string, including an empty
    /// one, replaces the fallback. So "ApiKey": "" clears the key.
    /// </summary>
    private static string ReadString(JsonElement settings, string key, string fallback)
        => ApiHostJsonFile.TryGetProperty(settings, key, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : fallback;

    private static bool ReadBool(JsonElement settings, string key, bool fallback)
    {
        if (!ApiHostJsonFile.TryGetProperty(settings, key, out var element))
        {
            return fallback;
        }

        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => fallback
        };
    }

    /// <summary>
    /// Values that are negative, fractional, or beyond the Int32 range keep the fallback rather
    /// than being clamped. For example, -1 or 1.5 both inherit.
    /// </summary>
    private static int ReadNonNegativeInt(JsonElement settings, string key, int fallback)
        => ApiHostJsonFile.TryGetProperty(settings, key, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt32(out var value)
            && value >= 0
            ? value
            : fallback;
}
