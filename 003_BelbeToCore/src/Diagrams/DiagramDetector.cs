/*
 * Finds places in a markdown document where a Mermaid diagram could be added, and produces fenced
 * Mermaid code for them. DetectAndGenerateDiagramsAsync is the entry point. It first gathers
 * non-mermaid fenced blocks that look like ASCII art and asks the optional LocalMermaidGenerator
 * to convert them. It then splits the document into heading sections and, for each, tries a
 * deterministic builder before the generator. If those paths yield nothing, regex detectors for
 * inheritance, numbered steps, interactions and state transitions run instead.
 * DetermineDiagramType picks each section's type from title cues, the context profile's situation
 * map, keyword rules and the enabled or preferred types, in that order. The two profiles are only
 * read after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LoggerFactory = BelbeTo.Core.Services.LoggerFactory;
using BelbeTo.Core.Services.AI;
using BelbeTo.Core.Models.Formatting;
using BelbeTo.Core.Models;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeTo.Core.Diagrams;

public class DiagramDetector
{
    /// <summary>
    /// Optional; when null, or when IsAvailableAsync reports false, no ASCII conversion or
    /// per-section generation happens and only the rule-based detectors can produce diagrams.
    /// </summary>
    private readonly LocalMermaidGenerator? _aiGenerator;
    /// <summary>
    /// Optional; its PreferredDiagramTypes restrict type choice only when the context profile has
    /// no enabled types (see GetEffectivePreferredTypeTokens).
    /// </summary>
    private readonly DocumentFormatProfile? _formatProfile;
    /// <summary>
    /// Optional; when present it supplies the enabled type list, the situation map used by
    /// TryMatchSituation and the PreferredOrder used to break ties.
    /// </summary>
    private readonly DiagramContextProfile? _diagramContextProfile;
    
    /// <summary>
    /// All three dependencies may be null. The constructor only stores them, prepares the context
    /// profile and logs which type restrictions are in force.
    /// </summary>
    public DiagramDetector(
        LocalMermaidGenerator? aiGenerator = null,
        DocumentFormatProfile? formatProfile = null,
        DiagramContextProfile? diagramContextProfile = null)
    {
        _aiGenerator = aiGenerator;
        _formatProfile = formatProfile;
        _diagramContextProfile = diagramContextProfile;
        // Called once here, before the enabled type names are read for the log line below and
        // before any detection reads the profile.
        _diagramContextProfile?.EnsureCatalogCoverage();

        if (_diagramContextProfile != null)
        {
            LoggerFactory.Instance.Info(
                $"[DiagramDetector] Diagram context profile: {_diagramContextProfile.ProfileName}; " +
                $"enabled: {string.Join(", ", _diagramContextProfile.GetEnabledDiagramTypeNames())}");
        }

        if (_formatProfile != null)
        {
            LoggerFactory.Instance.Info("[DiagramDetector] Initialized with format profile: " + _formatProfile.Name);
            // A null or empty list means no preference from the format profile, which matches how
            // GetEffectivePreferredTypeTokens treats it.
            if (_formatProfile.PreferredDiagramTypes != null && _formatProfile.PreferredDiagramTypes.Count > 0)
            {
                LoggerFactory.Instance.Info(
                    "[DiagramDetector] Preferred diagram types: " + string.Join(", ", _formatProfile.PreferredDiagramTypes));
            }
            else
            {
                Console.WriteLine("[DiagramDetector] No preferred diagram types on format profile (using context/auto-detection)");
            }
        }
        else if (_diagramContextProfile == null)
        {
            Console.WriteLine("[DiagramDetector] No format or diagram-context profile provided");
        }
    }
    
    /// <summary>
    /// Analyze markdown content and identify sections that would benefit from diagrams
    /// AI-powered analysis with fallback to rule-based detection
    /// </summary>
    public async Task<List<DetectedDiagram>> DetectAndGenerateDiagramsAsync(
        string markdownContent,
        CancellationToken cancellationToken = default,
        IProgress<int>? progress = null,
        int? maxDiagrams = null)
    {
        // Blank input returns an empty list without checking or calling the generator.
        if (string.IsNullOrWhiteSpace(markdownContent))
            return new List<DetectedDiagram>();

        var diagrams = new List<DetectedDiagram>();

        // First, detect any ASCII art diagrams
        var asciiDiagrams = DetectAsciiArtDiagrams(markdownContent);
        // The ASCII scan always runs, but its results are only used when the generator is
        // available. Otherwise they are counted and dropped.
        if (asciiDiagrams.Count > 0)
        {
            LoggerFactory.Instance.Info($"[DiagramDetector] Found {asciiDiagrams.Count} ASCII art diagram(s) to convert");
        }

        // Availability is checked once per call. When it is false, both the ASCII conversion and
        // the per-section pass are skipped, so diagrams stays empty and the rule-based detectors
        // below run.
        if (_aiGenerator != null && await _aiGenerator.IsAvailableAsync(cancellationToken))
        {
            Console.WriteLine("[DiagramDetector] AI generator available - using AI to convert ASCII art");
            // Convert ASCII art diagrams to Mermaid using AI
            foreach (var asciiSection in asciiDiagrams)
            {
                // Checked before each block and outside the try, so a cancellation raised here
                // stops the whole call instead of being logged as a failed block.
                cancellationToken.ThrowIfCancellationRequested();
                // A failure on one block is logged and the loop moves on, so a single bad
                // conversion does not lose the others.
                try
                {
                    var mermaidCode = await _aiGenerator.GenerateMermaidAsync(
                        asciiSection.Text,
                        asciiSection.SuggestedType,
                        cancellationToken);

                    if (!string.IsNullOrWhiteSpace(mermaidCode))
                    {
                        // The sanitized text is used unless sanitizing leaves nothing, in which
                        // case the raw generator output is kept so the block is not lost.
                        var sanitized = Diagrams.MermaidSanitizer.Sanitize(mermaidCode);
                        var normalizedMermaid = string.IsNullOrWhiteSpace(sanitized) ? mermaidCode : sanitized.Trim();
                        var formattedCode = $"```mermaid\n{normalizedMermaid}\n```";
                        // InsertionLine is not set for converted ASCII blocks. Callers get only
                        // the title and InsertionHint to place them, unlike the per-section
                        // diagrams, which carry a line index.
                        diagrams.Add(new DetectedDiagram
                        {
                            Type = asciiSection.SuggestedType,
                            Title = asciiSection.Title,
                            MermaidCode = formattedCode,
                            InsertionHint = asciiSection.InsertionHint,
                            Category = asciiSection.Category
                        });

                        LoggerFactory.Instance.Info($"[AI Diagrams] Generated {asciiSection.SuggestedType} for: {asciiSection.Title}");
                    }
                }
                catch (Exception ex)
                {
                    LoggerFactory.Instance.Info($"[AI Diagrams] Failed to generate diagram: {ex.Message}");
                }
            }

            // Slots left for the per-section pass. Example: maxDiagrams 5 with 2 ASCII conversions
            // gives 3. With 6 conversions Math.Max clamps it to 0, and the section pass is
            // skipped. No limit gives int.MaxValue.
            var remainingSlots = maxDiagrams == null
                ? int.MaxValue
                : Math.Max(0, maxDiagrams.Value - diagrams.Count);

            if (remainingSlots > 0)
            {
                // asciiDiagrams.Count is passed, not the number of successful conversions, so
                // progress totals include blocks that failed to convert.
                var additionalDiagrams = await DetectWithAIAsync(
                    markdownContent,
                    cancellationToken,
                    progress,
                    asciiDiagrams.Count,
                    remainingSlots);
                // Take bounds the result again, even though DetectWithAIAsync already stops at
                // remainingSlots.
                diagrams.AddRange(additionalDiagrams.Take(remainingSlots));
            }

            // Uses >= because the list is already trimmed to the limit at this point. Reaching the
            // limit exactly still logs the message.
            if (maxDiagrams != null && diagrams.Count >= maxDiagrams.Value)
            {
                LoggerFactory.Instance.Info(
                    $"[DiagramDetector] Reached AI diagram limit ({maxDiagrams.Value}) per document (author mermaid fences still render fully)");
                Console.WriteLine(
                    $"([DiagramDetector] Reached AI diagram limit ({maxDiagrams.Value}) per document (author mermaid fences still render fully)");
            }
            LoggerFactory.Instance.Info($"[DiagramDetector] AI detected {diagrams.Count} total diagram(s)");
        }
        else
        {
            Console.WriteLine("[DiagramDetector] AI generator not available - ASCII art will remain as code blocks");
        }
        
        // Rule-based backup only when nothing was produced by AI
        if (diagrams.Count == 0)
        {
            // Reached both when the generator is unavailable and when it was available but every
            // conversion and section produced nothing. beforeCount lets added count only what the
            // detectors below contribute.
            var beforeCount = diagrams.Count;
            diagrams.AddRange(DetectClassHierarchy(markdownContent));
            diagrams.AddRange(DetectWorkflow(markdownContent));
            diagrams.AddRange(DetectSequence(markdownContent));
            // The state detector's pattern matches any "X to Y" phrase, so it runs only when the
            // document also mentions states, lifecycles or transitions.
            if (LooksLikeStateMachineContent(markdownContent))
            {
                diagrams.AddRange(DetectStateMachine(markdownContent));
            }
            var added = diagrams.Count - beforeCount;
            if (added > 0)
            {
                LoggerFactory.Instance.Info($"[DiagramDetector] Rule-based detection found {added} diagram(s)");
            }
        }
        else
        {
            LoggerFactory.Instance.Info($"[DiagramDetector] Skipping rule-based backup; AI already produced {diagrams.Count} diagram(s)");
        }
        
        // The rule-based detectors do not respect maxDiagrams on their own. DetectWorkflow can
        // emit one diagram per heading section, plus one each from the class, sequence and state
        // detectors. Example: limit 2 with 4 rule-based results keeps the first 2, which are in
        // the detector order above.
        if (maxDiagrams != null && diagrams.Count > maxDiagrams.Value)
        {
            diagrams = diagrams.Take(maxDiagrams.Value).ToList();
        }

        LoggerFactory.Instance.Info($"[DiagramDetector] Total diagrams detected: {diagrams.Count}");
        return diagrams;
    }
    
    /// <summary>
    /// Synchronous wrapper for DetectAndGenerateDiagramsAsync.
    /// WARNING: This will block the thread during AI model loading - only use from non-UI threads.
    /// </summary>
    public List<DetectedDiagram> DetectAndGenerateDiagrams(string markdownContent)
    {
        // Passes no token, progress or limit, so the whole document is processed without a cap.
        // GetResult blocks the caller until every generator call has finished.
        Console.WriteLine("[DiagramDetector] WARNING: Using synchronous version - this will block the thread during AI model loading");
        // Run async method synchronously without capturing context to avoid UI thread issues
        return DetectAndGenerateDiagramsAsync(markdownContent).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Use AI to intelligently detect and generate diagrams
    /// </summary>
    private async Task<List<DetectedDiagram>> DetectWithAIAsync(
        string content,
        CancellationToken cancellationToken,
        IProgress<int>? progress = null,
        int diagramsAlreadyGenerated = 0,
        int maxDiagramsToGenerate = int.MaxValue)
    {
        // Returns only diagrams for prose sections. The caller prepends converted ASCII diagrams
        // and applies the overall cap.
        var diagrams = new List<DetectedDiagram>();

        if (_aiGenerator == null)
            return diagrams;

        LoggerFactory.Instance.Info("[DiagramDetector] Using per-section AI approach...");

        try
        {
            // Candidate sections come in document order, so when the limit is hit the earliest
            // qualifying sections win.
            var sections = ExtractDiagramCandidateSections(content);
            LoggerFactory.Instance.Info($"[DiagramDetector] Found {sections.Count} candidate sections");

            // Calculate progress: We'll generate at most maxDiagramsToGenerate diagrams FOR NEW CONTENT
            // (DetectedDiagram list includes prior ASCII/art diagrams for progress totals).
            var totalDiagrams = Math.Min(sections.Count, maxDiagramsToGenerate) + diagramsAlreadyGenerated;
            // Starts after the ASCII blocks so progress continues from where that phase left off.
            // Example: 2 ASCII blocks, 10 sections and a limit of 3 give totalDiagrams =
            // min(10,3)+2 = 5. The first finished section reports 12+round(3*8/5 = 4.8) = 17.
            var currentDiagram = diagramsAlreadyGenerated;
            var generatedCount = 0;

            // Process each section with AI
            foreach (var section in sections)
            {
                // Stop if we've reached the per-document limit
                if (generatedCount >= maxDiagramsToGenerate)
                {
                    // generatedCount rises only for accepted diagrams, so sections that produce
                    // nothing or are dropped do not use up the limit. More sections than the limit
                    // may be visited.
                    break;
                }

                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // The deterministic builder gets the first attempt. The generator is called
                    // only when it returns blank, and generationSource records which path produced
                    // the text for the log.
                    var aiMermaid = TryBuildStructuredMermaid(section.Title, section.Text, section.SuggestedType);
                    var generationSource = !string.IsNullOrWhiteSpace(aiMermaid) ? "structured" : null;

                    if (string.IsNullOrWhiteSpace(aiMermaid))
                    {
                        aiMermaid = await _aiGenerator.GenerateMermaidAsync(
                            section.Text,
                            section.SuggestedType,
                            cancellationToken);

                        if (!string.IsNullOrWhiteSpace(aiMermaid))
                        {
                            generationSource = "AI";
                        }
                    }

                    if (string.IsNullOrWhiteSpace(aiMermaid))
                    {
                        // When the generator also returns blank, the builder is called once more
                        // and a result is labelled structured-fallback in the log.
                        aiMermaid = TryBuildStructuredMermaid(section.Title, section.Text, section.SuggestedType);
                        if (!string.IsNullOrWhiteSpace(aiMermaid))
                        {
                            generationSource = "structured-fallback";
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(aiMermaid))
                    {
                        // Sanitizing is applied whatever the source. A blank sanitizer result
                        // falls back to the unsanitized text before the usability check.
                        var sanitized = MermaidSanitizer.Sanitize(aiMermaid);
                        var normalizedMermaid = string.IsNullOrWhiteSpace(sanitized) ? aiMermaid : sanitized.Trim();
                        // A rejected result is dropped for this section, and nothing else is
                        // tried. It does not count toward maxDiagramsToGenerate.
                        if (!LooksLikeUsableMermaid(normalizedMermaid, section.SuggestedType))
                        {
                            LoggerFactory.Instance.Info(
                                $"[DiagramDetector] Dropped unusable {section.SuggestedType} for '{section.Title}' after sanitize ({generationSource})");
                        }
                        else
                        {
                            // Wrapped in a mermaid fence so the caller can insert the string
                            // straight into markdown.
                            var formattedCode = $"```mermaid\n{normalizedMermaid}\n```";
                            diagrams.Add(new DetectedDiagram
                            {
                                Type = section.SuggestedType,
                                Title = section.Title,
                                MermaidCode = formattedCode,
                                InsertionHint = section.InsertionHint,
                                Category = section.Category,
                                InsertionLine = section.EndLine
                            });
                            generatedCount++;
                            LoggerFactory.Instance.Info(
                                $"[DiagramDetector] ✓ Generated {section.SuggestedType} for '{section.Title}' at line {section.EndLine} via {generationSource}");
                        }
                    }
                    else
                    {
                        LoggerFactory.Instance.Info($"[DiagramDetector] No diagram produced for '{section.Title}' ({section.SuggestedType})");
                    }

                    // Advances for every visited section, successful or not. Progress can
                    // therefore reach its top value before the limit is met, which is why it is
                    // clamped.
                    currentDiagram++;
                    if (progress != null && totalDiagrams > 0)
                    {
                        // Progress from 12% to 20% during diagram detection
                        var diagramProgress = 12 + (int)Math.Round((currentDiagram * 8.0) / totalDiagrams);
                        // Clamped because currentDiagram can exceed totalDiagrams when sections
                        // yield nothing. Example: total 5 and current 7 gives 12+round(11.2) = 23,
                        // reported as 20.
                        progress.Report(Math.Min(diagramProgress, 20));
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    LoggerFactory.Instance.Info($"[DiagramDetector] Failed to generate diagram for section: {ex.Message}");
                    // A failed section still moves the progress bar forward, so the reported value
                    // keeps advancing.
                    currentDiagram++;
                    if (progress != null && totalDiagrams > 0)
                    {
                        var diagramProgress = 12 + (int)Math.Round((currentDiagram * 8.0) / totalDiagrams);
                        progress.Report(Math.Min(diagramProgress, 20));
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Catches failures outside the per-section try, such as during section extraction.
            // Whatever was collected so far is still returned.
            LoggerFactory.Instance.Info($"[DiagramDetector] AI generation failed: {ex.Message}");
        }

        return diagrams;
    }

    /// <summary>
    /// Intermediate record shared by the ASCII scan and the section scan before each is turned into
    /// a DetectedDiagram. The defaults give an untitled flowchart with no insertion line.
    /// </summary>
    private class DiagramCandidateSection
    {
        public string Text { get; set; } = string.Empty;
        public string Title { get; set; } = "Diagram";
        public string SuggestedType { get; set; } = "flowchart";
        public string InsertionHint { get; set; } = string.Empty;
        public DetectionCategory Category { get; set; }
        /// <summary>0-based markdown line used as the diagram insertion point.</summary>
        public int EndLine { get; set; } = -1;
    }

    /// <summary>
    /// Extract candidate content sections that should be visualized for AI consideration
    /// Now detects documents with multiple headings, each becoming a potential diagram
    /// </summary>
    private List<DiagramCandidateSection> ExtractDiagramCandidateSections(string content)
    {
        // Walks the document line by line, building one text buffer per heading section. Headings,
        // fence lines and code-block contents are not put in the buffer. Each section is handed to
        // TryAddSectionCandidate when the next heading or the end of input is reached.
        var candidates = new List<DiagramCandidateSection>();
        // Split on '\n' only. A trailing '\r' from CRLF input is removed by the Trim below, and
        // the indices i match the 0-based line numbers stored as EndLine.
        var lines = content.Split('\n');

        var currentSectionText = new StringBuilder();
        var currentTitle = "Diagram";
        var documentTitle = "";
        var bulletCount = 0;
        var numberedCount = 0;
        var insideCodeBlock = false;
        var sectionHasMermaidDiagram = false;
        var sectionStartLine = 0;
        var lastContentLineIndex = -1;

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();

            // Check if we're entering or leaving a code block
            if (line.StartsWith("```"))
            {
                // Any line starting with three backticks toggles the state, whatever its info
                // string. An unclosed fence therefore hides the rest of the document from the
                // scan.
                insideCodeBlock = !insideCodeBlock;
                // Check if this is a mermaid block starting
                if (insideCodeBlock && line.ToLower().Contains("mermaid"))
                {
                    // Marks the whole current section as already diagrammed, so
                    // TryAddSectionCandidate skips it even if it has enough prose around the
                    // block.
                    sectionHasMermaidDiagram = true;
                    LoggerFactory.Instance.Info($"[DiagramDetector] Section '{currentTitle}' already has Mermaid diagram - skipping");
                }
                continue; // Skip fence lines
            }

            // Skip processing lines inside code blocks
            if (insideCodeBlock)
            {
                continue;
            }

            // Check if this is a heading line (starting a new section)
            if (line.StartsWith("#"))
            {
                // Store document title from H1
                if (line.StartsWith("# ") && string.IsNullOrEmpty(documentTitle))
                {
                    // Only a "# " line qualifies, because "## x" has '#' as its second character.
                    // The first H1 becomes the document context for every later section's type
                    // choice.
                    documentTitle = line.TrimStart('#', ' ');
                }

                // Flushes the section that this heading ends. For the first heading this is any
                // text before it, titled "Diagram". Example: heading at index 4 with content on 5
                // to 9, then a heading at 10, gives endLine 9. With no content,
                // lastContentLineIndex is -1 and sectionStartLine is used.
                TryAddSectionCandidate(candidates, documentTitle, currentTitle, currentSectionText.ToString(),
                    bulletCount, numberedCount, sectionHasMermaidDiagram, Math.Max(lastContentLineIndex, sectionStartLine), false);

                // Reset for new section
                currentSectionText.Clear();
                currentTitle = line.TrimStart('#', ' ');
                bulletCount = 0;
                numberedCount = 0;
                sectionHasMermaidDiagram = false;
                // The line after the heading is the fallback insertion point for a section that
                // gets no content lines.
                sectionStartLine = i + 1;
                lastContentLineIndex = -1;
            }
            // Check if this is a bullet point
            else if (Regex.IsMatch(line, @"^[-*•]\s+"))
            {
                bulletCount++;
                currentSectionText.AppendLine(line);
                lastContentLineIndex = i;
            }
            // Check if this is a numbered list item
            else if (Regex.IsMatch(line, @"^\d+\.\s+"))
            {
                numberedCount++;
                currentSectionText.AppendLine(line);
                lastContentLineIndex = i;
            }
            // Regular text line
            else if (!string.IsNullOrWhiteSpace(line))
            {
                currentSectionText.AppendLine(line);
                lastContentLineIndex = i;
            }
        }

        // Check final section (no trailing heading)
        var finalInsertLine = Math.Max(lastContentLineIndex, sectionStartLine);

        TryAddSectionCandidate(candidates, documentTitle, currentTitle, currentSectionText.ToString(),
                    bulletCount, numberedCount, sectionHasMermaidDiagram, finalInsertLine, true);

        return candidates;
    }

    /// <summary>
    /// Try to add a section as a diagram candidate if it meets criteria
    /// </summary>
    private void TryAddSectionCandidate(
        List<DiagramCandidateSection> candidates,
        string documentTitle,
        string currentTitle,
        string sectionText,
        int bulletCount,
        int numberedCount,
        bool sectionHasMermaidDiagram,
        int endLine,
        bool isFinal)
    {
        // Skip if section already has a Mermaid diagram
        if (sectionHasMermaidDiagram || string.IsNullOrWhiteSpace(sectionText))
        {
            return;
        }

        var lowerTitle = (currentTitle ?? string.Empty).ToLowerInvariant();
        var lowerBody = sectionText.ToLowerInvariant();

        // Relaxed requirements for process-like and workflow content
        var hasProcessContent = bulletCount >= 3 || numberedCount >= 3;
        // Measured on trimmed text, so the 40-character prose test ignores the trailing newline
        // that each AppendLine adds.
        var hasProseContent = sectionText.Trim().Length >= 40;

        var titleSuggestsSequence = lowerTitle.Contains("sequence") || lowerTitle.Contains("interaction")
            || lowerTitle.Contains("communication");
        // Body cues are substring and word tests on the lower-cased text. Any mention of a
        // request, a response or a call marks the section as diagram-worthy.
        var bodySuggestsSequence = lowerBody.Contains(" sends ") || lowerBody.Contains(" returns ")
            || lowerBody.Contains(" request") || lowerBody.Contains(" response")
            || Regex.IsMatch(lowerBody, @"\b(calls?|notifies|invokes?)\b");

        var titleSuggestsState = lowerTitle.Contains("state") || lowerTitle.Contains("lifecycle");
        var titleSuggestsEr = lowerTitle.Contains("entity") || lowerTitle.Contains("relationship")
            || lowerTitle.Contains(" database");
        var titleProcess = lowerTitle.Contains("process") || lowerTitle.Contains("workflow")
            || lowerTitle.Contains("architecture") || lowerTitle.Contains("class");

        var isSpecialisedDiagramSection = titleSuggestsSequence || bodySuggestsSequence
            || titleSuggestsState || titleSuggestsEr || titleProcess;

        // A section qualifies with at least 3 bullets or 3 numbered items, or with 40+ characters
        // of text plus one title or body cue. Example: 60 characters titled "Order Lifecycle"
        // passes through titleSuggestsState, while the same text titled "Notes" with no cue words
        // fails.
        bool passesContent = hasProcessContent || (hasProseContent && isSpecialisedDiagramSection);

        if (!passesContent)
        {
            return;
        }

        // Ensure there's substantial content
        if (sectionText.Length < 20)
        {
            return;
        }

        // Determine appropriate diagram type based on content + document context
        var suggestedType = DetermineDiagramType(documentTitle, currentTitle, sectionText);

        var sectionLabel = isFinal ? "Final section" : "Section";
        LoggerFactory.Instance.Info($"[DiagramDetector] {sectionLabel} '{currentTitle}' with doc context '{documentTitle}' detected as {suggestedType}");

        candidates.Add(new DiagramCandidateSection
        {
            Text = sectionText,
            Title = string.IsNullOrWhiteSpace(currentTitle) ? "Diagram" : currentTitle,
            SuggestedType = suggestedType,
            InsertionHint = (currentTitle ?? "diagram").ToLowerInvariant(),
            Category = DetectionCategory.WorkflowSteps,
            EndLine = endLine
        });
    }

    /// <summary>
    /// Detect ASCII art diagrams in the markdown content
    /// </summary>
    private List<DiagramCandidateSection> DetectAsciiArtDiagrams(string content)
    {
        // Scans every non-mermaid fenced block and keeps those whose character counts look like a
        // drawing. Each one is tagged with the nearest preceding heading, which feeds the
        // generator prompt and the type choice.
        var diagrams = new List<DiagramCandidateSection>();
        var lines = content.Split('\n');

        string currentHeading = "Diagram";

        for (int i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].Trim();

            // Track headings
            if (trimmed.StartsWith("#"))
            {
                // Lines inside fences are consumed by the inner loops below, so a "#" comment
                // inside a code block never replaces the heading.
                currentHeading = trimmed.TrimStart('#', ' ');
                continue;
            }

            // Skip over mermaid blocks so their closing fence is not taken as an opening fence
            if (trimmed.StartsWith("```") && trimmed.ToLower().Contains("mermaid"))
            {
                // Moves to the closing fence. The for-loop's own i++ then steps past it, so the
                // closing fence is never read as an opening one.
                i++;
                while (i < lines.Length && !lines[i].Trim().StartsWith("```"))
                {
                    i++;
                }
                continue;
            }

            // Check if this is the start of a code block that might be ASCII art
            if (trimmed.StartsWith("```") && !trimmed.ToLower().Contains("mermaid"))
            {
                var asciiLines = new StringBuilder();
                var boxCharCount = 0;
                var arrowCount = 0;
                var pipeCount = 0;
                var lineCount = 0;

                // Skips the opening fence. The inner loop stops on the closing fence or at the end
                // of input.
                i++; // Move to first line of content

                // Collect the code block content
                while (i < lines.Length && !lines[i].Trim().StartsWith("```"))
                {
                    var codeLine = lines[i];
                    asciiLines.AppendLine(codeLine);
                    lineCount++;

                    // Count ASCII art indicators
                    boxCharCount += codeLine.Count(c =>
                        c == '┌' || c == '┐' || c == '└' || c == '┘' ||
                        c == '─' || c == '│' || c == '├' || c == '┤' ||
                        c == '┬' || c == '┴' || c == '┼');
                    pipeCount += codeLine.Count(c => c == '|');
                    // Each '<' or '>' counts once, and a line containing "-->" or "<--" adds one
                    // more. Example: "A --> B" scores 2.
                    arrowCount += codeLine.Count(c => c == '>' || c == '<') +
                                (codeLine.Contains("-->") ? 1 : 0) +
                                (codeLine.Contains("<--") ? 1 : 0);
                    i++;
                }

                var asciiContent = asciiLines.ToString();

                // Detect if this is ASCII art (many box chars, or pipe separators together with arrows)
                bool isAsciiArt = (boxCharCount > 10) || (pipeCount > 5 && arrowCount > 2);

                // Blocks shorter than 5 lines are ignored even when they are dense with box
                // characters.
                if (isAsciiArt && lineCount >= 5)
                {
                    LoggerFactory.Instance.Info($"[DiagramDetector] Found ASCII art diagram under '{currentHeading}': {boxCharCount} box chars, {lineCount} lines");

                    // Determine diagram type from context
                    var diagramType = DetermineDiagramType(string.Empty, currentHeading, asciiContent);

                    diagrams.Add(new DiagramCandidateSection
                    {
                        Text = $"Title: {currentHeading}\n\nASCII Diagram:\n{asciiContent}\n\nContext: This appears to be an architecture or component diagram showing system structure and flow.",
                        Title = currentHeading,
                        SuggestedType = diagramType,
                        InsertionHint = currentHeading.ToLower(),
                        Category = DetectionCategory.Architecture,
                        EndLine = i // closing fence index
                    });
                }
            }
        }

        return diagrams;
    }

    /// <summary>
    /// Intelligently determine diagram type from content and context
    /// </summary>
    private string DetermineDiagramType(string documentTitle, string sectionTitle, string sectionText)
    {
        // Null arguments are treated as empty. combined joins document title, section title and
        // body with newlines, so a keyword that spans two of them can match across the newline.
        var doc = documentTitle ?? string.Empty;
        var title = sectionTitle ?? string.Empty;
        var body = sectionText ?? string.Empty;
        var combined = doc + "\n" + title + "\n" + body;

        var titleLower = title.ToLowerInvariant();
        var bodyLower = body.ToLowerInvariant();
        var combinedLower = combined.ToLowerInvariant();

        // An empty list means every type is allowed. Otherwise each step below must land on one of
        // these tokens, except the situation map.
        var preferredTokens = GetEffectivePreferredTypeTokens();

        // 1) Explicit cues from the diagram/section title always win (they encode user intent).
        var titleCue = DetectDiagramTypeFromTitle(titleLower, bodyLower);
        // The first stage that yields a type ends the method. Title cues come first, then the
        // situation map, then the keyword rules filtered by preferred types.
        if (!string.IsNullOrEmpty(titleCue))
        {
            var cueToken = MermaidDiagramCatalog.NormalizeToken(titleCue);
            if (preferredTokens.Count == 0 || IsTypePreferred(cueToken, preferredTokens))
            {
                LoggerFactory.Instance.Info($"[DiagramDetector] Title cues selected '{cueToken}'");
                return cueToken;
            }

            // A title cue for a type that is not enabled is replaced by scoring only the allowed
            // types against the combined text, not by falling through to the later stages.
            var replacement = FindBestPreferredType(combined, combinedLower, preferredTokens);
            LoggerFactory.Instance.Info($"[DiagramDetector] Title wanted '{cueToken}' (disabled); using '{replacement}'");
            return replacement;
        }

        // 2) DiagramContextProfile situation map.
        if (_diagramContextProfile != null)
        {
            // TryMatchSituation skips disabled kinds itself, so this result is returned without
            // checking preferredTokens.
            var situation = TryMatchSituation(titleLower, bodyLower, combinedLower);
            if (situation != null)
            {
                var situationToken = MermaidDiagramCatalog.GetCanonicalToken(situation.Value);
                LoggerFactory.Instance.Info($"[DiagramDetector] Situation map selected '{situationToken}'");
                return situationToken;
            }
        }

        var detectedType = DetectDiagramTypeFromContext(combined, combinedLower);

        // With no restriction, the keyword rules' answer is used as is, after normalizing it
        // through the catalog.
        if (preferredTokens.Count == 0)
        {
            return MermaidDiagramCatalog.NormalizeToken(detectedType);
        }

        if (IsTypePreferred(detectedType, preferredTokens))
        {
            return MermaidDiagramCatalog.NormalizeToken(detectedType);
        }

        LoggerFactory.Instance.Info($"[DiagramDetector] Detected '{detectedType}' but not in preferred types, finding best match...");
        return FindBestPreferredType(combined, combinedLower, preferredTokens);
    }

    /// <summary>
    /// Explicit diagram-style wording in titles should override column labels such as SpecificCommunication.
    /// </summary>
    private static string? DetectDiagramTypeFromTitle(string titleLower, string bodyLower)
    {
        // Despite the name, pie and timeline can be chosen from body text alone. Checks run in a
        // fixed order and the first match wins. Example: a title "Class State Lifecycle" yields
        // class, not stateDiagram.
        if (string.IsNullOrWhiteSpace(titleLower) && string.IsNullOrWhiteSpace(bodyLower))
        {
            return null;
        }

        // An "architecture" title means class only when the body mentions inheritance, a base
        // class or methods. Otherwise it falls through to later checks.
        if (titleLower.Contains("class") || titleLower.Contains("inherit")
            || (titleLower.Contains("architecture") && (bodyLower.Contains("inherits") || bodyLower.Contains("base class") || bodyLower.Contains("method"))))
        {
            return "class";
        }

        if (titleLower.Contains("sequence") || titleLower.Contains("communication") || titleLower.Contains("interaction")
            || titleLower.Contains("api flow"))
        {
            return "sequence";
        }

        if (titleLower.Contains("lifecycle") || titleLower.Contains("state") || titleLower.Contains("status transition"))
        {
            return "stateDiagram";
        }

        if (titleLower.Contains("database") || titleLower.Contains("entity") || titleLower.Contains("relationship")
            || titleLower.Contains("schema"))
        {
            return "erDiagram";
        }

        // Body rule example: "Chrome holds 65 % of usage" matches \d+\s*% and yields pie under any
        // title that matched nothing earlier.
        if (titleLower.Contains("market share") || titleLower.Contains("distribution") || titleLower.Contains("percentage")
            || titleLower.Contains("pie") || (bodyLower.Contains("%") && (bodyLower.Contains("share") || Regex.IsMatch(bodyLower, @"\d+\s*%"))))
        {
            return "pie";
        }

        if (titleLower.Contains("gantt") || titleLower.Contains("schedule") || titleLower.Contains("project plan")
            || (titleLower.Contains("project") && (bodyLower.Contains("week") || bodyLower.Contains("milestone"))))
        {
            return "gantt";
        }

        // Body rules fire on quarter-year forms such as "q3 2024" or a year followed by a colon,
        // such as "2023:".
        if (titleLower.Contains("timeline") || titleLower.Contains("chronology") || titleLower.Contains("evolution")
            || Regex.IsMatch(bodyLower, @"\bq[1-4]\s*20\d{2}\b") || Regex.IsMatch(bodyLower, @"\b20\d{2}\s*:"))
        {
            return "timeline";
        }

        if (titleLower.Contains("journey") || titleLower.Contains("touchpoint") || titleLower.Contains("customer experience")
            || titleLower.Contains("user experience"))
        {
            return "journey";
        }

        // Body-driven structure only when the heading explicitly asks for workflow/process wording.
        if (titleLower.Contains("workflow") || titleLower.Contains("process") || titleLower.Contains("flowchart"))
        {
            return "flowchart";
        }

        // Null lets DetermineDiagramType continue to the situation map and keyword rules.
        return null;
    }

    private List<string> GetEffectivePreferredTypeTokens()
    {
        // The context profile's enabled names win when it has any. They are returned unnormalized,
        // while the format profile's list is normalized and de-duplicated case-insensitively.
        if (_diagramContextProfile != null)
        {
            var profileTokens = _diagramContextProfile.GetEnabledDiagramTypeNames();
            if (profileTokens.Count > 0)
            {
                return profileTokens;
            }
        }

        var tokens = _formatProfile?.PreferredDiagramTypes;
        // A null or empty format list gives an empty result, which callers read as no restriction.
        return tokens?
                   .Where(t => !string.IsNullOrWhiteSpace(t))
                   .Select(MermaidDiagramCatalog.NormalizeToken)
                   .Distinct(StringComparer.OrdinalIgnoreCase)
                   .ToList()
               ?? new List<string>();
    }

    private DiagramKind? TryMatchSituation(string titleLower, string bodyLower, string combinedLower)
    {
        // Scores each enabled situation preference by where its keyword hints appear, and returns
        // the best kind only when it clears a threshold.
        if (_diagramContextProfile?.SituationPreferences == null || _diagramContextProfile.SituationPreferences.Count == 0)
        {
            return null;
        }

        DiagramKind? best = null;
        var bestScore = 0;

        // Ties keep the earlier preference because only a strictly higher score replaces best.
        foreach (var preference in _diagramContextProfile.SituationPreferences)
        {
            if (!_diagramContextProfile.IsDiagramTypeEnabled(preference.TargetDiagramKind))
            {
                continue;
            }

            var score = 0;
            if (preference.KeywordHints != null)
            {
                foreach (var hint in preference.KeywordHints)
                {
                    if (string.IsNullOrWhiteSpace(hint))
                    {
                        continue;
                    }

                    var needle = hint.Trim().ToLowerInvariant();
                    if (titleLower.Contains(needle))
                    {
                        // Title hits weigh most: 12 for hints of 8 or more characters, else 8.
                        // Each hint scores at most once, at its strongest location.
                        score += needle.Length >= 8 ? 12 : 8;
                        continue;
                    }

                    if (bodyLower.Contains(needle))
                    {
                        // Body hits score 4 or 2. A hit found only in combined text counts 1,
                        // which means it sits in the document title or spans a separator.
                        score += needle.Length >= 8 ? 4 : 2;
                        continue;
                    }

                    if (combinedLower.Contains(needle))
                    {
                        score += 1;
                    }
                }
            }

            if (score > 0 && _diagramContextProfile.PreferredOrder != null)
            {
                var orderIndex = _diagramContextProfile.PreferredOrder.IndexOf(preference.TargetDiagramKind);
                if (orderIndex >= 0)
                {
                    // Order bonus: index 0 adds 2, index 1 adds 1, later positions add 0. Kinds
                    // missing from PreferredOrder get nothing.
                    score += Math.Max(0, 2 - Math.Min(orderIndex, 2));
                }
            }

            if (score > bestScore)
            {
                bestScore = score;
                best = preference.TargetDiagramKind;
            }
        }

        // Require a small but meaningful margin so generic text stays on flowchart/sequence paths.
        return bestScore >= 4 ? best : null;
    }
    
    /// <summary>
    /// Detect diagram type from content and context
    /// </summary>
    private string DetectDiagramTypeFromContext(string text, string lower)
    {
        // Priority-based detection

        // High Priority: Explicit intent keywords
        if (lower.Contains("architecture") || lower.Contains("system design") ||
            lower.Contains("platform architecture"))
        {
            if (lower.Contains("layer") || lower.Contains("tier") || lower.Contains("component"))
                return "flowchart";
        }

        if (lower.Contains("user journey") || lower.Contains("customer journey") ||
            lower.Contains("user experience") || lower.Contains("touchpoint"))
        {
            return "journey";
        }

        if (lower.Contains("mindmap") || lower.Contains("mind map") ||
            lower.Contains("brainstorm") || lower.Contains("hierarchy") ||
            lower.Contains("knowledge tree"))
        {
            return "mindmap";
        }

        // Any text containing "high" and "low" along with value, likelihood or severity is treated
        // as a quadrant chart.
        if (lower.Contains("quadrant") || lower.Contains("matrix") ||
            (lower.Contains("priority") && (lower.Contains("effort") || lower.Contains("impact"))) ||
            lower.Contains("risk assessment") || lower.Contains("risk matrix") ||
            (lower.Contains("high") && lower.Contains("low") &&
             (lower.Contains("value") || lower.Contains("likelihood") || lower.Contains("severity"))) ||
            lower.Contains("2x2") || lower.Contains("four quadrant"))
        {
            return "quadrantChart";
        }

        // Medium Priority: Data and time-based
        if (lower.Contains("percentage") || lower.Contains("proportion") ||
            lower.Contains("distribution") || lower.Contains("%"))
        {
            if (lower.Contains("breakdown") || lower.Contains("split") || lower.Contains("share"))
                return "pie";
        }

        if (lower.Contains("timeline") || lower.Contains("chronology") ||
            lower.Contains("evolution over time") ||
            (lower.Contains("history") && (lower.Contains("company history") ||
                                           lower.Contains("project history") ||
                                           lower.Contains("historical"))))
        {
            return "timeline";
        }

        if (lower.Contains("gantt") || lower.Contains("project plan") ||
            lower.Contains("schedule") || lower.Contains("milestone") ||
            (lower.Contains("task") && lower.Contains("duration")))
        {
            return "gantt";
        }

        // Normal Priority: Structural and process
        if (lower.Contains("er diagram") || lower.Contains("entity relationship") ||
            lower.Contains("database schema") || lower.Contains("foreign key") ||
            (lower.Contains("entity") && lower.Contains("relationship")) ||
            (lower.Contains("table") && (lower.Contains("relationship") || lower.Contains("foreign key"))))
        {
            return "erDiagram";
        }

        // The regex catches numbered steps with up to three words before an action verb. Example:
        // "1. The client sends a token" yields sequence. Any "flow" together with "step" or
        // "process" also yields sequence, ahead of the state and class rules.
        if (lower.Contains("sequence diagram") || lower.Contains("authentication flow") ||
            lower.Contains("login flow") ||
            lower.Contains("when user") || lower.Contains("when a user") ||
            (lower.Contains("flow") && (lower.Contains("step") || lower.Contains("process"))) ||
            Regex.IsMatch(text, @"\d+\.\s+(\w+\s+){0,3}(sends?|queries?|returns?|validates?|submits?|receives?|enters)", RegexOptions.IgnoreCase))
        {
            return "sequence";
        }

        if (lower.Contains("state machine") || lower.Contains("state diagram") ||
            lower.Contains("state transition") ||
            (lower.Contains("state") && (lower.Contains("transition") || lower.Contains("lifecycle"))))
        {
            return "stateDiagram";
        }

        // Substring test, so words that merely contain "class" or "interface" also select class.
        if (lower.Contains("class") || lower.Contains("interface") ||
            lower.Contains("inherit"))
        {
            return "class";
        }

        if (lower.Contains("git"))
        {
            // Git wording needs branch, commit or merge as well. Otherwise the default below
            // applies.
            if (lower.Contains("branch") || lower.Contains("commit") ||
                lower.Contains("merge"))
                return "gitGraph";
        }

        // Default: Flowchart for process/workflow
        return "flowchart";
    }

    /// <summary>
    /// Check if diagram type is in preferred types list (fuzzy match)
    /// </summary>
    private bool IsTypePreferred(string diagramType, List<string> preferredTypes)
    {
        // Both sides go through the catalog's normalization, so differently spelled forms of one
        // type compare equal.
        var normalizedType = NormalizeDiagramTypeName(diagramType);
        return preferredTypes.Any(p =>
            string.Equals(NormalizeDiagramTypeName(p), normalizedType, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Normalize diagram type names for comparison
    /// </summary>
    private string NormalizeDiagramTypeName(string typeName)
    {
        return MermaidDiagramCatalog.NormalizeToken(typeName);
    }

    /// <summary>
    /// Find best matching preferred type based on content analysis
    /// </summary>
    private string FindBestPreferredType(string text, string lower, List<string> preferredTypes)
    {
        // Score each preferred type based on content
        var scores = new Dictionary<string, int>();

        foreach (var prefType in preferredTypes)
        {
            var normalizedType = NormalizeDiagramTypeName(prefType);
            // Keyed by normalized token, so duplicate spellings of one type collapse into a single
            // entry.
            scores[normalizedType] = ScoreDiagramTypeMatch(lower, normalizedType);
        }

        // Return highest scoring preferred type
        var sorted = scores.OrderByDescending(kvp => kvp.Value).ToList();

        if (sorted.Count == 0)
        {
            return preferredTypes[0]; // Fallback to first preference
        }

        var topScore = sorted[0].Value;
        var topTypes = sorted.Where(kvp => kvp.Value == topScore).Select(kvp => kvp.Key).ToList();

        var chosen = topTypes[0];
        // The first kind in PreferredOrder that is among the tied types wins. If none is,
        // topTypes[0] stays.
        if (topTypes.Count > 1 && _diagramContextProfile?.PreferredOrder != null)
        {
            foreach (var kind in _diagramContextProfile.PreferredOrder)
            {
                var token = MermaidDiagramCatalog.GetCanonicalToken(kind);
                if (topTypes.Any(t => string.Equals(t, token, StringComparison.OrdinalIgnoreCase)))
                {
                    chosen = token;
                    break;
                }
            }
        }

        LoggerFactory.Instance.Info($"[DiagramDetector] Best preferred type match: '{chosen}' (score: {topScore})");
        return chosen;
    }

    /// <summary>
    /// Score how well content matches a diagram type
    /// </summary>
    private int ScoreDiagramTypeMatch(string lower, string diagramType)
    {
        // Each case adds fixed weights for its keywords. Example for pie: "market share 40%"
        // scores 8 for "%" plus 6 for "share", 14 in total.
        int score = 0;

        // Matching is exact and case-sensitive on the normalized token. A token with no case here
        // gets only the generic score below.
        switch (diagramType)
        {
            case "quadrantChart":
                if (lower.Contains("quadrant")) score += 10;
                if (lower.Contains("matrix")) score += 8;
                if (lower.Contains("priority") && (lower.Contains("effort") || lower.Contains("impact"))) score += 7;
                if (lower.Contains("high") && lower.Contains("low")) score += 5;
                if (lower.Contains("risk assessment") || lower.Contains("risk matrix")) score += 8;
                if (lower.Contains("2x2")) score += 10;
                break;

            case "pie":
                if (lower.Contains("percentage") || lower.Contains("%")) score += 8;
                if (lower.Contains("distribution") || lower.Contains("breakdown")) score += 6;
                if (lower.Contains("share") || lower.Contains("proportion")) score += 6;
                if (lower.Contains("split")) score += 4;
                break;

            case "timeline":
                if (lower.Contains("timeline")) score += 10;
                if (lower.Contains("chronology") || lower.Contains("historical")) score += 8;
                if (lower.Contains("history")) score += 5;
                if (lower.Contains("evolution over time")) score += 7;
                if (Regex.IsMatch(lower, @"\d{4}\s*:")) score += 6;
                break;

            case "gantt":
                if (lower.Contains("gantt")) score += 10;
                if (lower.Contains("schedule") || lower.Contains("project plan")) score += 8;
                if (lower.Contains("milestone")) score += 6;
                if (lower.Contains("task") && lower.Contains("duration")) score += 7;
                if (lower.Contains("phase")) score += 4;
                break;

            case "sequence":
                if (lower.Contains("sequence")) score += 10;
                if (lower.Contains("authentication flow") || lower.Contains("login flow")) score += 9;
                if (lower.Contains("when user") || lower.Contains("when a user")) score += 7;
                if (Regex.IsMatch(lower, @"\d+\.\s+\w+\s+(sends?|queries?|returns?)")) score += 8;
                break;

            case "class":
                if (lower.Contains("class")) score += 10;
                if (lower.Contains("interface") || lower.Contains("inherit")) score += 8;
                if (lower.Contains("properties") && lower.Contains("methods")) score += 6;
                break;

            case "erDiagram":
                if (lower.Contains("er diagram") || lower.Contains("entity relationship")) score += 10;
                if (lower.Contains("database schema") || lower.Contains("foreign key")) score += 9;
                if (lower.Contains("entity") && lower.Contains("relationship")) score += 8;
                if (lower.Contains("table") && lower.Contains("relationship")) score += 6;
                break;

            case "stateDiagram":
                if (lower.Contains("state machine") || lower.Contains("state diagram")) score += 10;
                if (lower.Contains("state transition")) score += 8;
                if (lower.Contains("lifecycle")) score += 5;
                break;

            case "mindmap":
                if (lower.Contains("mindmap") || lower.Contains("mind map")) score += 10;
                if (lower.Contains("brainstorm") || lower.Contains("hierarchy")) score += 7;
                if (lower.Contains("knowledge tree")) score += 6;
                break;

            case "journey":
                if (lower.Contains("journey")) score += 10;
                if (lower.Contains("customer journey") || lower.Contains("user journey")) score += 10;
                if (lower.Contains("touchpoint") || lower.Contains("user experience")) score += 7;
                if (Regex.IsMatch(lower, @"\d+\.\s+\w+:.*?(discover|consider|purchase|use)")) score += 6;
                break;

            case "flowchart":
                // Base score for flowchart (default fallback)
                if (lower.Contains("flowchart")) score += 10;
                if (lower.Contains("architecture")) score += 6;
                if (lower.Contains("component") || lower.Contains("layer")) score += 5;
                if (lower.Contains("workflow") || lower.Contains("process")) score += 5;
                break;
        }

        // Generic scoring for any type
        if (score == 0)
        {
            // Check for general keywords
            if (lower.Contains("-") || Regex.IsMatch(lower, @"\d+\.\s+")) score = 1;
        }

        return score;
    }

    /// <summary>
    /// Builds a valid, deterministic Mermaid snippet from section text (no LLM).
    /// Large credits / retro tables are handled by <see cref="SectionStructuredMermaid"/>.
    /// </summary>
    private static string? TryBuildStructuredMermaid(string title, string text, string suggestedType)
    {
        // Delegates entirely. DetectWithAIAsync treats a blank or null return as no result and
        // moves on to the generator.
        return SectionStructuredMermaid.TryBuild(title, text, suggestedType);
    }

    /// <summary>
    /// Reject obvious modelese / template drift so we fall back to deterministic Mermaid.
    /// </summary>
    private static bool LooksLikeUsableMermaid(string code, string diagramType)
    {
        // Delegates entirely. A false result makes DetectWithAIAsync drop the section's diagram.
        return SectionStructuredMermaid.LooksUsable(code, diagramType);
    }

    /// <summary>
    /// Detect class hierarchy diagrams
    /// </summary>
    private List<DetectedDiagram> DetectClassHierarchy(string content)
    {
        // Builds at most one class diagram for the whole document from inheritance-style phrases
        // found anywhere in it, code blocks included.
        var diagrams = new List<DetectedDiagram>();
        
        // Look for inheritance patterns
        var classPattern = @"\b(\w+)\s+(?:extends|inherits?|implements?|derives? from|is a(?:n)?)\s+(\w+)\b";
        var matches = Regex.Matches(content, classPattern, RegexOptions.IgnoreCase);
        
        if (matches.Count > 0)
        {
            var mermaidBuilder = new StringBuilder();
            mermaidBuilder.AppendLine("```mermaid");
            mermaidBuilder.AppendLine("classDiagram");
            
            // Groups children by parent and skips a repeated child under the same parent, so a
            // phrase repeated in the text gives one edge.
            var relationships = new Dictionary<string, List<string>>();
            
            foreach (Match match in matches)
            {
                var child = SanitizeClassName(match.Groups[1].Value);
                var parent = SanitizeClassName(match.Groups[2].Value);
                
                if (!relationships.ContainsKey(parent))
                    relationships[parent] = new List<string>();
                    
                if (!relationships[parent].Contains(child))
                    relationships[parent].Add(child);
            }
            
            foreach (var parent in relationships.Keys)
            {
                foreach (var child in relationships[parent])
                {
                    // "Parent <|-- Child" is the Mermaid inheritance arrow pointing at the parent.
                    mermaidBuilder.AppendLine($"    {parent} <|-- {child}");
                }
            }
            
            mermaidBuilder.AppendLine("```");
            
            // The builder ends every line with a newline, so splitting gives the fence line first
            // and, after the closing fence, one trailing empty entry. Skip(1) with
            // Take(Length - 3) keeps only the diagram body. Splitting on "\r\n" as well as "\n"
            // gives the same entries for either line ending.
            var lines = mermaidBuilder.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var mermaidCode = MermaidSanitizer.Sanitize(string.Join("\n", lines.Skip(1).Take(lines.Length - 3)));
            var formattedCode = $"```mermaid\n{mermaidCode}\n```";

            // Type is "classDiagram" here, while DetermineDiagramType works with the "class"
            // token.
            diagrams.Add(new DetectedDiagram
            {
                Type = "classDiagram",
                Title = "Class Hierarchy",
                MermaidCode = formattedCode,
                InsertionHint = "class hierarchy",
                Category = DetectionCategory.ClassRelationship
            });
        }
        
        return diagrams;
    }
    
    /// <summary>
    /// Detect workflow/flowchart diagrams
    /// </summary>
    private List<DetectedDiagram> DetectWorkflow(string content)
    {
        var diagrams = new List<DetectedDiagram>();
        // Builds one flowchart per heading section that has at least 3 usable numbered items.
        // Items inside code blocks are included, because fences are not tracked here.
        var numberedPattern = new Regex(@"^\s*\d+\.\s+(.+)$", RegexOptions.Compiled);
        var headingPattern = new Regex(@"^\s*#{1,6}\s+(.+)$", RegexOptions.Compiled);

        // Splitting on '\r' and '\n' separately leaves an empty entry between CR and LF. Empty
        // entries match neither pattern and are skipped.
        var lines = content.Split(new[] { '\r', '\n' });
        var currentHeading = "Process Flow";
        var currentSteps = new List<string>();

        // Local function that reads and clears the captured currentSteps and currentHeading. It
        // must run before the heading changes and once after the loop.
        void FlushSection()
        {
            // Sections with fewer than 3 steps are discarded, and their steps are cleared so they
            // do not carry into the next section.
            if (currentSteps.Count < 3)
            {
                currentSteps.Clear();
                return;
            }

            // Only the first 12 steps are drawn. Node ids are Step1, Step2 and so on, and each
            // node links to the one before it, giving a single vertical chain.
            var stepsToRender = currentSteps.Take(12).ToList();
            var mermaidBuilder = new StringBuilder();
            mermaidBuilder.AppendLine("```mermaid");
            mermaidBuilder.AppendLine("flowchart TD");

            for (int i = 0; i < stepsToRender.Count; i++)
            {
                var nodeId = $"Step{i + 1}";
                // Labels over 50 characters become 47 characters plus "...". Double quotes are
                // removed because the label sits inside quoted node text.
                var label = TruncateLabel(stepsToRender[i], 50).Replace("\"", string.Empty);
                mermaidBuilder.AppendLine($"    {nodeId}[\"{label}\"]");
                if (i > 0)
                {
                    mermaidBuilder.AppendLine($"    Step{i} --> {nodeId}");
                }
            }

            mermaidBuilder.AppendLine("```");

            var innerLines = mermaidBuilder.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var mermaidCode = MermaidSanitizer.Sanitize(string.Join("\n", innerLines.Skip(1).Take(innerLines.Length - 3)));
            var formattedCode = $"```mermaid\n{mermaidCode}\n```";

            diagrams.Add(new DetectedDiagram
            {
                Type = "flowchart",
                Title = currentHeading,
                MermaidCode = formattedCode,
                InsertionHint = currentHeading.ToLowerInvariant(),
                Category = DetectionCategory.WorkflowSteps
            });

            currentSteps.Clear();
        }

        foreach (var rawLine in lines)
        {
            var headingMatch = headingPattern.Match(rawLine);
            if (headingMatch.Success)
            {
                FlushSection();
                // The heading text names the flowchart built from the steps that follow it. A
                // blank capture falls back to "Process Flow".
                currentHeading = headingMatch.Groups[1].Value.Trim();
                if (string.IsNullOrWhiteSpace(currentHeading))
                {
                    currentHeading = "Process Flow";
                }
                continue;
            }

            var match = numberedPattern.Match(rawLine);
            if (!match.Success)
            {
                continue;
            }

            var stepText = match.Groups[1].Value.Trim();
            // Steps of 3 or fewer characters, or 120 or more, are ignored before markdown symbols
            // are stripped.
            if (stepText.Length <= 3 || stepText.Length >= 120)
            {
                continue;
            }

            currentSteps.Add(SanitizeStepName(stepText));
        }

        // Flushes the last section, which no later heading closes.
        FlushSection();

        return diagrams;
    }
    
    /// <summary>
    /// Check whether content talks about states and transitions
    /// </summary>
    private static bool LooksLikeStateMachineContent(string content)
    {
        // Gates DetectStateMachine. The regex needs "state" or "states" and a transition verb on
        // the same line, because '.' does not cross newlines.
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        var lower = content.ToLowerInvariant();
        return lower.Contains("state machine") ||
               lower.Contains("state diagram") ||
               lower.Contains("state transition") ||
               lower.Contains("lifecycle") ||
               Regex.IsMatch(lower, @"\bstates?\b.*\b(transition|becomes|moves to)\b");
    }

    /// <summary>
    /// Detect sequence diagrams
    /// </summary>
    private List<DetectedDiagram> DetectSequence(string content)
    {
        // Builds at most one sequence diagram for the whole document from "X sends/calls/... Y"
        // phrases. Every arrow carries the fixed text "message".
        var diagrams = new List<DetectedDiagram>();
        var interactions = new List<(string From, string To, string Message)>();
        
        // Look for interaction patterns
        var interactionPattern = @"\b(\w+)\s+(?:sends?|calls?|requests?|responds?|notifies|invokes?)\s+(?:to\s+)?(\w+)\b";
        var matches = Regex.Matches(content, interactionPattern, RegexOptions.IgnoreCase);
        
        foreach (Match match in matches)
        {
            var from = SanitizeActorName(match.Groups[1].Value);
            var to = SanitizeActorName(match.Groups[2].Value);
            var message = "message";
            
            // Pairs where either word is a common English word, or where both normalize to the
            // same actor, are dropped. Example: "Client sends the token" is skipped because "the"
            // is captured as the target.
            if (!IsCommonWord(from) && !IsCommonWord(to) && from != to)
            {
                interactions.Add((from, to, message));
            }
        }
        
        // At least 2 interactions are required. Only the first 10 are drawn, in text order, and
        // repeats are kept.
        if (interactions.Count >= 2)
        {
            var mermaidBuilder = new StringBuilder();
            mermaidBuilder.AppendLine("```mermaid");
            mermaidBuilder.AppendLine("sequenceDiagram");

            foreach (var interaction in interactions.Take(10))
            {
                // "->>" is a solid arrow, and the '+' is Mermaid's activation marker on the
                // receiving participant.
                mermaidBuilder.AppendLine($"    {interaction.From}->>+{interaction.To}: {interaction.Message}");
            }

            mermaidBuilder.AppendLine("```");

            var innerLines = mermaidBuilder.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var mermaidCode = MermaidSanitizer.Sanitize(string.Join("\n", innerLines.Skip(1).Take(innerLines.Length - 3)));
            var formattedCode = $"```mermaid\n{mermaidCode}\n```";

            diagrams.Add(new DetectedDiagram
            {
                Type = "sequenceDiagram",
                Title = "Interaction Sequence",
                MermaidCode = formattedCode,
                InsertionHint = "sequence",
                Category = DetectionCategory.CallSequence
            });
        }
        
        return diagrams;
    }
    
    private List<DetectedDiagram> DetectStateMachine(string content)
    {
        // Builds at most one state diagram for the whole document. It runs only when
        // LooksLikeStateMachineContent passes.
        var diagrams = new List<DetectedDiagram>();
        var transitions = new List<(string From, string To, string Label)>();
        
        // Look for state transition patterns
        var statePattern = @"\b(?:from\s+)?(\w+)\s+(?:to|becomes?|transitions? to|changes? to|moves? to)\s+(\w+)\b";
        var matches = Regex.Matches(content, statePattern, RegexOptions.IgnoreCase);
        
        foreach (Match match in matches)
        {
            var from = SanitizeStateName(match.Groups[1].Value);
            var to = SanitizeStateName(match.Groups[2].Value);
            
            if (!IsCommonWord(from) && !IsCommonWord(to) && from != to)
            {
                transitions.Add((from, to, string.Empty));
            }
        }
        
        if (transitions.Count >= 2)
        {
            var mermaidBuilder = new StringBuilder();
            mermaidBuilder.AppendLine("```mermaid");
            mermaidBuilder.AppendLine("stateDiagram-v2");

            // Duplicate transitions are removed before the first 10 are taken, unlike the sequence
            // detector.
            foreach (var transition in transitions.Distinct().Take(10))
            {
                mermaidBuilder.AppendLine($"    {transition.From} --> {transition.To}");
            }

            mermaidBuilder.AppendLine("```");

            var innerLines = mermaidBuilder.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var mermaidCode = MermaidSanitizer.Sanitize(string.Join("\n", innerLines.Skip(1).Take(innerLines.Length - 3)));
            var formattedCode = $"```mermaid\n{mermaidCode}\n```";

            // Type is "stateDiagram" while the body uses the stateDiagram-v2 header.
            diagrams.Add(new DetectedDiagram
            {
                Type = "stateDiagram",
                Title = "State Transitions",
                MermaidCode = formattedCode,
                InsertionHint = "state",
                Category = DetectionCategory.StateMachine
            });
        }
        
        return diagrams;
    }
    
    // Helper methods
    private string SanitizeClassName(string name)
    {
        // Removes every non-word character. Regex captures here are already \w+, so matches pass
        // through unchanged.
        return Regex.Replace(name, @"[^\w]", "");
    }
    
    private string SanitizeActorName(string name)
    {
        // Capitalizes the first letter and lower-cases the rest, so "API" and "api" become the
        // same actor "Api". Needs a non-empty string, which the \w+ capture guarantees.
        return char.ToUpper(name[0]) + name.Substring(1).ToLower();
    }
    
    private string SanitizeStateName(string name)
    {
        return SanitizeClassName(name);
    }
    
    private string SanitizeStepName(string text)
    {
        // Remove markdown formatting
        text = Regex.Replace(text, @"[*_`#]", "");
        return text.Trim();
    }
    
    private string TruncateLabel(string text, int maxLength)
    {
        // maxLength must be at least 3. Example: a 60-character text with maxLength 50 keeps 47
        // characters and appends "...", 50 in total.
        if (text.Length <= maxLength) return text;
        return text.Substring(0, maxLength - 3) + "...";
    }
    
    private bool IsCommonWord(string word)
    {
        // The set is rebuilt on every call. Comparison ignores case, so "The" and "THE" are both
        // filtered.
        var commonWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "the", "a", "an", "and", "or", "but", "in", "on", "at", "to", "for",
            "of", "with", "by", "from", "as", "is", "was", "are", "be", "been",
            "this", "that", "these", "those", "it", "its", "can", "could", "would",
            "should", "may", "might", "will", "shall", "must", "have", "has", "had",
            "do", "does", "did", "not", "no", "yes"
        };
        
        return commonWords.Contains(word);
    }
}
