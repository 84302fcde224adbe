using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using BelbeTo.Core.Models.Formatting;

namespace BelbeTo.Core.Diagrams;

/// <summary>
/// In-memory cache of post-processed SVGs for the life of the process, keyed by the Mermaid code,
/// the Mermaid config the style gives and the scale, so the same diagram is not rendered twice.
/// </summary>
public static class MermaidSvgSessionCache
{
    private static readonly ConcurrentDictionary<string, byte[]> Entries = new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);

    public static string BuildKey(string mermaidCode, DiagramStyleDefinition? style, float scale)
    {
        string text = mermaidCode + "\n" + MermaidCliRenderer.BuildConfigJson(style) + "\n" + scale.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    public static bool TryCopyTo(string key, string svgPath)
    {
        if (!Entries.TryGetValue(key, out var svg))
            return false;

        try
        {
            File.WriteAllBytes(svgPath, svg);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void StoreFrom(string key, string svgPath)
    {
        try
        {
            Entries[key] = File.ReadAllBytes(svgPath);
        }
        catch
        {
        }
    }

    public static void Cleanup() => Entries.Clear();
}
