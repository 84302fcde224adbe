namespace BelbeTo.Api.Services;

/// <summary>Kind of format job.</summary>
public enum FormatJobKind
{
    /// <summary>DOCX formatting on the CPU renderer.</summary>
    DocxCpu,

    /// <summary>Markdown pipeline with Mermaid diagrams.</summary>
    MarkdownMermaid,

    /// <summary>Markdown pipeline with the Mermaid transform disabled.</summary>
    MarkdownPlain
}

/// <summary>
/// Resolves a requested style name to its catalog entry and normalized
/// diagram context. Lets <see cref="Configuration.IApiLiveSettings"/>
/// logic validate a new default-style name (for hot reload) against the
/// style catalog.
/// </summary>
public interface IStyleCatalog
{
    /// <summary>Resolves <paramref name="requestedName"/> to a catalog style; false when it is unknown.</summary>
    bool TryResolve(string requestedName, out ResolvedStyle style);
}
