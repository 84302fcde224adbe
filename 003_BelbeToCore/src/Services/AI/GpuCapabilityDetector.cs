/*
 * Builds a GpuCapabilities snapshot. On Linux it lists DRM cards from sysfs and reads details from
 * sysfs and procfs; on Windows it reads the numbered subkeys of the display-adapter class key.
 * Each backend flag pairs the vendors found with a probe for a runtime library, directory or
 * device node. A primary GPU and a provider string are then picked from the results. Exceptions
 * are logged, and whatever was filled in is still returned.
 */
using System.Runtime.InteropServices;
using BelbeTo.Core.Models.AI;

namespace BelbeTo.Core.Services.AI;

/// <summary>
/// Reads GPU facts from sysfs/procfs on Linux and from the display-adapter registry class on Windows.
/// </summary>
public class GpuCapabilityDetector : IGpuCapabilityDetector
{
    /// <summary>
    /// Task.Run moves the blocking file, registry and native-library calls off the caller's thread.
    /// </summary>
    public Task<GpuCapabilities> DetectCapabilitiesAsync() => Task.Run(Detect);

    private static GpuCapabilities Detect()
    {
        var caps = new GpuCapabilities();
        try
        {
            if (OperatingSystem.IsLinux())
            {
                caps.AllGpus = DetectLinuxGpus();
                // CUDA needs a card with that vendor string, the driver's procfs directory and a
                // loadable libcuda.so.1; ROCm needs a card of the vendor ranked second below, plus
                // /dev/kfd.
                caps.CudaAvailable = caps.AllGpus.Any(g => g.Vendor == "NVIDIA")
                    && Directory.Exists("/proc/driver/nvidia") && CanLoad("libcuda.so.1");
                caps.ROCmAvailable = caps.AllGpus.Any(g => g.Vendor == "AMD") && File.Exists("/dev/kfd");
            }
            else if (OperatingSystem.IsWindows())
            {
                caps.AllGpus = DetectWindowsGpus();
                caps.CudaAvailable = caps.AllGpus.Any(g => g.Vendor == "NVIDIA") && CanLoad("nvcuda.dll");
                // DirectML ships with Windows 10 1903+ and runs on any DirectX 12 adapter.
                caps.DirectMLAvailable = caps.AllGpus.Count > 0
                    && File.Exists(Path.Combine(Environment.SystemDirectory, "DirectML.dll"));
            }
        }
        catch (Exception ex)
        {
            LoggerFactory.Instance.Warn($"[GpuDetector] GPU detection failed: {ex.Message}");
        }

        // Primary GPU: discrete before integrated, NVIDIA before AMD before others.
        var primary = caps.AllGpus
            .OrderByDescending(g => g.IsDiscrete)
            .ThenBy(g => g.Vendor switch { "NVIDIA" => 0, "AMD" => 1, _ => 2 })
            .FirstOrDefault();
        caps.GpuVendor = primary?.Vendor;
        caps.GpuName = primary?.Name;
        // The first passing backend wins in the order cuda, rocm, directml. A machine where CUDA
        // and DirectML both pass reports "cuda", and one where none pass reports "cpu"; an empty
        // GPU list leaves GpuVendor and GpuName null.
        caps.RecommendedProvider = caps.CudaAvailable ? "cuda"
            : caps.ROCmAvailable ? "rocm"
            : caps.DirectMLAvailable ? "directml"
            : "cpu";
        return caps;
    }

    private static List<DetectedGpu> DetectLinuxGpus()
    {
        var gpus = new List<DetectedGpu>();
        const string drm = "/sys/class/drm";
        if (!Directory.Exists(drm)) return gpus;

        // card0, card1 ... (connector entries such as card0-HDMI-A-1 are skipped).
        foreach (var card in Directory.GetDirectories(drm, "card*").Where(d => !Path.GetFileName(d).Contains('-')).Order())
        {
            // A card without a readable vendor file is skipped. A missing device file gives "?",
            // so a vendor of "0xabcd" with no product_name yields the name "Unknown GPU
            // [0xabcd:?]".
            var vendorId = ReadTrimmed(Path.Combine(card, "device", "vendor"));
            if (vendorId == null) continue;
            var deviceId = ReadTrimmed(Path.Combine(card, "device", "device")) ?? "?";
            var vendor = VendorName(vendorId);
            var productName = ReadTrimmed(Path.Combine(card, "device", "product_name"));
            var gpu = new DetectedGpu
            {
                Vendor = vendor,
                Name = productName ?? $"{vendor} GPU [{vendorId}:{deviceId}]",
                IsDiscrete = IsDiscreteGpu(vendor, productName)
            };

            if (vendor == "NVIDIA")
            {
                // The model line from procfs, when found, replaces the sysfs or fallback name.
                gpu.Name = NvidiaModel() ?? gpu.Name;
                // "NVRM version: NVIDIA UNIX x86_64 Kernel Module  550.54.14  ..."
                var nvrm = ReadTrimmed("/proc/driver/nvidia/version")?.Split('\n')[0];
                // Takes the first space-separated word after "Module" on the first line, as in the
                // line shown above; a missing file, or a line without "Module", leaves
                // DriverVersion null.
                gpu.DriverVersion = nvrm?.Split("Module", 2).ElementAtOrDefault(1)?.Trim().Split(' ')[0];
            }
            else
            {
                var driverLink = Path.Combine(card, "device", "driver");
                // The driver entry is a symlink. Resolving it gives the driver directory, whose
                // name selects /sys/module/<name>/version and serves as the version itself when
                // that file is absent.
                var driver = Directory.Exists(driverLink) ? new DirectoryInfo(driverLink).ResolveLinkTarget(true)?.Name : null;
                var moduleVersion = driver != null ? ReadTrimmed($"/sys/module/{driver}/version") : null;
                gpu.DriverVersion = moduleVersion ?? driver;
            }

            gpus.Add(gpu);
        }

        return gpus;
    }

