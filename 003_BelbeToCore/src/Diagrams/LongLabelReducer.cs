using System.Text.RegularExpressions;

namespace BelbeTo.Core.Diagrams
{
    /// <summary>
    /// Reduces long labels (arrows and subgraph titles) in Mermaid code before rendering.
    /// Replaces the long label with a short ID and returns the mapping for optional legend merge (like node labels).
    /// </summary>
    public static class LongLabelReducer
    {
        /// <summary>
        /// Reduces long labels in subgraph titles and arrow labels. Returns the new code and a list of (shortId, originalLabel)
        /// that should be merged into the full label map so the description uses the short ID.
        /// </summary>
        public static (string ReducedContent, List<(string shortId, string label)> Mappings) Reduce(string mermaidCode, int minWords = 6, int maxChars = 60)
        {
            // Null input returns an empty string, never null, with no mappings.
            if (string.IsNullOrWhiteSpace(mermaidCode))
            {
                return (mermaidCode ?? string.Empty, new List<(string, string)>());
            }

            // Skipping certain diagram types (like erDiagram) where subgraph text must be literal
            string? firstLine = mermaidCode.TrimStart().Split('\n').FirstOrDefault()?.Trim().ToLowerInvariant();
            // Only the first non-blank line is checked, so an erDiagram header placed after a
            // comment line is not skipped.
            if (firstLine != null && firstLine.StartsWith("erdiagram"))
            {
                return (mermaidCode, new List<(string, string)>());
            }

            var mappings = new List<(string, string)>();
            // Line endings are normalised to "\n", so the returned code always uses "\n" even when
            // the input used "\r\n".
            string[] lines = mermaidCode.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            var subgraphRegex = new Regex(@"^\s*subgraph\s+(.+)$", RegexOptions.IgnoreCase);
            int sgIndex = 1;

            for (int i = 0; i < lines.Length; i++)
            {
                var match = subgraphRegex.Match(lines[i]);
                if (match.Success)
                {
                    string title = match.Groups[1].Value.Trim();
                    var idWithTitle = Regex.Match(title, @"^(\w+)\s*\[(.+)\]$");
                    if (idWithTitle.Success) title = idWithTitle.Groups[2].Value.Trim();
                    string[] words = Regex.Split(title, @"\s+");
                    if (words.Length >= minWords || title.Length > maxChars)
                    {
                        // Subgraph ids get an "SG" prefix; a title with no letters or digits gets
                        // a running number such as "SG1".
                        string shortId = CreateAcronym(words, 8);
                        if (string.IsNullOrWhiteSpace(shortId)) shortId = $"SG{sgIndex++}";
                        else shortId = "SG" + shortId;

                        mappings.Add((shortId, title));
                        
                        // The rewritten line loses its original indentation and keeps only
                        // "subgraph", any explicit id and the short id.
                        lines[i] = Regex.Replace(lines[i], @"^\s*subgraph\s+(.+)$", "subgraph " + (idWithTitle.Success ? idWithTitle.Groups[1].Value + "[" + shortId + "]" : shortId), RegexOptions.IgnoreCase);
                    }
                }
            }

            string updatedCode = string.Join("\n", lines);

            // Replaces long labels on nodes (e.g., NodeName["Long Label"] -> NodeName["LL"])
            // Needs to be handled first so edge regexes don't clobber them later.
            updatedCode = NodeWithQuotedLabel.Replace(updatedCode, match =>
            {
                string id = match.Groups[1].Value;
                string openBracket = match.Groups[2].Value;
                string quote = match.Groups[3].Value;
                string label = match.Groups[4].Value;
                string closeBracket = match.Groups[5].Value;

                string trimmed = label.Trim();
                bool hasHtmlBreak = trimmed.Contains("<br") || trimmed.Contains("<BR");
                // A label beginning with any non-ASCII character is always shortened, whatever its
                // length.
                bool isUnicodeBlock = trimmed.Length > 0 && trimmed[0] > 127;
                bool isMultilineStack = trimmed.Contains(" - ") || trimmed.Contains("<br");
                // Hyphen-separated parts count as a stacked list only when there is more than one
                // non-empty part.
                var listParts = Regex.Split(trimmed, @"\s*-\s*").Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToList();

                if (!(Regex.Split(trimmed, @"\s+").Length >= minWords || trimmed.Length > maxChars || hasHtmlBreak || isUnicodeBlock || (isMultilineStack && listParts.Count > 1)))
                {
                    return match.Value;
                }

                string[] cleanWords = Regex.Split(Regex.Replace(trimmed, @"[^A-Za-z0-9\s]", " ").Trim(), @"\s+").Where(w => !string.IsNullOrWhiteSpace(w)).ToArray();
                string acr = CreateAcronym(cleanWords, 12);
                if (string.IsNullOrWhiteSpace(acr))
                {
                    // With no usable acronym, a node id of up to 8 characters is reused; otherwise
                    // a hash-based "Lbl" id is built, and string hashes can differ between process
                    // runs.
                    acr = id.Length <= 8 ? id : "Lbl" + Math.Abs(trimmed.GetHashCode() % 1000);
                }

                // Equal acronyms from different labels are not made unique, so the mapping can
                // hold repeated short ids.
                mappings.Add((acr, trimmed));
                return $"{id}{openBracket}{quote}{acr}{quote}{closeBracket}";
            });

            // This runs after the quoted pass, whose output may be matched again here; short
            // results stay below the limits and are left unchanged.
            updatedCode = NodeWithUnquotedLabel.Replace(updatedCode, match =>
            {
                string id = match.Groups[1].Value;
                string open = match.Groups[2].Value;
                string rawLabel = match.Groups[3].Value;
                string close = match.Groups[4].Value;

                string trimmed = rawLabel.Trim();
                string[] words = Regex.Split(trimmed, @"\s+");
                if (!(words.Length >= minWords || trimmed.Length > maxChars))
                {
                    return match.Value;
                }

                string acr = CreateAcronym(words, 12);
                if (string.IsNullOrWhiteSpace(acr))
                {
                    acr = "Lbl" + Math.Abs(trimmed.GetHashCode() % 1000);
                }

                mappings.Add((acr, trimmed));
                return $"{id}{open}{acr}{close}";
            });

            int edgeIndex = 1;

            // Arrow labels |...| (e.g. A -->|Very long label| B): long ones are replaced by a short id that goes to the mapping
            updatedCode = Regex.Replace(updatedCode, @"(-->|--)\|([^|]+)\|", m =>
            {
                string arrow = m.Groups[1].Value;
                string label = m.Groups[2].Value.Trim();
                // With the defaults of 6 words and 60 characters, the limits are 4 words or more
                // than 40 characters.
                bool shouldCondense = Regex.Split(label, @"\s+").Length >= Math.Max(4, minWords - 2) || label.Length > Math.Max(40, maxChars - 20);
                
                string shortId = shouldCondense ? $"E{edgeIndex++}" : label;
                
                if (shouldCondense)
                {
                    mappings.Add((shortId, label));
                }
                return $"{arrow}|{shortId}|";
            }, RegexOptions.Compiled);

            // Inline edge labels (e.g. A -- label --> B) become pipe labels; long ones are replaced by a short id that goes to the mapping
            updatedCode = Regex.Replace(updatedCode, @"--[ \t]+([^>\-\n][^>\-\n]*?)[ \t]+-->", m =>
            {
                string label = m.Groups[1].Value.Trim();
                if (Regex.Split(label, @"\s+").Length >= Math.Max(4, minWords - 2) || label.Length > Math.Max(40, maxChars - 20))
                {
                    string shortId = $"E{edgeIndex++}";
                    mappings.Add((shortId, label));
                    return $"-->|{shortId}|";
                }
                return $"-->|{label}|";
            }, RegexOptions.Compiled);

            // Plain inline labels (e.g. A -- label --- B) likewise become pipe labels on the open
            // link, and edge ids continue from the same counter.
            updatedCode = Regex.Replace(updatedCode, @"--[ \t]+([^>\-\n][^>\-\n]*?)[ \t]+(---+)", m =>
            {
                string label = m.Groups[1].Value.Trim();
                if (Regex.Split(label, @"\s+").Length >= Math.Max(4, minWords - 2) || label.Length > Math.Max(40, maxChars - 20))
                {
                    string shortId = $"E{edgeIndex++}";
                    mappings.Add((shortId, label));
                    return $"{m.Groups[2].Value}|{shortId}|";
                }
                return $"{m.Groups[2].Value}|{label}|";
            }, RegexOptions.Compiled);

            return (updatedCode, mappings);
        }

