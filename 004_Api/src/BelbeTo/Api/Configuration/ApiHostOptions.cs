namespace BelbeTo.Api.Configuration;

/// <summary>
/// Startup options of the API host, bound from the "ApiHost" section of appsettings.json and
/// api-host.json (and from root keys). The defaults below apply to keys that neither file sets.
/// </summary>
public sealed class ApiHostOptions
{
    /// <summary>Name advertised to clients; the network policy keeps it local for non-Enterprise tiers.</summary>
    public string HostName { get; set; } = "localhost";

    /// <summary>"Loopback" or "PrivateNetwork" (Enterprise only).</summary>
    public string BindMode { get; set; } = "Loopback";

    /// <summary>Configured bind address; blank means derive it from the host name.</summary>
    public string? BindAddress { get; set; }

    /// <summary>The address actually bound, set by the network policy.</summary>
    public string? ResolvedBindAddress { get; set; }

    public int Port { get; set; } = 8787;

    public bool UseHttps { get; set; }

    /// <summary>Enterprise private-network allowlist of IPs, CIDRs or internal host names.</summary>
    public List<string> ClientAllowlist { get; set; } = new();

    public bool RequireApiKey { get; set; }

    public string ApiKey { get; set; } = string.Empty;

    public string DefaultStyleName { get; set; } = "Standard";

    public string DefaultDiagramContext { get; set; } = "General";

    public string? DefaultOutputDirectory { get; set; }

    public bool DefaultExportPdf { get; set; }

    public bool DefaultOverwrite { get; set; } = true;

    public bool DefaultFollowLinks { get; set; } = true;

    public bool DefaultCaptureBrandingOnTrain { get; set; } = true;

    /// <summary>Concurrent format jobs; zero or less means auto (see <see cref="ApplyAutoConcurrencyDefaults"/>).</summary>
    public int MaxFormatJobs { get; set; }

    /// <summary>Jobs that may wait for a slot; zero or less means auto.</summary>
    public int MaxQueueLength { get; set; }

    /// <summary>Most files one batch may match; zero means no ceiling.</summary>
    public int MaxBatchFiles { get; set; }

    /// <summary>How long a job may wait for a slot before it fails with a timeout; zero or less waits without limit.</summary>
    public int QueueTimeoutSeconds { get; set; } = 600;

    /// <summary>Folders that requested input and output paths must lie in; empty means the user profile and the temp folder.</summary>
    public List<string> AllowedPathRoots { get; set; } = new();

    /// <summary>Per-job work folders (pasted Markdown, extracted images).</summary>
    public string WorkRoot { get; set; } = Path.Combine(Path.GetTempPath(), "BelbeToMD", "api-work");

    /// <summary>Folder of shipped format profiles; null uses the format service's default.</summary>
    public string? FormatsSystemPath { get; set; }

    /// <summary>Folder of the user's saved format profiles; null uses the format service's default.</summary>
    public string? FormatsUserPath { get; set; }

    /// <summary>
    /// Fills unset concurrency limits: half the processors for format jobs (1 to 4) and five
    /// waiting jobs per job slot.
    /// </summary>
    public void ApplyAutoConcurrencyDefaults()
    {
        if (MaxFormatJobs <= 0)
        {
            MaxFormatJobs = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
        }

        if (MaxQueueLength <= 0)
        {
            MaxQueueLength = MaxFormatJobs * 5;
        }
    }
}
