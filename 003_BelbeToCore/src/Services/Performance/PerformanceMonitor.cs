/*
 * Measures one operation at a time: elapsed time, CPU load, system and process memory and, on
 * Windows, GPU state read through nvidia-smi. StartOperation resets the shared stopwatch, context
 * label and metadata. StopOperation merges final metadata, takes the readings, returns them and
 * appends a text block to the log file when one was given. CaptureSnapshot takes the same readings
 * mid-operation without stopping or logging. On Windows the CPU counter and WMI memory query are
 * reached through reflection; elsewhere, or when those fail, process CPU time and GC memory
 * figures are used instead.
 */
using BelbeTo.Core.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BelbeTo.Core.Services.Performance
{
    /// <summary>
    /// Tracks CPU, GPU, and RAM consumption during document generation and image rendering
    /// </summary>
    public class PerformanceMonitor : IDisposable
    {
        private readonly Process _currentProcess;
        /// <summary>
        /// Holds the system-wide "_Total" processor-time counter, created once in the constructor
        /// and null when it could not be created.
        /// </summary>
        private readonly object? _cpuCounter;              // PerformanceCounter on Windows when library is available (not ref'd)
        /// <summary>
        /// Cached NextValue method of that counter, so each reading is a reflection call.
        /// </summary>
        private readonly System.Reflection.MethodInfo? _cpuCounterNextValue;
        private readonly bool _isWindows;
        private readonly string? _logFilePath;
        /// <summary>
        /// Set by StartOperation and reported as the metrics timestamp, in UTC.
        /// </summary>
        private DateTime _operationStartTime;
        private string _operationContext = string.Empty;
        /// <summary>
        /// Replaced on each StartOperation and added to by StopOperation; its contents also appear
        /// in the log block.
        /// </summary>
        private Dictionary<string, string> _contextMetadata = new();
        /// <summary>
        /// Shared by all operations; StopOperation stops it, so later snapshots report the final
        /// elapsed time until the next start.
        /// </summary>
        private Stopwatch _stopwatch;

        /// <summary>
        /// With no log path nothing is written to disk.
        /// </summary>
        public PerformanceMonitor(string? logFilePath = null)
        {
            _logFilePath = logFilePath;
            _currentProcess = Process.GetCurrentProcess();
            _isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            _stopwatch = new Stopwatch();

            // Initialize CPU counter on Windows (reflection avoids a hard dependency on the
            // Windows-only PerformanceCounter API so this file compiles on every target).
            if (_isWindows)
            {
                try
                {
                    // With throwOnError false, a missing assembly yields null instead of an
                    // exception, leaving the CPU counter unset.
                    var pcType = Type.GetType("System.Diagnostics.PerformanceCounter, System.Diagnostics.PerformanceCounter", false);
                    if (pcType != null)
                    {
                        // Arguments are category, counter, instance and readOnly.
                        _cpuCounter = Activator.CreateInstance(pcType, "Processor", "% Processor Time", "_Total", true);
                        _cpuCounterNextValue = pcType.GetMethod("NextValue", Type.EmptyTypes);
                        // The reading is discarded: a PerformanceCounter rate reading needs a
                        // previous sample, so priming here lets the first real call report a
                        // value.
                        _cpuCounterNextValue?.Invoke(_cpuCounter, null); // First call always returns 0
                    }
                }
                catch
                {
                    // Any failure during setup leaves both fields null so GetCpuUsage uses its
                    // fallback.
                    _cpuCounter = null;
                    _cpuCounterNextValue = null;
                }
            }
        }

        /// <summary>
        /// Starts monitoring a document generation operation
        /// </summary>
        public void StartOperation(string context, Dictionary<string, string>? metadata = null)
        {
            // Calling this again discards the previous operation's context and timing.
            _operationContext = context;
            // Keeps the caller's dictionary itself, so keys merged by StopOperation also show up
            // in it.
            _contextMetadata = metadata ?? new Dictionary<string, string>();
            _operationStartTime = DateTime.UtcNow;
            _stopwatch.Restart();
            // Clears cached process information so later memory readings are current.
            _currentProcess.Refresh();
        }

        /// <summary>
        /// Captures metrics at the end of an operation
        /// </summary>
        public PerformanceMetrics? StopOperation(Dictionary<string, string>? finalMetadata = null)
        {
            try
            {
                // Stopping first keeps the time spent taking readings, including a possible 100 ms
                // CPU sample, out of DurationMs.
                _stopwatch.Stop();

                // Final metadata overwrites keys with the same name from StartOperation.
                if (finalMetadata != null)
                {
                    foreach (var kvp in finalMetadata)
                        _contextMetadata[kvp.Key] = kvp.Value;
                }

                // Counts come from metadata strings parsed with int.Parse, e.g. "FilesProcessed" =
                // "12" gives 12; a value that is not a number throws and the outer catch turns the
                // whole result into null.
                var metrics = new PerformanceMetrics
                {
                    Timestamp = _operationStartTime,
                    DurationMs = _stopwatch.ElapsedMilliseconds,
                    OperationContext = _operationContext,
                    FilesProcessed = _contextMetadata.ContainsKey("FilesProcessed") ? int.Parse(_contextMetadata["FilesProcessed"]) : 0,
                    DiagramsRendered = _contextMetadata.ContainsKey("DiagramsRendered") ? int.Parse(_contextMetadata["DiagramsRendered"]) : 0
                };

                // CPU Usage
                metrics.CpuUsagePercent = GetCpuUsage();

                // RAM Usage
                var (totalRam, availableRam) = GetSystemMemory();
                metrics.TotalRamMb = totalRam;
                metrics.AvailableRamMb = availableRam;
                // Used RAM is derived rather than read: 16384 MB total with 6144 MB available
                // gives 10240 MB used.
                metrics.UsedRamMb = totalRam - availableRam;

                // Process-specific memory
                try
                {
                    _currentProcess.Refresh();
                    // Integer division truncates to whole megabytes: 1,610,612,736 bytes gives
                    // 1536 MB. A failure here leaves both process figures at their defaults.
                    metrics.ProcessMemoryMb = _currentProcess.WorkingSet64 / (1024 * 1024);
                    metrics.PeakProcessMemoryMb = _currentProcess.PeakWorkingSet64 / (1024 * 1024);
                }
                catch { }

                // GPU Usage (Windows only)
                if (_isWindows)
                {
                    // GPU fields stay at their defaults when no reading is available.
                    var gpuMetrics = GetGpuMetrics();
                    if (gpuMetrics != null)
                    {
                        metrics.GpuName = gpuMetrics.Value.GpuName;
                        metrics.GpuUsagePercent = gpuMetrics.Value.GpuUsagePercent;
                        metrics.TotalVRamMb = gpuMetrics.Value.TotalVRamMb;
                        metrics.UsedVRamMb = gpuMetrics.Value.UsedVRamMb;
                        metrics.AvailableVRamMb = gpuMetrics.Value.AvailableVRamMb;
                        metrics.GpuTemperatureCelsius = gpuMetrics.Value.GpuTemperatureCelsius;
                    }
                }

                // Log to file if specified
                if (!string.IsNullOrEmpty(_logFilePath))
                {
                    // Logging errors are ignored so a bad log path never loses the returned
                    // metrics.
                    try
                    {
                        LogMetricsToFile(metrics, _contextMetadata);
                    }
                    catch { }
                }

                return metrics;
            }
            catch
            {
                // Unlike CaptureSnapshot, any failure here yields null.
                return null;
            }
        }

        /// <summary>
        /// Gets a snapshot of current metrics without stopping
        /// </summary>
        public PerformanceMetrics? CaptureSnapshot(string label, Dictionary<string, string>? snapshotMetadata = null)
        {
            try
            {
                // Counts come only from snapshotMetadata, not from the operation's stored
                // metadata; the label is added in brackets, e.g. context "Export" with label
                // "diagrams" gives "Export [diagrams]".
                var metrics = new PerformanceMetrics
                {
                    Timestamp = DateTime.UtcNow,
                    DurationMs = _stopwatch.ElapsedMilliseconds,
                    OperationContext = _operationContext + " [" + label + "]",
                    FilesProcessed = snapshotMetadata?.ContainsKey("FilesProcessed") == true ? int.Parse(snapshotMetadata["FilesProcessed"]) : 0,
                    DiagramsRendered = snapshotMetadata?.ContainsKey("DiagramsRendered") == true ? int.Parse(snapshotMetadata["DiagramsRendered"]) : 0
                };

                // CPU Usage
                metrics.CpuUsagePercent = GetCpuUsage();

                // RAM Usage
                var (totalRam, availableRam) = GetSystemMemory();
                metrics.TotalRamMb = totalRam;
                metrics.AvailableRamMb = availableRam;
                metrics.UsedRamMb = totalRam - availableRam;

                // Process-specific memory
                try
                {
                    _currentProcess.Refresh();
                    metrics.ProcessMemoryMb = _currentProcess.WorkingSet64 / (1024 * 1024);
                    metrics.PeakProcessMemoryMb = _currentProcess.PeakWorkingSet64 / (1024 * 1024);
                }
                catch { }

                // GPU Usage (Windows only)
                if (_isWindows)
                {
                    var gpuMetrics = GetGpuMetrics();
                    if (gpuMetrics != null)
                    {
                        metrics.GpuName = gpuMetrics.Value.GpuName;
                        metrics.GpuUsagePercent = gpuMetrics.Value.GpuUsagePercent;
                        metrics.TotalVRamMb = gpuMetrics.Value.TotalVRamMb;
                        metrics.UsedVRamMb = gpuMetrics.Value.UsedVRamMb;
                        metrics.AvailableVRamMb = gpuMetrics.Value.AvailableVRamMb;
                        metrics.GpuTemperatureCelsius = gpuMetrics.Value.GpuTemperatureCelsius;
                    }
                }

                return metrics;
            }
            catch
            {
                // On failure a minimal record with time and label is returned instead of null;
                // without a started operation the label stands alone.
                return new PerformanceMetrics
                {
                    Timestamp = DateTime.UtcNow,
                    DurationMs = _stopwatch.IsRunning ? _stopwatch.ElapsedMilliseconds : 0,
                    OperationContext = string.IsNullOrEmpty(_operationContext) ? label : _operationContext + " [" + label + "]"
                };
            }
        }

        /// <summary>
        /// Returns a percentage, either the system-wide counter reading or an estimate for this
        /// process alone, so the two paths measure different things.
        /// </summary>
        private double GetCpuUsage()
        {
            // Guard: if no counter was initialized (non-Windows build, or PerformanceCounter
            // could not be loaded), fall straight through.
            if (_cpuCounter != null && _cpuCounterNextValue != null)
            {
                try
                {
                    // The counter normally returns a float; other numeric results are converted,
                    // and a null result drops to the fallback.
                    var value = _cpuCounterNextValue.Invoke(_cpuCounter, null);
                    if (value is float f)
                        return f;
                    if (value != null)
                        return Convert.ToDouble(value);
                }
                catch { }
            }

            // Fallback: estimate from process CPU time
            try
            {
                // Blocks the calling thread for about 100 ms to sample this process's CPU time.
                var startTime = _currentProcess.TotalProcessorTime;
                Thread.Sleep(100); // Small delay to measure
                _currentProcess.Refresh();
                var endTime = _currentProcess.TotalProcessorTime;
                var cpuUsedMs = (endTime - startTime).TotalMilliseconds;
                // The window offers 100 ms per core: with 4 cores and 200 ms used, 200 / 400 × 100
                // = 50%; the result is capped at 100.
                var availableCpuMsInWindow = 100 * Environment.ProcessorCount;
                return Math.Min(100, (cpuUsedMs / availableCpuMsInWindow) * 100);
            }
            catch
            {
                // Any sampling error reports 0%.
                return 0;
            }
        }

        /// <summary>
        /// Returns whole megabytes, either from the Win32_OperatingSystem WMI class on Windows or
        /// from GC figures.
        /// </summary>
        private (long TotalRamMb, long AvailableRamMb) GetSystemMemory()
        {
            if (_isWindows)
            {
                try
                {
                    // Use reflection to avoid hard dependency on System.Management (Windows-only API)
                    var managementObjectSearcherType = Type.GetType("System.Management.ManagementObjectSearcher, System.Management", false);
                    if (managementObjectSearcherType != null)
                    {
                        // The searcher is disposed at the end of this block through the
                        // IDisposable cast.
                        using var searcher = Activator.CreateInstance(managementObjectSearcherType, "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem") as IDisposable;
                        if (searcher != null)
                        {
                            var getMethod = managementObjectSearcherType.GetMethod("Get", Type.EmptyTypes);
                            if (getMethod != null)
                            {
                                var results = getMethod.Invoke(searcher, null) as System.Collections.IEnumerable;
                                if (results != null)
                                {
                                    foreach (var result in results)
                                    {
                                        if (result != null)
                                        {
                                            var indexerProp = result.GetType().GetProperty("Item");
                                            if (indexerProp != null)
                                            {
                                                var totalMem = Convert.ToInt64(indexerProp.GetValue(result, new[] { "TotalVisibleMemorySize" }));
                                                var freeMem = Convert.ToInt64(indexerProp.GetValue(result, new[] { "FreePhysicalMemory" }));
                                                // WMI reports these values in kilobytes, so dividing
                                                // by 1024 gives MB: 16,777,216 KB is 16384 MB. Only
                                                // the first result row is read.
                                                return (totalMem / 1024, freeMem / 1024);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Fallback to GC info (cross-platform)
            var gcInfo = GC.GetGCMemoryInfo();
            // This is the memory limit the GC sees for the process, which can be lower than
            // physical memory.
            var totalAvailable = gcInfo.TotalAvailableMemoryBytes;
            var gcMemory = GC.GetTotalMemory(false);
            // On this path "available" is that limit minus this process's managed heap, not free
            // system memory.
            return (totalAvailable / (1024 * 1024), (totalAvailable - gcMemory) / (1024 * 1024));
        }

        /// <summary>
        /// Returns null off Windows or when nvidia-smi gives no usable output.
        /// </summary>
        private (string GpuName, double GpuUsagePercent, long TotalVRamMb, long UsedVRamMb, long AvailableVRamMb, double GpuTemperatureCelsius)? GetGpuMetrics()
        {
            if (!_isWindows)
                return null;

            // Best-effort attempt; if no supported source is available, GPU metrics will be null
            try
            {
                // Try native nvidia-smi if available
                var result = GetNvidiaGpuMetrics();
                // nvidia-smi is the only GPU source; a null reply or exception yields null.
                if (result != null)
                    return result;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Runs nvidia-smi once per call and parses its single CSV line in the order name,
        /// utilization %, total, used and free memory in MiB, temperature °C.
        /// </summary>
        private (string GpuName, double GpuUsagePercent, long TotalVRamMb, long UsedVRamMb, long AvailableVRamMb, double GpuTemperatureCelsius)? GetNvidiaGpuMetrics()
        {
            try
            {
                // nvidia-smi query for GPU metrics
                var psi = new ProcessStartInfo
                {
                    FileName = "nvidia-smi",
                    Arguments = "--query-gpu=name,utilization.gpu,memory.total,memory.used,memory.free,temperature.gpu --format=csv,noheader,nounits",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // If the tool cannot be started, Process.Start throws, which the catch turns into
                // null.
                using var process = Process.Start(psi);
                if (process == null)
                    return null;

                // ReadToEnd returns only once the tool closes its output, so the one-second wait
                // applies after that.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(1000); // 1 second timeout

                // A non-zero exit code or empty output means no GPU data.
                if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
                    return null;

                // With noheader and nounits the output is one line such as "name, 37, 8192, 2048,
                // 6144, 55", split on commas.
                var fields = output.Trim().Split(',');
                if (fields.Length < 6)
                    return null;

                var gpuName = fields[0].Trim();
                // Any field that does not parse throws and ends in the catch, returning null.
                var utilization = double.Parse(fields[1].Trim());
                var totalMem = long.Parse(fields[2].Trim());
                var usedMem = long.Parse(fields[3].Trim());
                var freeMem = long.Parse(fields[4].Trim());
                var temperature = double.Parse(fields[5].Trim());

                return (gpuName, utilization, totalMem, usedMem, freeMem, temperature);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Builds one text block per operation and appends it, so the file grows across runs.
        /// </summary>
        private void LogMetricsToFile(PerformanceMetrics metrics, Dictionary<string, string> context)
        {
            if (string.IsNullOrEmpty(_logFilePath)) return;

            var directory = Path.GetDirectoryName(_logFilePath);
            // Creates the missing folder first; a bare file name has no directory part and is
            // written relative to the current directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var logEntry = new StringBuilder();
            // An 80-character '=' rule separates blocks; the timestamp is the UTC start time
            // printed without a zone marker.
            logEntry.AppendLine($"\n{new string('=', 80)}");
            logEntry.AppendLine($"Timestamp: {metrics.Timestamp:yyyy-MM-dd HH:mm:ss}");
            logEntry.AppendLine($"Operation: {metrics.OperationContext}");
            // Milliseconds shown as seconds with two decimals: 1534 ms prints "1.53s".
            logEntry.AppendLine($"Duration: {metrics.DurationMs / 1000.0:F2}s");
            logEntry.AppendLine();
            logEntry.AppendLine("System Metrics:");
            logEntry.AppendLine($"  CPU Usage: {metrics.CpuUsagePercent:F1}%");
            logEntry.AppendLine($"  Total RAM: {metrics.TotalRamMb:F0} MB");
            logEntry.AppendLine($"  Used RAM: {metrics.UsedRamMb:F0} MB");
            logEntry.AppendLine($"  Available RAM: {metrics.AvailableRamMb:F0} MB");
            logEntry.AppendLine($"  Process Memory: {metrics.ProcessMemoryMb:F0} MB");
            logEntry.AppendLine($"  Peak Process Memory: {metrics.PeakProcessMemoryMb:F0} MB");

            // The GPU section is written only when a GPU name was read.
            if (!string.IsNullOrEmpty(metrics.GpuName))
            {
                logEntry.AppendLine();
                logEntry.AppendLine("GPU Metrics:");
                logEntry.AppendLine($"  GPU: {metrics.GpuName}");
                logEntry.AppendLine($"  GPU Usage: {metrics.GpuUsagePercent:F1}%");
                logEntry.AppendLine($"  Total VRAM: {metrics.TotalVRamMb:F0} MB");
                logEntry.AppendLine($"  Used VRAM: {metrics.UsedVRamMb:F0} MB");
                logEntry.AppendLine($"  Available VRAM: {metrics.AvailableVRamMb:F0} MB");
                logEntry.AppendLine($"  Temperature: {metrics.GpuTemperatureCelsius:F1}°C");
            }

            logEntry.AppendLine();
            logEntry.AppendLine("Operation Details:");
            logEntry.AppendLine($"  Files Processed: {metrics.FilesProcessed}");
            logEntry.AppendLine($"  Diagrams Rendered: {metrics.DiagramsRendered}");

            // All merged metadata is listed, including the count keys already shown above.
            if (context.Count > 0)
            {
                logEntry.AppendLine();
                logEntry.AppendLine("Additional Context:");
                foreach (var kvp in context)
                {
                    logEntry.AppendLine($"  {kvp.Key}: {kvp.Value}");
                }
            }

            // The whole block is appended in one call.
            File.AppendAllText(_logFilePath, logEntry.ToString());
        }

        /// <summary>
        /// Only the reflected CPU counter is released, and only when it implements IDisposable.
        /// </summary>
        public void Dispose()
        {
            if (_cpuCounter is IDisposable disposable)
                disposable.Dispose();
        }
    }
}
