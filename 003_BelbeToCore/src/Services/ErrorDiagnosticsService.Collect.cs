/*
 * Immutable value bundling environment details, a log excerpt and attachment names.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BelbeTo.Core.Services;

/// <summary>
/// Record equality compares Attachments by list reference, not by its contents.
/// </summary>
internal readonly record struct CollectedDiagnostics(
    string AppVersion,
    string OS,
    string DotNet,
    string Culture,
    string GpuSummary,
    string LogExcerpt,
    List<string> Attachments);
