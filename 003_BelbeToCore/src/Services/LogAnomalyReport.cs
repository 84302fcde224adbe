/*
 * Immutable value pairing a count of error-like lines with the first hit.
 */
using System.Buffers;

namespace BelbeTo.Core.Services;

public readonly record struct LogAnomalyReport(int ErrorLikeLines, string FirstHit);