        /// <summary>
        /// Builds an uppercase acronym of at most maxLen characters; words with no letters or
        /// digits add nothing.
        /// </summary>
        private static string CreateAcronym(string[] words, int maxLen)
        {
            var acronymChars = new List<char>();
            foreach (var w in words)
            {
                string clean = Regex.Replace(w, @"[^A-Za-z0-9]", "");
                if (clean.Length == 0) continue;

                // Enterprise Naming Strategy:
                // If the word is CamelCase or PascalCase (e.g. "SilverServiceManager"), 
                // we harvest ALL uppercase letters to preserve the architectural meaning instead of just taking 'S'.
                if (clean.Count(c => char.IsUpper(c)) >= 2)
                {
                    foreach (char c in clean)
                    {
                        if (char.IsUpper(c))
                        {
                            acronymChars.Add(c);
                            if (acronymChars.Count >= maxLen) break;
                        }
                    }
                }
                else
                {
                    // Standard words like "as", "aggregation", "manager" are reduced to a single letter ("A", "A", "M")
                    acronymChars.Add(char.ToUpperInvariant(clean[0]));
                }

                if (acronymChars.Count >= maxLen) break;
            }
            return new string(acronymChars.ToArray());
        }

        private static readonly Regex NodeWithQuotedLabel = new Regex(
            @"(\w+)([\[\(\{>\/]{1,2})\s*([""'])(.+?)\3\s*([\]\)\}>\/]{1,2})",
            RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly Regex NodeWithUnquotedLabel = new Regex(
            @"(\w+)([\[\(\{>\/]{1,2})([^\]\)\}""']+?)([\]\)\}>\/]{1,2})",
            RegexOptions.Compiled);
    }
}
