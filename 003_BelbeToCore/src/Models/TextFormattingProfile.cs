/*
 * Provides canned document-type profiles, each pairing a DocumentContext with lowercase
 * identification keywords and a block of Markdown formatting rules kept as plain text. Static
 * factories build one profile per document type, and GetAllProfiles gathers all seven into a fresh
 * list. The profiles carry data only; no keyword matching happens in this class.
 */
using System.Collections.Generic;

namespace BelbeTo.Core.Models;

public class TextFormattingProfile
{
    /// <summary>
    /// Several profiles share a context: CV, meeting notes and general all use
    /// DocumentContext.General, so the context alone does not tell them apart.
    /// </summary>
    public DocumentContext Context { get; set; }

    /// <summary>
    /// The keywords are lowercase words and phrases, some as short as "cv", "req-" or "must". Some
    /// repeat across profiles; for example, "discussion" is in both the meeting-notes and academic
    /// lists. The general profile leaves this list empty.
    /// </summary>
    public List<string> IdentificationKeywords { get; set; } = new List<string>();

    /// <summary>
    /// The factories set this from verbatim strings that break the line right after the opening
    /// quote, so the text begins with a newline before its "#" heading line.
    /// </summary>
    public string FormattingInstructions { get; set; } = string.Empty;

    // Factory methods for common formatting profiles
    public static TextFormattingProfile CreateCVProfile()
    {
        // Returns a new profile with its own keyword list on each call, so changing one returned
        // profile leaves later calls unaffected; every factory below works the same way.
        return new TextFormattingProfile
        {
            Context = DocumentContext.General,
            IdentificationKeywords = new List<string>
            {
                "resume", "cv", "curriculum vitae", "professional profile", "work experience",
                "education", "skills", "accomplishments", "employment history", "career summary",
                "qualifications"
            },
            FormattingInstructions = @"
# CV/Resume Formatting Rules:
- Use # for the person's name (main heading)
- Use ## for major sections: Professional Profile, Experience, Education, Skills, etc.
- Use ### for job titles, company names, or degree titles
- Format date ranges with **bold** or italic emphasis
- Use bullet lists (-) for responsibilities, achievements, and skills
- Highlight key achievements with **bold** for metrics and numbers
- Format contact information as a clean list or table
- Keep descriptions concise and achievement-focused"
        };
    }

    public static TextFormattingProfile CreateTechnicalProfile()
    {
        // Keywords mix generic single words such as "code", "class" and "method" with longer
        // phrases such as "technical specification".
        return new TextFormattingProfile
        {
            Context = DocumentContext.TechnicalSoftware,
            IdentificationKeywords = new List<string>
            {
                "api", "function", "method", "class", "interface", "implementation",
                "architecture", "technical specification", "system design", "algorithm", "code",
                "library", "framework", "documentation"
            },
            FormattingInstructions = @"
# Technical Documentation Formatting Rules:
- Use # for document title
- Use ## for major architecture/component sections
- Use ### for specific functions, classes, or modules
- Format code snippets with triple backticks and language identifier
- Use tables for parameter lists, return values, configuration options
- Format technical terms and code references with `backticks`
- Use numbered lists for step-by-step procedures
- Use bullet lists for feature lists, requirements, or options
- Add > blockquotes for important notes, warnings, or tips"
        };
    }

    public static TextFormattingProfile CreateBusinessProfile()
    {
        // The only profile using DocumentContext.BusinessMarketing; its keywords mix acronyms such
        // as "roi" and "kpi" with phrases like "executive summary".
        return new TextFormattingProfile
        {
            Context = DocumentContext.BusinessMarketing,
            IdentificationKeywords = new List<string>
            {
                "executive summary", "quarterly report", "revenue", "roi", "market analysis",
                "business plan", "strategy", "objectives", "kpi", "metrics", "performance",
                "forecast", "budget"
            },
            FormattingInstructions = @"
# Business Report Formatting Rules:
- Use # for report title and date
- Use ## for major sections: Executive Summary, Analysis, Recommendations, etc.
- Use ### for subsections and specific topics
- Format financial data and metrics as tables
- Use bullet lists for key findings and recommendations
- Emphasize important metrics with **bold**
- Format percentages, currency, and numbers consistently
- Use > blockquotes for executive takeaways or key insights
- Include proper hierarchy for nested information"
        };
    }

