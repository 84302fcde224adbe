using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using File = System.IO.File;

namespace BelbeTo.UI.WPF.Services;

/// <summary>
/// Paths of the integration config files written to the user profile and the install folder, plus the
/// base URL and the MCP HTTP URL.
/// </summary>
public sealed record IntegrationConfigWriteResult(
    string UserMcpConfigPath,
    string UserMcpHttpConfigPath,
    string UserPowerAppsConnectionPath,
    string InstallMcpConfigPath,
    string InstallMcpHttpConfigPath,
    string InstallPowerAppsConnectionPath,
    string BaseUrl,
    string McpHttpUrl);

/// <summary>
/// Settings that may be edited live while the local API process is running. Port and bind settings are
/// deliberately excluded.
/// </summary>
public sealed class LocalApiLiveSettings
{
	public string? DefaultStyleName { get; init; }
	public string? DefaultDiagramContext { get; init; }
	public string? DefaultOutputDirectory { get; init; }
	public bool? DefaultExportPdf { get; init; }
	public bool? RequireApiKey { get; init; }
	public string? ApiKey { get; init; }
}

/// <summary>
/// Reads, writes and watches the API host settings file that the Options dialog edits.
/// </summary>
public sealed class LocalApiHostSettingsSync : IDisposable
{
	// Product-owned settings live under %LOCALAPPDATA%\BelbeToMD\.
	public static string SettingsPath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		ProductFolderName,
		FileName);

	// Temp-then-replace, so a writer killed between a truncate and a write can never leave
	// api-host.json half-written.
	public static void WriteAtomic(string path, string contents)
	{
		var dir = Path.GetDirectoryName(path);
		if (!string.IsNullOrWhiteSpace(dir))
		{
			Directory.CreateDirectory(dir);
		}

		// The temp file sits beside the target so File.Replace and File.Move stay on one volume.
		// The GUID keeps two writers from sharing a temp name.
		var temp = path + "." + Guid.NewGuid().ToString("N") + TempExtension;
		try
		{
			File.WriteAllText(temp, contents, new UTF8Encoding(false));
			if (File.Exists(path))
			{
				// File.Replace needs an existing destination, so a first write falls back to Move.
				File.Replace(temp, path, null);
			}
			else
			{
				File.Move(temp, path);
			}
		}
		finally
		{
			// After a successful Replace or Move the temp is already gone, so this only cleans up
			// after a failure.
			TryDelete(temp);
		}
	}

	/// <summary>
	/// Rewrites ONLY the changed live keys under <c>ApiHost</c> in api-host.json, keeping every other key.
	/// Returns false (and changes nothing) when every key already matches.
	/// </summary>
	public static bool PublishLiveSettings(LocalApiHostSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);

		// A parse failure lands here as null, so an invalid file is replaced wholesale instead of
		// being patched.
		var root = TryReadRoot();
		if (root is null)
		{
			// No file, or unreadable: write the full host settings file.
			LocalApiProcessHost.WriteApiHostJson(settings);
			LoggingService.Instance.Info(
				"api-host.json was missing or unreadable; wrote the full host settings file.");
			return true;
		}

		var section = GetOrCreateSection(root);
		var changed = false;
		// The |= operator, not ||, so every setter runs and all changed keys are written in one
		// pass, not only the first.
		changed |= SetIfDifferent(section, DefaultStyleNameKey, settings.DefaultStyleName);
		changed |= SetIfDifferent(section, DefaultDiagramContextKey, settings.DefaultDiagramContext);
		changed |= SetIfDifferent(section, DefaultOutputDirectoryKey, settings.DefaultOutputDirectory);
		changed |= SetIfDifferent(section, DefaultExportPdfKey, settings.DefaultExportPdf);
		changed |= SetIfDifferent(section, RequireApiKeyKey, settings.RequireApiKey);
		// The API key alone is compared case-sensitively, since changing only its case must count
		// as a change. A null key is stored as an empty string rather than JSON null.
		changed |= SetIfDifferent(section, ApiKeyKey, settings.ApiKey ?? string.Empty, StringComparison.Ordinal);

		if (!changed)
		{
			return false;
		}

		// Only the edited section changed, so serialising the whole root keeps every unrelated key
		// and section.
		WriteAtomic(SettingsPath, root.ToString(Newtonsoft.Json.Formatting.Indented));
		return true;
	}

	/// <summary>
	/// Reads the live-updatable values out of api-host.json so reopening the Options dialog shows what
	/// the file holds. Returns false when the file is missing or unreadable.
	/// </summary>
	public static bool TryReadLiveSettings(out LocalApiLiveSettings? values)
	{
		values = null;
		var root = TryReadRoot();
		if (root is null)
		{
			return false;
		}

		// Reading never creates the section, so a read leaves the file untouched.
		var section = FindSection(root);
		values = new LocalApiLiveSettings
		{
			DefaultStyleName = ReadString(section, DefaultStyleNameKey),
			DefaultDiagramContext = ReadString(section, DefaultDiagramContextKey),
			DefaultOutputDirectory = ReadString(section, DefaultOutputDirectoryKey),
			DefaultExportPdf = ReadBool(section, DefaultExportPdfKey),
			RequireApiKey = ReadBool(section, RequireApiKeyKey),
			ApiKey = ReadString(section, ApiKeyKey)
		};
		return true;
	}

	/// <summary>
	/// True when api-host.json holds port, host, bind or allowlist values that differ from the given
	/// settings, e.g. because they were changed externally while the Options dialog was open.
	/// Returns false when the file is missing or unreadable.
	/// </summary>
	public static bool StartupSettingsDiffer(LocalApiHostSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);

		var root = TryReadRoot();
		if (root is null)
		{
			return false;
		}

		var section = FindSection(root);
		var port = ReadInt(section, PortKey);
		// A missing or non-integer port counts as differing, so the file is treated as changed
		// rather than matching by default.
		return port is not { } p
			|| p != settings.Port
			|| !SameText(ReadString(section, HostNameKey), settings.HostName)
			|| !SameText(ReadString(section, BindModeKey), settings.BindMode)
			|| !SameText(ReadString(section, BindAddressKey), settings.BindAddress)
			|| !SameAllowlist(ReadStringList(section, ClientAllowlistKey), settings.ClientAllowlist);
	}

	public static bool IsNewerThan(string otherFilePath)
	{
		if (!File.Exists(SettingsPath) || !File.Exists(otherFilePath))
		{
			return false;
		}

		// Last-write times are compared in UTC, so clock zone changes do not affect the result.
		// The result is false when either file is missing.
		var hostFileWriteTimeUtc = File.GetLastWriteTimeUtc(SettingsPath);
		var otherFileWriteTimeUtc = File.GetLastWriteTimeUtc(otherFilePath);
		return hostFileWriteTimeUtc > otherFileWriteTimeUtc;
	}

	// --- External-change observation ------------------------------------------------

	private FileSystemWatcher? _watcher;
	private Timer? _debounceTimer;
	private Action? _onChanged;
	private bool _disposed;
	private readonly object _gate = new();

	/// <summary>
	/// Watches the api-host.json directory, filtered to the exact file name, because
	/// <see cref="WriteAtomic"/> replaces the file rather than writing it in place. Raises
	/// <paramref name="onChanged"/> after the writer goes quiet (300 ms).
	/// </summary>
	public void StartWatching(Action onChanged)
	{
		ArgumentNullException.ThrowIfNull(onChanged);

		lock (_gate)
		{
			// A second call is ignored and keeps the first callback, as does any call after
			// Dispose.
			if (_disposed || _watcher is not null)
			{
				return;
			}

			try
			{
				_onChanged = onChanged;
				var directory = Path.GetDirectoryName(SettingsPath)!;
				Directory.CreateDirectory(directory);
				// Subscribe first, then enable raising events.
				_watcher = new FileSystemWatcher(directory, FileName)
				{
					NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
					EnableRaisingEvents = false
				};
				_watcher.Changed += OnFileEvent;
				_watcher.Created += OnFileEvent;
				_watcher.Renamed += OnFileEvent;
				// Enabling only after the handlers are attached means no early event is raised
				// with nobody listening.
				_watcher.EnableRaisingEvents = true;
			}
			catch (Exception ex)
			{
				LoggingService.Instance.Error("Could not watch api-host.json; external setting changes will not refresh this dialog.", ex);
			}
		}
	}

	public void Dispose()
	{
		lock (_gate)
		{
			if (_disposed)
			{
				return;
			}

			_disposed = true;
			// A pending debounce is dropped, so no change callback fires after Dispose.
			_debounceTimer?.Dispose();
			_debounceTimer = null;
			if (_watcher is not null)
			{
				// Events are stopped before disposal. Any event already queued still returns early
				// through the disposed check.
				_watcher.EnableRaisingEvents = false;
				_watcher.Dispose();
				_watcher = null;
			}
		}
	}

	// Events arrive on thread pool threads, so every path that touches the timer or the disposed flag
	// does so under _gate.
	private void OnFileEvent(object sender, FileSystemEventArgs e)
	{
		lock (_gate)
		{
			if (_disposed)
			{
				return;
			}

			// The timer is created once and restarted on every event. For example, five events 50
			// ms apart give a single callback 300 ms after the last one.
			_debounceTimer ??= new Timer(_ => RaiseChanged(), null, Timeout.Infinite, Timeout.Infinite);
			_debounceTimer.Change(DebounceMilliseconds, Timeout.Infinite);
		}
	}

	private void RaiseChanged()
	{
		try
		{
			// This runs on a thread pool timer thread, so the handler must marshal to the UI
			// thread itself. A throwing handler is logged and never reaches the timer.
			_onChanged?.Invoke();
		}
		catch (Exception ex)
		{
			LoggingService.Instance.Error("Handling an api-host.json change failed.", ex);
		}
	}

	// The reader retries briefly because another reader or writer can transiently hold the file. An
	// absent or unreadable file yields null and the caller keeps its settings.
	private static JObject? TryReadRoot()
	{
		var text = TryReadAllText(SettingsPath);
		// An empty or whitespace-only file is treated like a missing one, and callers fall back to
		// their existing behaviour.
		if (string.IsNullOrWhiteSpace(text))
		{
			return null;
		}

		try
		{
			return JObject.Parse(text);
		}
		catch (JsonException ex)
		{
			LoggingService.Instance.Warn($"api-host.json is not valid JSON: {ex.Message}");
			return null;
		}
	}

	private static string? TryReadAllText(string path)
	{
		if (!File.Exists(path))
		{
			return null;
		}

		// Four attempts with three 60 ms sleeps, so a locked file costs at most about 180 ms
		// before giving up.
		for (var attempt = 1; attempt <= ReadAttempts; attempt++)
		{
			try
			{
				using var stream = new FileStream(
					path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
				return reader.ReadToEnd();
			}
			catch (IOException) when (attempt < ReadAttempts)
			{
				Thread.Sleep(ReadRetryDelayMilliseconds);
			}
			catch (IOException)
			{
				return null;
			}
			catch (UnauthorizedAccessException)
			{
				return null;
			}
		}

		return null;
	}

	private static JObject FindSection(JObject root)
	{
		// Values are read from the ApiHost section when present, otherwise from the root, so a
		// flat file is still read. Writes always go through GetOrCreateSection.
		return root[SectionName] as JObject ?? root;
	}

	private static JObject GetOrCreateSection(JObject root)
	{
		if (root[SectionName] is JObject section)
		{
			return section;
		}

		section = new JObject();
		root[SectionName] = section;
		return section;
	}

	private static bool SetIfDifferent(
		JObject section,
		string key,
		string? value,
		StringComparison comparison = StringComparison.OrdinalIgnoreCase)
	{
		// A missing key, a JSON null, a non-string value and a blank string all count as empty.
		// Clearing a key that is already absent is therefore no change.
		var current = ReadString(section, key) ?? string.Empty;
		var desired = value ?? string.Empty;
		if (string.Equals(current, desired, comparison))
		{
			return false;
		}

		// A null value is written as explicit JSON null, while an empty string is written as "".
		section[key] = value is null ? JValue.CreateNull() : new JValue(value);
		return true;
	}

	private static bool SetIfDifferent(JObject section, string key, bool value)
	{
		// ReadBool yields null for a missing or non-boolean value, which never equals a bool. Such
		// a key is always rewritten with a real boolean.
		if (ReadBool(section, key) == value)
		{
			return false;
		}

		section[key] = new JValue(value);
		return true;
	}

	private static string? ReadString(JObject section, string key)
	{
		var token = section[key];
		if (token is null || token.Type == JTokenType.Null)
		{
			return null;
		}

		var value = token.Type == JTokenType.String ? token.Value<string>() : null;
		// Blank or whitespace strings read as null, the same as a missing key.
		return string.IsNullOrWhiteSpace(value) ? null : value;
	}

	private static bool? ReadBool(JObject section, string key)
	{
		// Only real JSON booleans count. A string such as "true" reads as null.
		return section[key] is { Type: JTokenType.Boolean } token
			? token.Value<bool>()
			: null;
	}

	private static int? ReadInt(JObject section, string key)
	{
		// Only JSON integer tokens count. A numeric string or a float reads as null.
		return section[key] is { Type: JTokenType.Integer } token
			? token.Value<int>()
			: null;
	}

	private static List<string> ReadStringList(JObject section, string key)
	{
		return section[key] is not JArray array
			? []
			: array
				.Where(item => item.Type == JTokenType.String)
				.Select(item => item.Value<string>() ?? string.Empty)
				.Where(entry => !string.IsNullOrWhiteSpace(entry))
				.ToList();
	}

	private static bool SameText(string? left, string? right)
	{
		// Null and empty compare equal, so an absent key matches a null or empty setting.
		return string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase);
	}

	// Allowlist entries are IP addresses and hostnames: case-insensitive, order irrelevant.
	private static bool SameAllowlist(IEnumerable<string> fileEntries, IEnumerable<string>? uiEntries)
	{
		// Set comparison ignores duplicates and order. For example, ["a","A","b"] equals
		// ["b","a"].
		var fileSet = new HashSet<string>(fileEntries, StringComparer.OrdinalIgnoreCase);
		var uiSet = new HashSet<string>(uiEntries ?? [], StringComparer.OrdinalIgnoreCase);
		return fileSet.SetEquals(uiSet);
	}

	// Best effort: a leftover orphan temp file is harmless, and failing the caller over it is worse.
	private static void TryDelete(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch
		{
			// Ignore.
		}
	}

	private const string SectionName = "ApiHost";
	private const string FileName = "api-host.json";
	private const string ProductFolderName = "BelbeToMD";
	private const string TempExtension = ".tmp";
	private const int DebounceMilliseconds = 300;
	private const int ReadAttempts = 4;
	private const int ReadRetryDelayMilliseconds = 60;
	private const string DefaultStyleNameKey = "DefaultStyleName";
	private const string DefaultDiagramContextKey = "DefaultDiagramContext";
	private const string DefaultOutputDirectoryKey = "DefaultOutputDirectory";
	private const string DefaultExportPdfKey = "DefaultExportPdf";
	private const string RequireApiKeyKey = "RequireApiKey";
	private const string ApiKeyKey = "ApiKey";
	private const string PortKey = "Port";
	private const string HostNameKey = "HostName";
	private const string BindModeKey = "BindMode";
	private const string BindAddressKey = "BindAddress";
	private const string ClientAllowlistKey = "ClientAllowlist";
}
