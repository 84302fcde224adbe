/*
 * Builds three JSON configuration texts from one host, port, scheme and API key: a stdio MCP
 * config that launches a local executable with the API address in its environment, an HTTP MCP
 * config that points at the API's /mcp endpoint, and connection values for a custom connector.
 * WriteAll derives the base URL once, builds all three texts and writes them to a per-user folder.
 * It then copies them beside the application and patches a per-user copy of the connector's
 * Swagger definition, each step on a best-effort basis. A blank host defaults to localhost and a
 * non-positive port to 8787 in every method that takes them.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelbeTo.UI.WPF.Services;

/// <summary>
/// Emits copy/paste mcp.json and Power Apps connection metadata
/// matched to the current REST API host:port and API key.
/// </summary>
public static class IntegrationConfigWriter
{
    /// <summary>
    /// The per-user copies and the copies beside the application share these file names, and the
    /// stdio config's comment text names the HTTP file.
    /// </summary>
    public const string McpConfigFileName = "BelbeToMD_MCP.json";
    public const string McpHttpConfigFileName = "BelbeToMD_MCP_HTTP.json";
    public const string PowerAppsConnectionFileName = "BelbeToMD_PowerApps_connection.json";
    /// <summary>
    /// Used as the key under mcpServers in both MCP configs, so clients see one server name
    /// whichever transport they use.
    /// </summary>
    public const string McpServerKey = "md2doc";

    /// <summary>
    /// Computed on each access and not cached.
    /// </summary>
    public static string UserConfigDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeToMD");

    public static string UserMcpConfigPath => Path.Combine(UserConfigDirectory, McpConfigFileName);

    public static string UserMcpHttpConfigPath => Path.Combine(UserConfigDirectory, McpHttpConfigFileName);

    public static string UserPowerAppsConnectionPath => Path.Combine(UserConfigDirectory, PowerAppsConnectionFileName);

    public static string BuildBaseUrl(string? hostName, int port, bool useHttps = false)
    {
        var host = string.IsNullOrWhiteSpace(hostName) ? "localhost" : hostName.Trim();
        if (port <= 0)
        {
            port = 8787;
        }

        var scheme = useHttps ? "https" : "http";
        return $"{scheme}://{host}:{port}";
    }

    /// <summary>
    /// Checks the application folder, then the Debug and Release build outputs four levels up, and
    /// returns the first path that exists. When none exists it still returns the application-folder
    /// path.
    /// </summary>
    public static string ResolveMcpExecutablePath()
    {
        var baseDir = AppContext.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, "BelbeTo.Mcp.exe"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "BelbeTo.Mcp", "bin", "Debug", "net10.0", "BelbeTo.Mcp.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "BelbeTo.Mcp", "bin", "Release", "net10.0", "BelbeTo.Mcp.exe")),
        };

        return candidates.FirstOrDefault(File.Exists) ?? Path.Combine(baseDir, "BelbeTo.Mcp.exe");
    }

    public static string BuildMcpConfigJson(string baseUrl, string apiKey, string? mcpExePath = null)
    {
        var exe = string.IsNullOrWhiteSpace(mcpExePath) ? ResolveMcpExecutablePath() : mcpExePath!;
        // GetFullPath turns a relative override into an absolute path based on the current
        // directory, because the client that spawns the command may run in another directory.
        exe = Path.GetFullPath(exe);

        // The base URL is stored without a trailing slash and a null key becomes an empty string,
        // so the env block always has both variables.
        var root = new JObject
        {
            ["$schema"] = "https://json.schemastore.org/mcp.json",
            ["_comment"] = "BelbeToMD stdio MCP. Spawns local BelbeTo.Mcp.exe which calls the REST API. Use when the agent requires command/stdio. BELBETO_API_BASE_URL may be localhost or a remote API host. For native HTTP MCP (Warp/Cursor/VS Code/Claude Code/Codex/Antigravity), use BelbeToMD_MCP_HTTP.json instead.",
            ["mcpServers"] = new JObject
            {
                [McpServerKey] = new JObject
                {
                    ["command"] = exe,
                    ["args"] = new JArray(),
                    ["env"] = new JObject
                    {
                        ["BELBETO_API_BASE_URL"] = baseUrl.TrimEnd('/'),
                        ["BELBETO_API_KEY"] = apiKey ?? string.Empty,
                    },
                },
            },
        };

        return root.ToString(Formatting.Indented);
    }

    public static string BuildMcpHttpUrl(string? baseUrl)
    {
        var trimmed = string.IsNullOrWhiteSpace(baseUrl)
            ? "http://localhost:8787"
            : baseUrl!.Trim().TrimEnd('/');
        return trimmed + "/mcp";
    }

    public static string BuildMcpHttpConfigJson(string baseUrl, string apiKey)
    {
        var mcpUrl = BuildMcpHttpUrl(baseUrl);
        var server = new JObject { ["url"] = mcpUrl };
        // The headers object is added only for a non-blank key, so an empty key produces a server
        // entry with just the url.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            server["headers"] = new JObject { ["X-Api-Key"] = apiKey };
        }

        var root = new JObject
        {
            ["$schema"] = "https://json.schemastore.org/mcp.json",
            ["_comment"] = "BelbeToMD HTTP MCP. Connects to the API streamable HTTP endpoint at /mcp on the same host:port as REST. No local BelbeTo.Mcp.exe. Start the API from the MCP Server Interface first. X-Api-Key header is only present when Require API key is enabled.",
            ["mcpServers"] = new JObject
            {
                [McpServerKey] = server,
            },
        };

        return root.ToString(Formatting.Indented);
    }

    public static string BuildPowerAppsConnectionJson(string hostName, int port, string apiKey, bool useHttps = false)
    {
        // Host and port are normalized here as well as in BuildBaseUrl, because the host, port and
        // gatewayNote fields use these values directly.
        var host = string.IsNullOrWhiteSpace(hostName) ? "localhost" : hostName.Trim();
        if (port <= 0)
        {
            port = 8787;
        }

        var scheme = useHttps ? "https" : "http";
        var baseUrl = BuildBaseUrl(host, port, useHttps);

        // apiKeyOptional is always true whatever the key is. The gateway note compares the host
        // case-insensitively, so LOCALHOST also gets the same-machine note.
        var root = new JObject
        {
            ["_comment"] = "BelbeToMD Power Apps custom connector connection values. Generated by the MCP Server Interface. Import PowerAppsConnector/apiDefinition.swagger.json, set Host/Scheme from this file. API key is optional unless the host enables Require API key.",
            ["product"] = "BelbeToMD",
            ["connectorPackageRelativePath"] = "PowerAppsConnector/apiDefinition.swagger.json",
            ["host"] = host,
            ["port"] = port,
            ["scheme"] = scheme,
            ["basePath"] = "/",
            ["baseUrl"] = baseUrl,
            ["apiKeyHeader"] = "X-Api-Key",
            ["apiKeyOptional"] = true,
            ["apiKey"] = apiKey ?? string.Empty,
            ["gatewayNote"] = host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                ? "Gateway must run on the same machine when Host is localhost."
                : $"On-premises data gateway must reach {host}:{port} on the private network.",
        };

        return root.ToString(Formatting.Indented);
    }

    public static IntegrationConfigWriteResult WriteAll(string hostName, int port, string apiKey, bool useHttps = false)
    {
        var baseUrl = BuildBaseUrl(hostName, port, useHttps);
        var mcpExe = ResolveMcpExecutablePath();
        var mcpJson = BuildMcpConfigJson(baseUrl, apiKey, mcpExe);
        var mcpHttpJson = BuildMcpHttpConfigJson(baseUrl, apiKey);
        var connectionJson = BuildPowerAppsConnectionJson(hostName, port, apiKey, useHttps);

        // These per-user writes are not guarded, so a failure here propagates to the caller and
        // nothing after it runs.
        Directory.CreateDirectory(UserConfigDirectory);
        File.WriteAllText(UserMcpConfigPath, mcpJson, Encoding.UTF8);
        File.WriteAllText(UserMcpHttpConfigPath, mcpHttpJson, Encoding.UTF8);
        File.WriteAllText(UserPowerAppsConnectionPath, connectionJson, Encoding.UTF8);

        string? legacyMcp = null;
        string? legacyMcpHttp = null;
        string? legacyConnection = null;
        // The copies beside the application are best effort. Any failure, even after some files
        // were written, reports all three copy paths as null.
        try
        {
            var baseDir = AppContext.BaseDirectory;
            legacyMcp = Path.Combine(baseDir, McpConfigFileName);
            legacyMcpHttp = Path.Combine(baseDir, McpHttpConfigFileName);
            legacyConnection = Path.Combine(baseDir, PowerAppsConnectionFileName);
            File.WriteAllText(legacyMcp, mcpJson, Encoding.UTF8);
            File.WriteAllText(legacyMcpHttp, mcpHttpJson, Encoding.UTF8);
            File.WriteAllText(legacyConnection, connectionJson, Encoding.UTF8);

            // Also update the Power Apps connector bundle copy if present.
            var connectorDir = Path.Combine(baseDir, "PowerAppsConnector");
            // Only the connection file goes into the connector folder, and only when that folder
            // already exists.
            if (Directory.Exists(connectorDir))
            {
                File.WriteAllText(Path.Combine(connectorDir, PowerAppsConnectionFileName), connectionJson, Encoding.UTF8);
            }
        }
        catch
        {
            legacyMcp = null;
            legacyMcpHttp = null;
            legacyConnection = null;
        }

        // Swagger patching failures are swallowed and leave no trace in the result.
        try
        {
            WriteUserSwaggerHost(hostName, port, useHttps);
        }
        catch
        {
        }

        return new IntegrationConfigWriteResult(
            UserMcpConfigPath,
            UserMcpHttpConfigPath,
            UserPowerAppsConnectionPath,
            legacyMcp,
            legacyMcpHttp,
            legacyConnection,
            baseUrl,
            BuildMcpHttpUrl(baseUrl));
    }

    /// <summary>
    /// Refreshes the per-user Swagger copy from the bundled one when it exists, otherwise patches
    /// an existing per-user copy, and returns early when there is neither. Only host and schemes
    /// change; for example, host becomes localhost:8787 and schemes becomes ["http"]. Malformed
    /// JSON throws, and WriteAll ignores that exception.
    /// </summary>
    private static void WriteUserSwaggerHost(string hostName, int port, bool useHttps)
    {
        var bundleSwagger = Path.Combine(AppContext.BaseDirectory, "PowerAppsConnector", "apiDefinition.swagger.json");
        var userConnectorDir = Path.Combine(UserConfigDirectory, "PowerAppsConnector");
        Directory.CreateDirectory(userConnectorDir);
        var userSwagger = Path.Combine(userConnectorDir, "apiDefinition.swagger.json");

        if (File.Exists(bundleSwagger))
        {
            File.Copy(bundleSwagger, userSwagger, overwrite: true);
        }
        else if (!File.Exists(userSwagger))
        {
            return;
        }

        var doc = JObject.Parse(File.ReadAllText(userSwagger));
        var host = string.IsNullOrWhiteSpace(hostName) ? "localhost" : hostName.Trim();
        if (port <= 0)
        {
            port = 8787;
        }

        doc["host"] = $"{host}:{port}";
        doc["schemes"] = new JArray(useHttps ? "https" : "http");
        File.WriteAllText(userSwagger, doc.ToString(Formatting.Indented), Encoding.UTF8);

        var bundleProps = Path.Combine(AppContext.BaseDirectory, "PowerAppsConnector", "apiProperties.json");
        // The properties file is copied unchanged, and only when a bundled copy exists.
        if (File.Exists(bundleProps))
        {
            File.Copy(bundleProps, Path.Combine(userConnectorDir, "apiProperties.json"), overwrite: true);
        }
    }
}
