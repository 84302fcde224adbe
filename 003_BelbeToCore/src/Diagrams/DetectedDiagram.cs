/*
 * Holds one detected diagram: its type, title, Mermaid source and category, plus where to insert
 * it, with -1 meaning no insertion line.
 */
using BelbeTo.Core.Models.Formatting;

namespace BelbeTo.Core.Diagrams
{
    public class DetectedDiagram
    {
        public string Type { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string MermaidCode { get; set; } = string.Empty;
        public DetectionCategory Category { get; set; } = DetectionCategory.Unknown;
        public int InsertionLine { get; set; } = -1;
        public string InsertionHint { get; set; } = string.Empty;
    }
}
