using System;
using System.Collections.Generic;
using System.Text;

namespace BelbeTo.Core.Models;

/// <summary>
/// Stores comprehensive performance metrics for diagram generation operations.
/// </summary>
public class PerformanceMetrics
{
    /// <summary>
    /// Gets or sets the timestamp when the operation was measured.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Gets or sets the operation name or context (e.g., "PNG Export", "PDF Conversion").
    /// </summary>
    public string OperationContext { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the duration of the operation in milliseconds.
    /// </summary>
    public long DurationMs { get; set; }

    /// <summary>
    /// Gets or sets the CPU usage percentage (0-100).
    /// </summary>
    public double CpuUsagePercent { get; set; }

    /// <summary>
    /// Gets or sets the total RAM in megabytes.
    /// </summary>
    public long TotalRamMb { get; set; }

    /// <summary>
    /// Gets or sets the used RAM in megabytes.
    /// </summary>
    public long UsedRamMb { get; set; }

    /// <summary>
    /// Gets or sets the available RAM in megabytes.
    /// </summary>
    public long AvailableRamMb { get; set; }

    /// <summary>
    /// Gets or sets the process-specific memory usage in megabytes.
    /// </summary>
    public long ProcessMemoryMb { get; set; }

    /// <summary>
    /// Gets or sets the peak process memory usage in megabytes.
    /// </summary>
    public long PeakProcessMemoryMb { get; set; }

    /// <summary>
    /// Gets or sets the GPU name if available.
    /// </summary>
    public string? GpuName { get; set; }

    /// <summary>
    /// Gets or sets the GPU usage percentage (0-100) if available.
    /// </summary>
    public double? GpuUsagePercent { get; set; }

    /// <summary>
    /// Gets or sets the total GPU VRAM in megabytes if available.
    /// </summary>
    public long? TotalVRamMb { get; set; }

    /// <summary>
    /// Gets or sets the used GPU VRAM in megabytes if available.
    /// </summary>
    public long? UsedVRamMb { get; set; }

    /// <summary>
    /// Gets or sets the available GPU VRAM in megabytes if available.
    /// </summary>
    public long? AvailableVRamMb { get; set; }

    /// <summary>
    /// Gets or sets the GPU temperature in Celsius if available.
    /// </summary>
    public double? GpuTemperatureCelsius { get; set; }

    /// <summary>
    /// Gets or sets additional metadata about the operation.
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Gets or sets the number of files processed (if applicable).
    /// </summary>
    public int FilesProcessed { get; set; }

    /// <summary>
    /// Gets or sets the number of diagrams rendered (if applicable).
    /// </summary>
    public int DiagramsRendered { get; set; }

    /// <summary>
    /// Returns a formatted string representation of the metrics.
    /// </summary>
    public override string ToString()
    {
        // Sizes here are in MB and CPU is rounded to one decimal place, e.g. 12.345 becomes
        // "12.3%".
        var summary = $"[{OperationContext}] Duration: {DurationMs}ms | CPU: {CpuUsagePercent:F1}% | RAM: {ProcessMemoryMb}MB (Peak: {PeakProcessMemoryMb}MB)";
        
        // VRAM values are nullable and are printed even when empty, so a GPU line may read "VRAM:
        // MB/MB".
        if (GpuUsagePercent.HasValue)
        {
            summary += $" | GPU: {GpuUsagePercent:F1}% | VRAM: {UsedVRamMb}MB/{TotalVRamMb}MB";
        }

        // A zero count is left out, so zero and "not applicable" look the same.
        if (FilesProcessed > 0)
        {
            summary += $" | Files: {FilesProcessed}";
        }

        if (DiagramsRendered > 0)
        {
            summary += $" | Diagrams: {DiagramsRendered}";
        }

        return summary;
    }

    /// <summary>
    /// Returns a detailed multi-line string with all metrics.
    /// </summary>
    public string GetFormattedSummary()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Operation: {OperationContext}");
        // Milliseconds become seconds with two decimals, e.g. 1534 gives "1.53s".
        sb.AppendLine($"Duration: {DurationMs / 1000.0:F2}s");
        sb.AppendLine();
        sb.AppendLine("System Resources:");
        sb.AppendLine($"  CPU Usage: {CpuUsagePercent:F1}%");
        // Long values with F0 print with no decimals, so a value like 8192 is shown as "8192".
        sb.AppendLine($"  Total RAM: {TotalRamMb:F0} MB");
        sb.AppendLine($"  Used RAM: {UsedRamMb:F0} MB");
        sb.AppendLine($"  Available RAM: {AvailableRamMb:F0} MB");
        sb.AppendLine($"  Process Memory: {ProcessMemoryMb:F0} MB");
        sb.AppendLine($"  Peak Process Memory: {PeakProcessMemoryMb:F0} MB");

        // The GPU block depends on GpuName, not on GpuUsagePercent as ToString does, so the two
        // outputs can disagree about whether a GPU is shown.
        if (!string.IsNullOrEmpty(GpuName))
        {
            sb.AppendLine();
            sb.AppendLine("GPU Metrics:");
            sb.AppendLine($"  GPU: {GpuName}");
            // A null GpuUsagePercent formats as empty, leaving "GPU Usage: %".
            sb.AppendLine($"  GPU Usage: {GpuUsagePercent:F1}%");
            sb.AppendLine($"  Total VRAM: {TotalVRamMb:F0} MB");
            sb.AppendLine($"  Used VRAM: {UsedVRamMb:F0} MB");
            sb.AppendLine($"  Available VRAM: {AvailableVRamMb:F0} MB");
            
            if (GpuTemperatureCelsius.HasValue)
            {
                sb.AppendLine($"  Temperature: {GpuTemperatureCelsius:F1}°C");
            }
        }

        // The header is written only when at least one count is shown, so the section is never
        // empty.
        if (FilesProcessed > 0 || DiagramsRendered > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Operation Details:");
            if (FilesProcessed > 0)
            {
                sb.AppendLine($"  Files Processed: {FilesProcessed}");
            }
            if (DiagramsRendered > 0)
            {
                sb.AppendLine($"  Diagrams Rendered: {DiagramsRendered}");
            }
        }

        // Metadata is listed in dictionary enumeration order and must not be null here.
        if (Metadata.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Additional Context:");
            foreach (var kvp in Metadata)
            {
                sb.AppendLine($"  {kvp.Key}: {kvp.Value}");
            }
        }

        return sb.ToString();
    }
}
