/*
 * Checks Mermaid diagram text before rendering and reports errors, warnings and the detected
 * diagram type in a ValidationResult. Validate trims the lines, drops blank and %% comment lines,
 * and requires a known type keyword on the first remaining line. Only then do
 * ValidateCommonIssues, which adds warnings, and EnforceNodeIdRules, which adds errors, run.
 * HasValidDiagramType runs the type detection alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelbeTo.Core.Diagrams
{
    public static class MermaidValidator
    {
        /// <summary>
        /// Case is ignored, so 'Flowchart TD' or 'PIE' also match.
        /// </summary>
        private static readonly HashSet<string> ValidDiagramTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "flowchart", "graph", "sequenceDiagram", "classDiagram", "stateDiagram", "stateDiagram-v2",
            "erDiagram", "journey", "gantt", "pie", "quadrantChart", "requirementDiagram", "gitGraph",
            "mindmap", "timeline", "zenuml", "sankey", "xychart", "block-beta"
        };

        /// <summary>
        /// Empty input, input with only comments, or no type declaration each stop here with a
        /// single error; otherwise every line check runs and all findings are collected, so one
        /// call can report several warnings and errors.
        /// </summary>
        public static ValidationResult Validate(string mermaidCode)
        {
            var result = new ValidationResult();

            if (string.IsNullOrWhiteSpace(mermaidCode))
            {
                result.IsValid = false;
                result.Errors.Add("Diagram code is empty");
                return result;
            }

            // Splitting on both '\r' and '\n' handles CRLF and LF endings alike. Removing %% lines
            // here, %%{init: directives included, puts the declaration on the first line
            // DetectDiagramType sees.
            List<string> lines = mermaidCode
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => !string.IsNullOrWhiteSpace(l) && !l.StartsWith("%%"))
                .ToList();

            if (lines.Count == 0)
            {
                result.IsValid = false;
                result.Errors.Add("Diagram contains only comments or empty lines");
                return result;
            }

            string diagramType = DetectDiagramType(lines);
            if (string.IsNullOrEmpty(diagramType))
            {
                result.IsValid = false;
                result.Errors.Add("No valid diagram type declaration found (e.g., 'flowchart TD', 'classDiagram', 'sequenceDiagram')");
                return result;
            }

            result.DiagramType = diagramType;
            ValidateCommonIssues(lines, result);
            EnforceNodeIdRules(lines, result);
            // Warnings never make the result invalid; only entries in Errors do.
            result.IsValid = !result.HasErrors;
            return result;
        }

        /// <summary>
        /// Comment lines are kept and only the first five non-blank lines are passed on, so
        /// DetectDiagramType's own skipping of %% lines has to find the declaration; null or blank
        /// input gives false.
        /// </summary>
        public static bool HasValidDiagramType(string mermaidCode)
        {
            if (string.IsNullOrWhiteSpace(mermaidCode))
            {
                return false;
            }

            List<string> lines = mermaidCode
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Take(5)
                .ToList();

            return !string.IsNullOrEmpty(DetectDiagramType(lines));
        }

        /// <summary>
        /// Returns the first keyword that prefixes a line, or null, looking at no more than five
        /// lines. %% lines are stepped over, but the first other line that matches nothing ends the
        /// search: '%%{init: ...}%%' then 'sequenceDiagram' yields 'sequenceDiagram', while
        /// 'A--&gt;B' then 'flowchart TD' yields null.
        /// </summary>
        private static string DetectDiagramType(List<string> lines)
        {
            foreach (string line in lines.Take(5))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("%%{init:"))
                {
                    continue;
                }

                foreach (string type in ValidDiagramTypes)
                {
                    if (trimmed.StartsWith(type, StringComparison.OrdinalIgnoreCase))
                    {
                        return type;
                    }
                }

                if (Regex.IsMatch(trimmed, @"^graph\s+(TD|TB|BT|RL|LR)", RegexOptions.IgnoreCase))
                {
                    return "graph";
                }

                if (!trimmed.StartsWith("%%"))
                {
                    break;
                }
            }

            return null;
        }

        private static void ValidateCommonIssues(List<string> lines, ValidationResult result)
        {
            foreach (string line in lines)
            {
                // All bracket kinds are counted together and each line on its own, so 'A[Start -->
                // B' (1 against 0) warns while 'A[x)' balances; a bracket closed on the next line
                // warns for both lines.
                int opening = line.Count(c => c == '[' || c == '(' || c == '{');
                int closing = line.Count(c => c == ']' || c == ')' || c == '}');
                if (opening != closing)
                {
                    result.Warnings.Add("Potentially unmatched brackets in line: " + line.Substring(0, Math.Min(50, line.Length)) + "...");
                }
            }

            foreach (string line in lines)
            {
                // Group 1 is the label text between the brackets; the break keeps this check to
                // one warning per line even when several labels are long.
                foreach (Match match in Regex.Matches(line, @"[\[\(\{]([^\]\)\}]+)[\]\)\}]"))
                {
                    if (match.Groups[1].Value.Length > 100)
                    {
                        result.Warnings.Add("Very long label detected (> 100 chars). Consider shortening for better rendering.");
                        break;
                    }
                }
            }

            foreach (string line in lines)
            {
                // Any character outside the listed set warns, for example '=' in 'A ==> B', '#',
                // '&' or a non-ASCII letter.
                if (Regex.IsMatch(line, @"[^a-zA-Z0-9_\[\]\(\)\{\}\-\>\<\|\s""',:;\\/.]+"))
                {
                    result.Warnings.Add("Line contains special characters that might cause issues: " + line.Substring(0, Math.Min(50, line.Length)) + "...");
                }
            }
        }

        /// <summary>
        /// Only an identifier at the very start of a line followed by an opening bracket is
        /// checked: '1A[Start]' adds an error for '1A', but in 'A --&gt; 1B[x]' the later node is
        /// not examined.
        /// </summary>
        private static void EnforceNodeIdRules(List<string> lines, ValidationResult result)
        {
            var nodeIdRegex = new Regex(@"^\s*([A-Za-z0-9_]+)\s*[\[\(\{]", RegexOptions.Compiled);
            foreach (string line in lines)
            {
                Match match = nodeIdRegex.Match(line);
                if (!match.Success)
                {
                    continue;
                }

                string nodeId = match.Groups[1].Value;
                if (!string.IsNullOrEmpty(nodeId) && char.IsDigit(nodeId[0]))
                {
                    result.Errors.Add("Node id starts with a digit: '" + nodeId + "'");
                }
            }
        }

        /// <summary>
        /// HasErrors and HasWarnings are computed from the lists on each read; DiagramType stays
        /// null when type detection fails.
        /// </summary>
        public class ValidationResult
        {
            public bool IsValid { get; set; }

            public string DiagramType { get; set; }

            public bool HasErrors => Errors.Count > 0;

            public bool HasWarnings => Warnings.Count > 0;

            public List<string> Errors { get; set; } = new List<string>();

            public List<string> Warnings { get; set; } = new List<string>();
        }
    }
}
