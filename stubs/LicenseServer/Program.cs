// Stand-in for the licence server (Keygen) that KeygenLicenseValidator calls. It ALWAYS refuses:
// every key is answered "not valid", so no tier above Free can ever be reached through it.
// Start: dotnet run --project stubs/LicenseServer -- [port]   (default 5080, listens on 127.0.0.1 only)
// Point the app at it with BELBETOMD_LICENSE_SERVER_URL=http://127.0.0.1:<port>/v1
using System.Net;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence server stand-in (always refuses) listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var path = request.Url?.AbsolutePath ?? "/";
    int status;
    object body;

    if (request.HttpMethod == "POST" && path.EndsWith("/licenses/actions/validate-key", StringComparison.Ordinal))
    {
        // Request body: { "meta": { "key": "...", "scope": { "product": "..." } } }
        string? key = null;
        try
        {
            using var doc = await JsonDocument.ParseAsync(request.InputStream);
            if (doc.RootElement.TryGetProperty("meta", out var meta) && meta.TryGetProperty("key", out var k))
                key = k.GetString();
        }
        catch (JsonException) { }

        if (string.IsNullOrWhiteSpace(key))
        {
            status = 400;
            body = new { errors = new[] { new { title = "Bad request", detail = "meta.key is required" } } };
        }
        else
        {
            status = 200;
            body = new { meta = new { valid = false, code = "NOT_FOUND", detail = "this key is not known to the licence server" }, data = (object?)null };
        }
    }
    else
    {
        // License details (GET .../licenses/{key}) and anything else: there is no licence to return.
        status = 404;
        body = new { errors = new[] { new { title = "Not found", detail = $"no resource at {request.HttpMethod} {path}" } } };
    }

    Console.WriteLine($"{request.HttpMethod} {path} -> {status}");
    var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/vnd.api+json";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}
