using System;
using System.Collections.Generic;

namespace BelbeTo.Core.Models.AI;

/// <summary>
/// Detected GPU capabilities for acceleration.
/// </summary>
public class GpuCapabilities
{
    /// <summary>
    /// CUDA available (NVIDIA).
    /// </summary>
    public bool CudaAvailable { get; set; }

    /// <summary>
    /// DirectML available (Windows, AMD/Intel/NVIDIA).
    /// </summary>
    public bool DirectMLAvailable { get; set; }

    /// <summary>
    /// ROCm available (AMD on Linux).
    /// </summary>
    public bool ROCmAvailable { get; set; }

    /// <summary>
    /// Detected GPU vendor (NVIDIA, AMD, Intel, Unknown).
    /// </summary>
    public string? GpuVendor { get; set; }

    /// <summary>
    /// Detected GPU name.
    /// </summary>
    public string? GpuName { get; set; }

    /// <summary>
    /// Recommended execution provider.
    /// </summary>
    public string RecommendedProvider { get; set; } = "cpu";

    /// <summary>
    /// All detected GPUs.
    /// </summary>
    public List<DetectedGpu> AllGpus { get; set; } = new();

    /// <summary>
    /// Whether any GPU acceleration is available.
    /// </summary>
    public bool HasGpuAcceleration => CudaAvailable || DirectMLAvailable || ROCmAvailable;

    /// <summary>
    /// Whether the detected GPU is AMD.
    /// </summary>
    public bool IsAmdGpu => GpuVendor?.Equals("AMD", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Whether the detected GPU is NVIDIA.
    /// </summary>
    public bool IsNvidiaGpu => GpuVendor?.Equals("NVIDIA", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Whether the detected GPU is Intel.
    /// </summary>
    public bool IsIntelGpu => GpuVendor?.Equals("Intel", StringComparison.OrdinalIgnoreCase) ?? false;
}

/// <summary>
/// Information about a detected GPU.
/// </summary>
public class DetectedGpu
{
    /// <summary>
    /// GPU vendor (NVIDIA, AMD, Intel).
    /// </summary>
    public string Vendor { get; set; } = "Unknown";

    /// <summary>
    /// GPU name/model.
    /// </summary>
    public string Name { get; set; } = "Unknown";

    /// <summary>
    /// Whether this is a discrete GPU (vs integrated).
    /// </summary>
    public bool IsDiscrete { get; set; }

    /// <summary>
    /// Driver version if available.
    /// </summary>
    public string? DriverVersion { get; set; }
}