    private static string? NvidiaModel()
    {
        const string gpusDir = "/proc/driver/nvidia/gpus";
        if (!Directory.Exists(gpusDir)) return null;
        // Returns the Model line of the first GPU directory that has one, in enumeration order.
        foreach (var dir in Directory.GetDirectories(gpusDir))
        {
            var line = ReadTrimmed(Path.Combine(dir, "information"))?.Split('\n')
                .FirstOrDefault(l => l.StartsWith("Model:", StringComparison.Ordinal));
            if (line != null) return line["Model:".Length..].Trim();
        }
        return null;
    }

    private static List<DetectedGpu> DetectWindowsGpus()
    {
        var gpus = new List<DetectedGpu>();
        // Display adapter device class.
        using var cls = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        if (cls == null) return gpus;

        // Only all-digit subkeys such as "0000" describe adapters; other names under the class key
        // are skipped.
        foreach (var sub in cls.GetSubKeyNames().Where(n => n.All(char.IsDigit)))
        {
            using var key = cls.OpenSubKey(sub);
            var name = key?.GetValue("DriverDesc") as string;
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Lowercased so that the ordinal "ven_" search and the VendorName switch both match,
            // whatever casing the registry uses.
            var matching = (key!.GetValue("MatchingDeviceId") as string ?? string.Empty).ToLowerInvariant();
            // Software adapters (Basic Render Driver, remote display) have no PCI vendor.
            var venIndex = matching.IndexOf("ven_", StringComparison.Ordinal);
            if (venIndex < 0) continue;
            // Takes up to four characters after "ven_" and adds "0x", e.g. "pci\ven_abcd&dev_0001"
            // gives "0xabcd", which VendorName maps to "Unknown".
            var vendor = VendorName("0x" + matching.Substring(venIndex + 4, Math.Min(4, matching.Length - venIndex - 4)));
            gpus.Add(new DetectedGpu
            {
                Vendor = vendor,
                Name = name,
                IsDiscrete = IsDiscreteGpu(vendor, name),
                DriverVersion = key.GetValue("DriverVersion") as string
            });
        }

        return gpus;
    }

    // NVIDIA and AMD count as discrete (except AMD's integrated "Radeon(TM) Graphics"); Intel only for Arc.
    private static bool IsDiscreteGpu(string vendor, string? name) => vendor switch
    {
        "NVIDIA" => true,
        "AMD" => name == null || !name.Contains("Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase),
        "Intel" => name != null && name.Contains("Arc", StringComparison.Ordinal),
        _ => false
    };

    /// <summary>
    /// Lowercasing makes "0xABCD" match the lowercase cases; unlisted ids map to "Unknown", which
    /// IsDiscreteGpu never treats as discrete.
    /// </summary>
    private static string VendorName(string pciVendorId) => pciVendorId.ToLowerInvariant() switch
    {
        "0x10de" => "NVIDIA",
        "0x1002" or "0x1022" => "AMD",
        "0x8086" => "Intel",
        _ => "Unknown"
    };

    private static bool CanLoad(string library)
    {
        // The handle is freed at once, so this only checks that the library loads and keeps no
        // handle afterwards.
        if (!NativeLibrary.TryLoad(library, out var handle)) return false;
        NativeLibrary.Free(handle);
        return true;
    }

    private static string? ReadTrimmed(string path)
    {
        try
        {
            // Null for a missing file or for any read exception, such as an unreadable sysfs or
            // procfs entry; callers treat null as absent.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch
        {
            return null;
        }
    }
}
