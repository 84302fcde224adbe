using BelbeTo.Core.Models.AI;

namespace BelbeTo.Core.Services.AI;

/// <summary>
/// Detects the GPUs and acceleration backends that the operating system reports.
/// </summary>
public interface IGpuCapabilityDetector
{
    Task<GpuCapabilities> DetectCapabilitiesAsync();
}
