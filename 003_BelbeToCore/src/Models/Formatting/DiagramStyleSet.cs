namespace BelbeTo.Core.Models.Formatting
{
    /// <summary>
    /// Collection of diagram styles held by a document format profile.
    /// </summary>
    public class DiagramStyleSet
    {
        public List<DiagramStyleDefinition> Styles { get; set; } = new List<DiagramStyleDefinition>();

        // ==================== LOGIC ====================

        /// <summary>Get a style by name (case-insensitive).</summary>
        public DiagramStyleDefinition? GetByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;

            // Returns the first match only; duplicate names that differ in case can coexist, and
            // later ones are hidden from lookup.
            return Styles.FirstOrDefault(s =>
                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Get all styles of a specific kind.</summary>
        public List<DiagramStyleDefinition> GetByKind(DiagramKind kind)
        {
            return Styles.Where(s => s.DiagramKind == kind).ToList();
        }

        /// <summary>Add or update a style.</summary>
        public void Upsert(DiagramStyleDefinition style)
        {
            // Replaces at most one style with the same name, ignoring case, and appends the new
            // one at the end, so list order changes on update.
            if (style == null) throw new ArgumentNullException(nameof(style));

            var existing = GetByName(style.Name);
            if (existing != null)
            {
                Styles.Remove(existing);
            }

            Styles.Add(style);
        }

        /// <summary>Remove a style by name.</summary>
        public bool Remove(string name)
        {
            var style = GetByName(name);
            // Removes only the first match; further duplicates with the same name stay in the
            // list.
            return style != null && Styles.Remove(style);
        }

        /// <summary>Get all style names.</summary>
        public List<string> GetStyleNames()
        {
            return Styles.Select(s => s.Name).ToList();
        }

        /// <summary>
        /// Validate style set for consistency and correctness.
        /// </summary>
        public List<string> Validate()
        {
            var errors = new List<string>();

            // Check for duplicate names
            var names = Styles.Select(s => s.Name.ToLowerInvariant()).ToList();
            var duplicates = names.GroupBy(n => n)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key);

            foreach (var dup in duplicates)
            {
                errors.Add($"Duplicate style name: '{dup}'");
            }

            // Check for empty names
            if (Styles.Any(s => string.IsNullOrWhiteSpace(s.Name)))
            {
                errors.Add($"One or more styles have empty names");
            }

            // Check scale ranges
            foreach (var style in Styles.Where(s => s.Scale <= 0 || s.Scale > 10.0f))
            {
                errors.Add($"Style '{style.Name}' has invalid scale: {style.Scale} (must be 0.1-10.0)");
            }

            // Check font sizes
            foreach (var style in Styles.Where(s => s.FontSize < 6 || s.FontSize > 72))
            {
                errors.Add($"Style '{style.Name}' has invalid font size: {style.FontSize} (must be 6-72)");
            }

            // Check label max length
            foreach (var style in Styles.Where(s => s.LabelMaxLength < 10 || s.LabelMaxLength > 200))
            {
                errors.Add($"Style '{style.Name}' has invalid label max length: {style.LabelMaxLength} (must be 10-200)");
            }

            return errors;
        }

        /// <summary>
        /// Creates the default style set with the built-in neutral flow, sequence, class and
        /// state styles plus the architecture and directory tree styles.
        /// </summary>
        public static DiagramStyleSet CreateDefault()
        {
            // Every call builds new style instances, so profiles created from it share no style
            // objects.
            return new DiagramStyleSet
            {
                Styles = new List<DiagramStyleDefinition>
                {
                    DiagramStyleDefinition.CreateNeutralFlow(),
                    DiagramStyleDefinition.CreateNeutralSequence(),
                    DiagramStyleDefinition.CreateNeutralClass(),
                    DiagramStyleDefinition.CreateNeutralState(),
                    DiagramStyleDefinition.CreateArchitecture(),
                    DiagramStyleDefinition.CreateDirectoryTree()
                }
            };
        }
    }
}