    public static TextFormattingProfile CreateMeetingNotesProfile()
    {
        // Shares DocumentContext.General with the CV and general profiles. Its instructions ask
        // for "- [ ]" checkbox lists and @Name owners, which no other profile requests.
        return new TextFormattingProfile
        {
            Context = DocumentContext.General,
            IdentificationKeywords = new List<string>
            {
                "meeting", "agenda", "attendees", "action items", "minutes", "discussion",
                "decisions", "next steps", "follow-up", "notes"
            },
            FormattingInstructions = @"
# Meeting Notes Formatting Rules:
- Use # for meeting title and date
- Use ## for sections: Attendees, Agenda, Discussion, Action Items, etc.
- Format attendee lists as bullet lists
- Use checkbox lists (- [ ]) for action items
- Format decisions with **bold** emphasis
- Use > blockquotes for important decisions or agreements
- Include person names with **@Name** format for action item owners
- Keep discussion points as concise bullet lists
- Add timestamps where relevant"
        };
    }

    public static TextFormattingProfile CreateAcademicProfile()
    {
        // Uses DocumentContext.Academic. "discussion" also appears in the meeting-notes keywords,
        // and "analysis" also appears inside the business phrase "market analysis".
        return new TextFormattingProfile
        {
            Context = DocumentContext.Academic,
            IdentificationKeywords = new List<string>
            {
                "abstract", "introduction", "methodology", "results", "conclusion",
                "references", "bibliography", "research", "study", "analysis", "hypothesis",
                "literature review", "findings", "discussion"
            },
            FormattingInstructions = @"
# Academic Paper Formatting Rules:
- Use # for paper title
- Use ## for major sections: Abstract, Introduction, Methodology, Results, Discussion, Conclusion
- Use ### for subsections within each major section
- Format citations as [Author, Year] or footnote numbers
- Use tables for data presentation and statistical results
- Format equations using LaTeX-style notation when possible
- Use numbered lists for hypotheses, research questions, or steps
- Emphasize key terms on first use with **bold** or _italic_
- Use > blockquotes for direct quotes from literature
- Keep academic tone formal and structured"
        };
    }

    public static TextFormattingProfile CreateRequirementsProfile()
    {
        // Uses DocumentContext.Requirements. Its keywords include the lowercase prefix "req-",
        // mirroring the REQ-001 ID style its instructions ask for.
        return new TextFormattingProfile
        {
            Context = DocumentContext.Requirements,
            IdentificationKeywords = new List<string>
            {
                "requirements", "specification", "functional", "non-functional", "use case",
                "user story", "acceptance criteria", "constraints", "dependencies", "scope",
                "assumptions", "req-", "shall", "must"
            },
            FormattingInstructions = @"
# Requirements Specification Formatting Rules:
- Use # for document title and version
- Use ## for major sections: Functional Requirements, Non-Functional Requirements, Constraints, etc.
- Use ### for requirement categories or subsystems
- Format individual requirements as numbered lists with unique IDs (REQ-001)
- Use tables for requirement traceability matrices
- Format requirement priorities with **bold** (High, Medium, Low)
- Use bullet lists for acceptance criteria
- Format 'shall' statements consistently
- Include > blockquotes for assumptions or constraints
- Use clear, testable language throughout"
        };
    }

    public static TextFormattingProfile CreateGeneralProfile()
    {
        // Has no keywords, so it carries no identification hints. Its rules cover generic headings
        // from # down to #### and beyond.
        return new TextFormattingProfile
        {
            Context = DocumentContext.General,
            IdentificationKeywords = new List<string>(),
            FormattingInstructions = @"
# General Document Formatting Rules:
- Use # for main document title
- Use ## for major sections
- Use ### for subsections
- Use #### and beyond for deeper hierarchy
- Format lists with - or * for bullets, or 1. 2. 3. for numbered
- Use **bold** for emphasis on important terms
- Use tables for structured data
- Use > blockquotes for callouts, notes, or quotes
- Preserve paragraph breaks and logical flow
- Apply consistent formatting throughout"
        };
    }

    /// <summary>
    /// Builds all seven profiles afresh on each call, in a fixed order: general, CV, technical,
    /// business, meeting notes, academic, requirements. Changes to the returned list or its
    /// profiles do not affect later calls.
    /// </summary>
    public static List<TextFormattingProfile> GetAllProfiles()
    {
        return new List<TextFormattingProfile>
        {
            CreateGeneralProfile(),
            CreateCVProfile(),
            CreateTechnicalProfile(),
            CreateBusinessProfile(),
            CreateMeetingNotesProfile(),
            CreateAcademicProfile(),
            CreateRequirementsProfile()
        };
    }
}
