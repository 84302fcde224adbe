/*
 * Merges the formatting facts extracted from several training documents into one
 * DocumentFormatProfile, and returns it with a confidence score. Aggregate keeps only completed
 * documents that have extracted facts. It builds a weight per document, keyed by file path, and
 * then builds each profile section (paragraph styles, table, list, page layout) from those weights
 * and the options. Inline, diagram, chart and image settings use defaults. Numbers are converted
 * to a working unit (points, inches, line multiples), averaged and converted back, while strings
 * take the most frequent or the first value and booleans take a majority.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelbeTo.Core.Models.AI;
using BelbeTo.Core.Models.Formatting;

namespace BelbeTo.Core.Services.AI;

/// <summary>
/// Has no fields, so one instance carries no state from one Aggregate call to the next.
/// </summary>
public class ProfileAggregator : IProfileAggregator
{
    /// <summary>
    /// Throws ArgumentException for a null or empty list and InvalidOperationException when no
    /// document qualifies; otherwise it returns the finished profile paired with a score in the
    /// range 0 to 1.
    /// </summary>
    public (DocumentFormatProfile Profile, double ConfidenceScore) Aggregate(
        List<TrainingDocument> documents,
        AggregationOptions options)
    {
        if (documents == null || documents.Count == 0)
        {
            throw new ArgumentException("At least one document is required for aggregation", nameof(documents));
        }

        // Documents that are not Completed or have null ExtractedFacts are dropped here. Every
        // helper below dereferences ExtractedFacts with the null-forgiving operator, so this
        // filter has to come first.
        var validDocs = documents.Where(d => d.Status == DocumentStatus.Completed && d.ExtractedFacts != null).ToList();
        if (validDocs.Count == 0)
        {
            throw new InvalidOperationException("No documents with successfully extracted styles found");
        }

        // Calculate document weights
        var weights = CalculateWeights(validDocs, options);

        // Aggregate styles
        var profile = new DocumentFormatProfile
        {
            Name = $"Trained_{DateTime.UtcNow:yyyyMMdd_HHmmss}",
            Description = $"Trained from {validDocs.Count} document(s)",
            CreatedDate = DateTime.UtcNow,
            ModifiedDate = DateTime.UtcNow
        };

        // Aggregate paragraph styles
        profile.ParagraphStyles = AggregateParagraphStyles(validDocs, weights, options);

        // Use default inline styles
        profile.InlineStyles = InlineStyleDefinition.CreateDefault();

        // Aggregate table style
        profile.TableStyle = AggregateTableStyle(validDocs, weights, options);

        // Aggregate list style
        profile.ListStyle = AggregateListStyle(validDocs, weights, options);

        // Aggregate page layout
        profile.PageLayout = AggregatePageLayout(validDocs, weights, options);

        // Aggregate image sizing
        profile.ImageSizes = AggregateImageSizing(validDocs, weights);

        // Use default diagram and chart styles
        profile.DiagramStyles = DiagramStyleSet.CreateDefault();
        profile.ChartStyleAssignments = ChartStyleAssignmentDefinition.CreateDefault();

        // Calculate confidence score
        profile.AiDiagramContextProfileName = "General";
        // The score is computed from the filtered documents' raw style facts, not from the
        // aggregated values written into the profile.
        var confidenceScore = CalculateConfidenceScore(validDocs, profile, options);

        return (profile, confidenceScore);
    }

    /// <summary>
    /// Starts from doc.Weight when UseWeighting is set, otherwise 1.0, then optionally scales by
    /// recency and normalises so the weights sum to 1. Each helper reads these weights back by
    /// FilePath, so every filtered document must get an entry here.
    /// </summary>
    private Dictionary<string, double> CalculateWeights(List<TrainingDocument> documents, AggregationOptions options)
    {
        var weights = new Dictionary<string, double>();

        foreach (var doc in documents)
        {
            double weight = options.UseWeighting ? doc.Weight : 1.0;

            // Apply recency weighting if enabled
            if (options.PreferRecentDocuments && File.Exists(doc.FilePath))
            {
                var fileInfo = new FileInfo(doc.FilePath);
                var daysSinceModified = (DateTime.UtcNow - fileInfo.LastWriteTimeUtc).TotalDays;

                // Boost weight for documents modified in last 30 days
                if (daysSinceModified < 30)
                {
                    // Files modified less than 30 days ago are scaled by the multiplier times
                    // exp(-days/30). For example, with a multiplier of 2 and a file 15 days old,
                    // the factor is 2 × e^-0.5 ≈ 1.21. Files 30 or more days old are left
                    // unchanged.
                    weight *= options.RecencyWeightMultiplier * Math.Exp(-daysSinceModified / 30.0);
                }
            }

            // The key is the file path, so two documents with the same path share one entry: the
            // later one overwrites the earlier, and that entry is counted once in the total.
            weights[doc.FilePath] = weight;
        }

        // Normalize weights
        var totalWeight = weights.Values.Sum();
        // Dividing by the total makes the weights sum to 1, so raw weights 1 and 3 become 0.25 and
        // 0.75. When the total is 0, the raw weights are returned unchanged.
        if (totalWeight > 0)
        {
            var normalizedWeights = new Dictionary<string, double>();
            foreach (var kvp in weights)
            {
                normalizedWeights[kvp.Key] = kvp.Value / totalWeight;
            }
            return normalizedWeights;
        }

        return weights;
    }

    /// <summary>
    /// Produces one style per name that enough documents share, merging each attribute separately,
    /// and then adds defaults for any required style that is still absent.
    /// </summary>
    private Dictionary<string, ParagraphStyleDefinition> AggregateParagraphStyles(
        List<TrainingDocument> documents,
        Dictionary<string, double> weights,
        AggregationOptions options)
    {
        var result = new Dictionary<string, ParagraphStyleDefinition>();

        // Collect all unique style names across documents
        var allStyleNames = documents
            .SelectMany(d => d.ExtractedFacts!.Styles.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Names are de-duplicated ignoring case, so when spellings differ only in case, the first
        // one seen is kept as the style name.
        foreach (var styleName in allStyleNames)
        {
            var styleInstances = documents
                .Where(d => d.ExtractedFacts!.Styles.ContainsKey(styleName))
                .Select(d => (Document: d, Style: d.ExtractedFacts!.Styles[styleName]))
                .ToList();

            // Skip if consensus threshold not met
            if ((double)styleInstances.Count / documents.Count < options.MinimumConsensusThreshold)
            {
                continue;
            }

            // Aggregate numeric values
            var fontSize = AggregateNumericValue(
                styleInstances.Select(si => si.Style.FontSizeHalfPoints.HasValue ? si.Style.FontSizeHalfPoints.Value / 2.0 : (double?)null).ToList(),
                styleInstances.Select(si => weights[si.Document.FilePath]).ToList(),
                options);

            // Aggregate boolean values
            var bold = AggregateBoolean(
                styleInstances.Select(si => si.Style.Bold).ToList(),
                styleInstances.Select(si => weights[si.Document.FilePath]).ToList());

            var italic = AggregateBoolean(
                styleInstances.Select(si => si.Style.Italic).ToList(),
                styleInstances.Select(si => weights[si.Document.FilePath]).ToList());

            var underline = AggregateBoolean(
                styleInstances.Select(si => si.Style.Underline).ToList(),
                styleInstances.Select(si => weights[si.Document.FilePath]).ToList());

            var alignment = AggregateStringValue(
                styleInstances.Select(si => si.Style.Alignment).ToList(),
                styleInstances.Select(si => weights[si.Document.FilePath]).ToList(),
                options);

            var shading = AggregateStringValue(
                styleInstances.Select(si => si.Style.ShadingColor).ToList(),
                styleInstances.Select(si => weights[si.Document.FilePath]).ToList(),
                options);

            var basedOn = AggregateStringValue(
                styleInstances.Select(si => si.Style.BasedOn).ToList(),
                styleInstances.Select(si => weights[si.Document.FilePath]).ToList(),
                options);

            // Spacing values are divided by 20 to turn twentieths of a point into points, and
            // multiplied by 20 again when the style is built.
            var spaceBefore = AggregateNumericValue(
                styleInstances.Select(si => si.Style.SpaceBefore.HasValue ? si.Style.SpaceBefore.Value / 20.0 : (double?)null).ToList(),
                styleInstances.Select(si => weights[si.Document.FilePath]).ToList(),
                options);

            var spaceAfter = AggregateNumericValue(
                styleInstances.Select(si => si.Style.SpaceAfter.HasValue ? si.Style.SpaceAfter.Value / 20.0 : (double?)null).ToList(),
                styleInstances.Select(si => weights[si.Document.FilePath]).ToList(),
                options);

            // Line spacing is divided by 240, so 360 becomes 1.5 lines; the result is scaled back
            // by 240 when the style is built.
            var lineSpacing = AggregateNumericValue(
                styleInstances.Select(si => si.Style.LineSpacing.HasValue ? si.Style.LineSpacing.Value / 240.0 : (double?)null).ToList(),
                styleInstances.Select(si => weights[si.Document.FilePath]).ToList(),
                options);

            // Indents are averaged in their stored unit with no conversion.
            var indentLeft = AggregateNumericValue(
                styleInstances.Select(si => si.Style.IndentLeft.HasValue ? (double?)si.Style.IndentLeft.Value : null).ToList(),
                styleInstances.Select(si => weights[si.Document.FilePath]).ToList(),
                options);

            var indentRight = AggregateNumericValue(
                styleInstances.Select(si => si.Style.IndentRight.HasValue ? (double?)si.Style.IndentRight.Value : null).ToList(),
                styleInstances.Select(si => weights[si.Document.FilePath]).ToList(),
                options);

            var indentFirstLine = AggregateNumericValue(
                styleInstances.Select(si => si.Style.IndentFirstLine.HasValue ? (double?)si.Style.IndentFirstLine.Value : null).ToList(),
                styleInstances.Select(si => weights[si.Document.FilePath]).ToList(),
                options);

            // Create aggregated style
            var aggregatedStyle = new ParagraphStyleDefinition
            {
                StyleId = styleName,
                StyleName = styleName,
                FontFamily = AggregateFontFamily(styleInstances, weights, options) ?? "Calibri",
                FontSize = fontSize.HasValue ? (int)Math.Round(fontSize.Value * 2) : 22,
                Bold = bold ?? false,
                Italic = italic ?? false,
                Underline = underline ?? false,
                Color = AggregateColor(styleInstances, weights, options),
                Alignment = NormalizeParagraphAlignment(alignment),
                SpaceBefore = spaceBefore.HasValue ? (int?)Math.Round(spaceBefore.Value * 20) : null,
                SpaceAfter = spaceAfter.HasValue ? (int?)Math.Round(spaceAfter.Value * 20) : null,
                LineSpacing = lineSpacing.HasValue ? (int?)Math.Round(lineSpacing.Value * 240) : null,
                IndentLeft = indentLeft.HasValue ? (int?)Math.Round(indentLeft.Value) : null,
                IndentRight = indentRight.HasValue ? (int?)Math.Round(indentRight.Value) : null,
                IndentFirstLine = indentFirstLine.HasValue ? (int?)Math.Round(indentFirstLine.Value) : null,
                ShadingColor = shading,
                BasedOn = basedOn
            };

            result[styleName] = aggregatedStyle;
        }

        // This runs after the consensus filter, so a required style dropped by the threshold still
        // ends up present with its default definition.
        EnsureBasicStyles(result);

        return result;
    }

    /// <summary>
    /// A required style counts as present under any casing, so an extracted "heading1" stops a
    /// default "Heading1" from being added next to it.
    /// </summary>
    private void EnsureBasicStyles(Dictionary<string, ParagraphStyleDefinition> styles)
    {
        var required = new[]
        {
            "Normal",
            "Heading1",
            "Heading2",
            "Heading3",
            "Heading4",
            "Heading5",
            "Heading6",
            "CodeBlock",
            "Caption"
        };

        foreach (var styleId in required)
        {
            if (!HasParagraphStyle(styles, styleId))
            {
                styles[styleId] = CreateDefaultParagraphStyle(styleId);
            }
        }
    }

    private static bool HasParagraphStyle(Dictionary<string, ParagraphStyleDefinition> styles, string styleId)
    {
        return styles.Keys.Any(k => string.Equals(k, styleId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any name outside the required list falls back to the Normal definition.
    /// </summary>
    private ParagraphStyleDefinition CreateDefaultParagraphStyle(string styleName)
    {
        return styleName switch
        {
            "Normal" => ParagraphStyleDefinition.CreateNormal(),
            "Heading1" => ParagraphStyleDefinition.CreateHeading(1),
            "Heading2" => ParagraphStyleDefinition.CreateHeading(2),
            "Heading3" => ParagraphStyleDefinition.CreateHeading(3),
            "Heading4" => ParagraphStyleDefinition.CreateHeading(4),
            "Heading5" => ParagraphStyleDefinition.CreateHeading(5),
            "Heading6" => ParagraphStyleDefinition.CreateHeading(6),
            "CodeBlock" => ParagraphStyleDefinition.CreateCodeBlock(),
            "Caption" => ParagraphStyleDefinition.CreateCaption(),
            _ => ParagraphStyleDefinition.CreateNormal()
        };
    }

    /// <summary>
    /// Only documents that have a table style take part; if none do, the full default is returned.
    /// The weighted average divides by the sum of the weights it uses, so the subset needs no
    /// renormalising.
    /// </summary>
    private TableStyleDefinition AggregateTableStyle(
        List<TrainingDocument> documents,
        Dictionary<string, double> weights,
        AggregationOptions options)
    {
        var tableStyles = documents
            .Where(d => d.ExtractedFacts!.TableStyle != null)
            .Select(d => new { Document = d, Style = d.ExtractedFacts!.TableStyle! })
            .ToList();

        if (tableStyles.Count == 0)
        {
            return TableStyleDefinition.CreateDefault();
        }

        var borderColor = AggregateStringValue(
            tableStyles.Select(ts => ts.Style.BorderColor).ToList(),
            tableStyles.Select(ts => weights[ts.Document.FilePath]).ToList(),
            options);

        var borderStyle = AggregateStringValue(
            tableStyles.Select(ts => ts.Style.BorderStyle).ToList(),
            tableStyles.Select(ts => weights[ts.Document.FilePath]).ToList(),
            options);

        var borderSize = AggregateNumericValue(
            tableStyles.Select(ts => ts.Style.BorderSizeEighthPoints.HasValue ? (double?)ts.Style.BorderSizeEighthPoints.Value : null).ToList(),
            tableStyles.Select(ts => weights[ts.Document.FilePath]).ToList(),
            options);

        var headerBgColor = AggregateStringValue(
            tableStyles.Select(ts => ts.Style.HeaderBackgroundColor).ToList(),
            tableStyles.Select(ts => weights[ts.Document.FilePath]).ToList(),
            options);

        var headerBold = AggregateBoolean(
            tableStyles.Select(ts => ts.Style.HeaderBold).ToList(),
            tableStyles.Select(ts => weights[ts.Document.FilePath]).ToList());

        var headerTextColor = AggregateStringValue(
            tableStyles.Select(ts => ts.Style.HeaderTextColor).ToList(),
            tableStyles.Select(ts => weights[ts.Document.FilePath]).ToList(),
            options);

        var headerAlignment = AggregateStringValue(
            tableStyles.Select(ts => ts.Style.HeaderAlignment).ToList(),
            tableStyles.Select(ts => weights[ts.Document.FilePath]).ToList(),
            options);

        var cellBgColor = AggregateStringValue(
            tableStyles.Select(ts => ts.Style.CellBackgroundColor).ToList(),
            tableStyles.Select(ts => weights[ts.Document.FilePath]).ToList(),
            options);

        var cellPadding = AggregateNumericValue(
            tableStyles.Select(ts => ts.Style.CellPaddingTwips.HasValue ? (double?)ts.Style.CellPaddingTwips.Value : null).ToList(),
            tableStyles.Select(ts => weights[ts.Document.FilePath]).ToList(),
            options);

        var cellAlignment = AggregateStringValue(
            tableStyles.Select(ts => ts.Style.CellAlignment).ToList(),
            tableStyles.Select(ts => weights[ts.Document.FilePath]).ToList(),
            options);

        // Starts from the default and overrides only the fields that aggregated to a value, so a
        // fact that no document supplied keeps its default. AggregateStringValue already returns
        // null for blank strings, so the null checks and the IsNullOrWhiteSpace checks pass the
        // same values.
        var tableStyle = TableStyleDefinition.CreateDefault();

        if (borderColor != null) tableStyle.Borders.Color = borderColor;
        if (!string.IsNullOrWhiteSpace(borderStyle)) tableStyle.Borders.Style = borderStyle;
        // Border size stays in eighth-points and is only rounded to the nearest whole value.
        if (borderSize.HasValue) tableStyle.Borders.Size = (int)Math.Round(borderSize.Value);
        if (headerBgColor != null) tableStyle.Header.BackgroundColor = headerBgColor;
        if (headerBold.HasValue) tableStyle.Header.TextBold = headerBold.Value;
        if (headerTextColor != null) tableStyle.Header.TextColor = headerTextColor;
        if (!string.IsNullOrWhiteSpace(headerAlignment)) tableStyle.Header.Alignment = NormalizeTableAlignment(headerAlignment);
        if (cellBgColor != null) tableStyle.Cell.BackgroundColor = cellBgColor;
        if (cellPadding.HasValue) tableStyle.Cell.Padding = (int)Math.Round(cellPadding.Value);
        if (!string.IsNullOrWhiteSpace(cellAlignment)) tableStyle.Cell.Alignment = NormalizeTableAlignment(cellAlignment);

        return tableStyle;
    }

    /// <summary>
    /// Same pattern as the table style: only documents that have a list style count, and the
    /// default list is returned when none do.
    /// </summary>
    private ListStyleDefinition AggregateListStyle(
        List<TrainingDocument> documents,
        Dictionary<string, double> weights,
        AggregationOptions options)
    {
        var listStyles = documents
            .Where(d => d.ExtractedFacts!.ListStyle != null)
            .Select(d => new { Document = d, Style = d.ExtractedFacts!.ListStyle! })
            .ToList();

        if (listStyles.Count == 0)
        {
            return ListStyleDefinition.CreateDefault();
        }

        var bulletChar = AggregateStringValue(
            listStyles.Select(ls => ls.Style.UnorderedBulletCharacter).ToList(),
            listStyles.Select(ls => weights[ls.Document.FilePath]).ToList(),
            options);

        var numberFormat = AggregateStringValue(
            listStyles.Select(ls => ls.Style.OrderedNumberFormat).ToList(),
            listStyles.Select(ls => weights[ls.Document.FilePath]).ToList(),
            options);

        var numberSuffix = AggregateStringValue(
            listStyles.Select(ls => ls.Style.OrderedNumberSuffix).ToList(),
            listStyles.Select(ls => weights[ls.Document.FilePath]).ToList(),
            options);

        var unorderedIndent = AggregateNumericValue(
            listStyles.Select(ls => ls.Style.UnorderedIndentTwips.HasValue ? (double?)ls.Style.UnorderedIndentTwips.Value : null).ToList(),
            listStyles.Select(ls => weights[ls.Document.FilePath]).ToList(),
            options);

        var unorderedHanging = AggregateNumericValue(
            listStyles.Select(ls => ls.Style.UnorderedHangingIndentTwips.HasValue ? (double?)ls.Style.UnorderedHangingIndentTwips.Value : null).ToList(),
            listStyles.Select(ls => weights[ls.Document.FilePath]).ToList(),
            options);

        var orderedIndent = AggregateNumericValue(
            listStyles.Select(ls => ls.Style.OrderedIndentTwips.HasValue ? (double?)ls.Style.OrderedIndentTwips.Value : null).ToList(),
            listStyles.Select(ls => weights[ls.Document.FilePath]).ToList(),
            options);

        var orderedHanging = AggregateNumericValue(
            listStyles.Select(ls => ls.Style.OrderedHangingIndentTwips.HasValue ? (double?)ls.Style.OrderedHangingIndentTwips.Value : null).ToList(),
            listStyles.Select(ls => weights[ls.Document.FilePath]).ToList(),
            options);

        var listStyle = ListStyleDefinition.CreateDefault();

        if (bulletChar != null) listStyle.UnorderedList.BulletCharacter = bulletChar;
        // The merged number format replaces the default only when ListStyleFormatter accepts it;
        // otherwise the default format is kept.
        if (ListStyleFormatter.IsSupportedOrderedFormat(numberFormat)) listStyle.OrderedList.NumberFormat = numberFormat;
        if (numberSuffix != null) listStyle.OrderedList.NumberSuffix = numberSuffix;
        if (unorderedIndent.HasValue) listStyle.UnorderedList.IndentLevel1 = (int)Math.Round(unorderedIndent.Value);
        if (unorderedHanging.HasValue) listStyle.UnorderedList.HangingIndent = (int)Math.Round(unorderedHanging.Value);
        if (orderedIndent.HasValue) listStyle.OrderedList.IndentLevel1 = (int)Math.Round(orderedIndent.Value);
        if (orderedHanging.HasValue) listStyle.OrderedList.HangingIndent = (int)Math.Round(orderedHanging.Value);

        return listStyle;
    }

    /// <summary>
    /// Every filtered document contributes its layout. Margins are averaged in inches, while page
    /// size and orientation take the most common value.
    /// </summary>
    private PageLayoutDefinition AggregatePageLayout(
        List<TrainingDocument> documents,
        Dictionary<string, double> weights,
        AggregationOptions options)
    {
        var layouts = documents.Select(d => (Document: d, Layout: d.ExtractedFacts!.Layout)).ToList();

        // Twips are divided by 1440 to get inches; for example, 1800 twips becomes 1.25 in and
        // rounds back to 1800 below.
        var marginTop = AggregateNumericValue(
            layouts.Select(l => l.Layout.MarginTopTwips.HasValue ? (double?)(l.Layout.MarginTopTwips.Value / 1440.0) : null).ToList(),
            layouts.Select(l => weights[l.Document.FilePath]).ToList(),
            options);

        var marginBottom = AggregateNumericValue(
            layouts.Select(l => l.Layout.MarginBottomTwips.HasValue ? (double?)(l.Layout.MarginBottomTwips.Value / 1440.0) : null).ToList(),
            layouts.Select(l => weights[l.Document.FilePath]).ToList(),
            options);

        var marginLeft = AggregateNumericValue(
            layouts.Select(l => l.Layout.MarginLeftTwips.HasValue ? (double?)(l.Layout.MarginLeftTwips.Value / 1440.0) : null).ToList(),
            layouts.Select(l => weights[l.Document.FilePath]).ToList(),
            options);

        var marginRight = AggregateNumericValue(
            layouts.Select(l => l.Layout.MarginRightTwips.HasValue ? (double?)(l.Layout.MarginRightTwips.Value / 1440.0) : null).ToList(),
            layouts.Select(l => weights[l.Document.FilePath]).ToList(),
            options);

        // The defaults, 12240 × 15840 twips, are 8.5 × 11 inches. Ties between sizes go to the
        // value seen first.
        var pageWidth = AggregateMostCommonInt(layouts.Select(l => l.Layout.PageWidthTwips)) ?? 12240;
        var pageHeight = AggregateMostCommonInt(layouts.Select(l => l.Layout.PageHeightTwips)) ?? 15840;

        // The value is compared case-insensitively below, where anything other than "landscape"
        // becomes Portrait.
        var orientation = (AggregateMostCommonString(layouts.Select(l => l.Layout.Orientation)) ?? "portrait");

        string pageSize;
        // Only these exact width and height pairs get a name; every other pair, including the same
        // sizes with width and height swapped, is labelled Custom.
        if (pageWidth == 12240 && pageHeight == 15840) pageSize = "Letter";
        else if (pageWidth == 11906 && pageHeight == 16838) pageSize = "A4";
        else if (pageWidth == 12240 && pageHeight == 20160) pageSize = "Legal";
        else pageSize = "Custom";

        return new PageLayoutDefinition
        {
            PageSize = pageSize,
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            Orientation = orientation.ToUpperInvariant() == "LANDSCAPE" ? "Landscape" : "Portrait",
            MarginTop = (int)Math.Round((marginTop ?? 1.0) * 1440),
            MarginBottom = (int)Math.Round((marginBottom ?? 1.0) * 1440),
            MarginLeft = (int)Math.Round((marginLeft ?? 1.0) * 1440),
            MarginRight = (int)Math.Round((marginRight ?? 1.0) * 1440)
        };
    }

    private ImageSizeProfileDefinition AggregateImageSizing(
        List<TrainingDocument> documents,
        Dictionary<string, double> weights)
    {
        // Use default settings
        return ImageSizeProfileDefinition.CreateDefault();
    }

    /// <summary>
    /// Projects each instance to its font family and to the weight of its document, keeping both
    /// lists in the same order, before handing them to the shared string merge.
    /// </summary>
    private string? AggregateFontFamily(
        List<(TrainingDocument Document, StyleDefinition Style)> instances,
        Dictionary<string, double> weights,
        AggregationOptions options)
    {
        var values = instances.Select(i => i.Style.FontFamily).ToList();
        var instanceWeights = instances.Select(i => weights[i.Document.FilePath]).ToList();
        return AggregateStringValue(values, instanceWeights, options);
    }

    /// <summary>
    /// Same projection as the font family, applied to the style's color.
    /// </summary>
    private string? AggregateColor(
        List<(TrainingDocument Document, StyleDefinition Style)> instances,
        Dictionary<string, double> weights,
        AggregationOptions options)
    {
        var values = instances.Select(i => i.Style.Color).ToList();
        var instanceWeights = instances.Select(i => weights[i.Document.FilePath]).ToList();
        return AggregateStringValue(values, instanceWeights, options);
    }

    /// <summary>
    /// Null and whitespace-only values are ignored, and null is returned when none remain.
    /// </summary>
    private string? AggregateStringValue(
        List<string?> values,
        List<double> weights,
        AggregationOptions options)
    {
        var nonNullValues = values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
        if (nonNullValues.Count == 0) return null;

        // For strings, use the most frequent value for MajorityRule, otherwise the first value
        if (options.ConflictResolution == ConflictResolutionStrategy.MajorityRule)
        {
            // Values are grouped ignoring case, and the key keeps the first spelling. For example,
            // ["Arial", "arial", "Times"] returns "Arial". Because OrderByDescending is stable, a
            // tie goes to the value that appears first.
            var grouped = nonNullValues.GroupBy(v => v, StringComparer.OrdinalIgnoreCase);
            var ordered = grouped.OrderByDescending(g => g.Count());
            return ordered.First().Key;
        }

        // Under any other strategy, the first non-blank value in document order wins.
        return nonNullValues.First();
    }

    /// <summary>
    /// Drops nulls while keeping each remaining value paired with the weight at the same index.
    /// </summary>
    private double? AggregateNumericValue(
        List<double?> values,
        List<double> weights,
        AggregationOptions options)
    {
        var nonNullValues = values.Where(v => v != null).Select(v => v!.Value).ToList();
        if (nonNullValues.Count == 0) return null;
        // Weights are selected by original index so they stay aligned after the nulls are removed.
        var nonNullWeights = values.Select((v, i) => (Value: v, Index: i)).Where(p => p.Value != null).Select(p => weights[p.Index]).ToList();

        // Average or weighted average
        if (options.ConflictResolution == ConflictResolutionStrategy.Average && options.UseWeighting)
        {
            double weightedSum = 0;
            double totalWeight = 0;
            for (int i = 0; i < nonNullValues.Count; i++)
            {
                weightedSum += nonNullValues[i] * nonNullWeights[i];
                totalWeight += nonNullWeights[i];
            }
            // If the remaining weights sum to zero, the plain mean is used so there is no division
            // by zero.
            return totalWeight > 0 ? weightedSum / totalWeight : nonNullValues.Average();
        }

        return nonNullValues.Average();
    }

    /// <summary>
    /// A strict majority is needed for true, so a tie returns false; for example, 2 true and 2
    /// false gives false. Null is returned only when every input is null.
    /// </summary>
    private bool? AggregateBoolean(
        List<bool?> values,
        List<double> weights)
    {
        var nonNullValues = values.Where(v => v != null).Select(v => v!.Value).ToList();
        if (nonNullValues.Count == 0) return null;

        // Majority rule
        int trueCount = nonNullValues.Count(v => v);
        int falseCount = nonNullValues.Count - trueCount;

        return trueCount > falseCount;
    }

    /// <summary>
    /// Returns the most frequent value, breaking ties by first position. For example, [11906,
    /// 12240, 12240, 11906] is a 2–2 tie, and 11906 wins because it appears first.
    /// </summary>
    private static int? AggregateMostCommonInt(IEnumerable<int?> values)
    {
        var nonNullValues = values.Where(v => v != null).Select(v => v!.Value).ToList();
        if (nonNullValues.Count == 0) return null;

        var grouped = nonNullValues.GroupBy(v => v);
        var ordered = grouped.OrderByDescending(g => g.Count()).ThenBy(g => nonNullValues.IndexOf(g.Key));
        return ordered.First().Key;
    }

    /// <summary>
    /// Blank entries are skipped and the rest are grouped ignoring case. The stable sort gives a
    /// tie to the value that appears first.
    /// </summary>
    private static string? AggregateMostCommonString(IEnumerable<string?> values)
    {
        var nonNullValues = values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!).ToList();
        if (nonNullValues.Count == 0) return null;

        var grouped = nonNullValues.GroupBy(v => v, StringComparer.OrdinalIgnoreCase);
        var ordered = grouped.OrderByDescending(g => g.Count());
        return ordered.First().Key;
    }

    /// <summary>
    /// Matching ignores case. Null or any unrecognised value maps to Left, and "both" is kept as
    /// its own value.
    /// </summary>
    private static string NormalizeParagraphAlignment(string? alignment)
    {
        return alignment?.ToLowerInvariant() switch
        {
            "center" => "Center",
            "right" => "Right",
            "both" => "Both",
            _ => "Left"
        };
    }

    /// <summary>
    /// Table cells accept only center and right; every other value, including "both", maps to Left.
    /// </summary>
    private static string NormalizeTableAlignment(string? alignment)
    {
        return alignment?.ToLowerInvariant() switch
        {
            "center" => "Center",
            "right" => "Right",
            _ => "Left"
        };
    }

    /// <summary>
    /// The score is the share of all style entries, across all documents, that use the single most
    /// frequent font family. The factors counter averages whatever factors applied, and 0.5 is
    /// returned when no font family is present at all.
    /// </summary>
    private double CalculateConfidenceScore(List<TrainingDocument> documents, DocumentFormatProfile profile, AggregationOptions options)
    {
        double score = 0.0;
        int factors = 0;

        // Factor 1: Consensus in style fonts
        var fontFamilies = documents
            .SelectMany(d => d.ExtractedFacts!.Styles.Values)
            .Select(s => s.FontFamily)
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .ToList();

        if (fontFamilies.Count > 0)
        {
            // Grouping here uses the default case-sensitive comparer, so "Calibri" and "calibri"
            // count as different families. For example, 7 Calibri out of 10 entries gives 0.7.
            var mostCommonFamily = fontFamilies.GroupBy(f => f).OrderByDescending(g => g.Count()).First();
            var consensusRatio = (double)mostCommonFamily.Count() / fontFamilies.Count;
            score += consensusRatio;
            factors++;
        }

        if (factors > 0)
        {
            return score / factors;
        }

        return 0.5;
    }
}
