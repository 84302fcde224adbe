/*
 * Holds a Mermaid text template with double-brace placeholders, an enabled flag and extra token
 * values, and provides three preset templates. The placeholders such as {{nodes}} and {{edges}}
 * are plain text in this type; nothing here substitutes them.
 */
namespace BelbeTo.Core.Models.Formatting
{
    /// <summary>
    /// Reusable template scaffolding for diagrams
    /// </summary>
    public class DiagramTemplateDefinition
    {
        /// <summary>
        /// Template lines are joined with CRLF, and the placeholders are written as {{name}}.
        /// </summary>
        public string Template { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Extra name/value pairs kept alongside the template; the directory tree preset uses them
        /// for its folder and file icons.
        /// </summary>
        public Dictionary<string, string> CustomTokens { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Create a standard flowchart template
        /// </summary>
        public static DiagramTemplateDefinition CreateFlowchartTemplate()
        {
            // Only this preset is disabled by default. It also keeps {{theme}} and {{direction}}
            // as placeholders, whereas the other two presets write their theme and direction
            // directly into the text.
            return new DiagramTemplateDefinition
            {
                Template = "%%{init: {'theme':'{{theme}}'}}%%\r\n" +
                           "flowchart {{direction}}\r\n" +
                           "{{nodes}}\r\n" +
                           "{{edges}}",
                Enabled = false,
                Description = "Standard flowchart template with init directive"
            };
        }

        /// <summary>
        /// Create a directory tree template
        /// </summary>
        public static DiagramTemplateDefinition CreateDirectoryTreeTemplate()
        {
            // Fixes the direction to TB and sets a monospace font family in the init directive.
            return new DiagramTemplateDefinition
            {
                Template = "%%{init: {'theme':'neutral', 'themeVariables': {'fontFamily':'Consolas,monospace'}}}%%\r\n" +
                           "flowchart TB\r\n" +
                           "{{nodes}}\r\n" +
                           "{{edges}}",
                Enabled = true,
                Description = "Directory tree with monospace font",
                CustomTokens = new Dictionary<string, string>
                {
                    { "folderIcon", "📁" },
                    { "fileIcon", "📄" }
                }
            };
        }

        /// <summary>
        /// Create an architecture diagram template
        /// </summary>
        public static DiagramTemplateDefinition CreateArchitectureTemplate()
        {
            // Fixes the direction to LR. The container and service classDef lines come after
            // {{edges}}, so nodes can use those class names.
            return new DiagramTemplateDefinition
            {
                Template = "%%{init: {'theme':'neutral', 'themeVariables': {'primaryBorderColor':'#2563eb','lineColor':'#3b82f6'}}}%%\r\n" +
                           "flowchart LR\r\n" +
                           "{{nodes}}\r\n" +
                           "{{edges}}\r\n" +
                           "classDef container fill:#dbeafe,stroke:#2563eb,stroke-width:2px\r\n" +
                           "classDef service fill:#fef3c7,stroke:#f59e0b,stroke-width:2px",
                Enabled = true,
                Description = "Architecture diagram with container and service styling"
            };
        }
    }
}
