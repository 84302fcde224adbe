using System;
using System.IO;
using System.Text;

namespace BelbeTo.Core.Services;

/// <summary>
/// Server-side history snapshot plus atomic replace for a shared-storage write.
/// The snapshot is what enables rollback when a save mangles a shared company
/// asset; the atomic replace keeps a partially written file from ever taking
/// the place of the current one.
/// </summary>
internal static class EnterpriseSharedWrite
{
    private const string HistoryFolderName = "_History";

    public static void WriteWithHistory(string directory, string fileName, byte[] content)
    {
        // The target directory is created first, so the first save into a new folder succeeds and
        // has no history copy.
        Directory.CreateDirectory(directory);
        var final = Path.Combine(directory, fileName);

        // A failed history copy must never block the save itself, so it is
        // swallowed independently of the write below.
        if (File.Exists(final))
        {
            try
            {
                var historyDir = Path.Combine(directory, HistoryFolderName);
                Directory.CreateDirectory(historyDir);
                // The timestamp has one-second resolution and overwrite is on, so two saves within
                // the same second keep only the later history copy. Example: report.json becomes
                // report.20240101T120000Z.json.
                var historyName = $"{Path.GetFileNameWithoutExtension(fileName)}.{DateTime.UtcNow:yyyyMMdd'T'HHmmss'Z'}{Path.GetExtension(fileName)}";
                File.Copy(final, Path.Combine(historyDir, historyName), overwrite: true);
            }
            catch
            {
                // history is best-effort
            }
        }

        // The temp file sits in the same directory so the Move below is a rename on the same
        // volume, not a copy.
        var temp = Path.Combine(directory, $".{fileName}.tmp-{Guid.NewGuid():N}");
        File.WriteAllBytes(temp, content);

        try
        {
            File.Move(temp, final, overwrite: true);
        }
        catch
        {
            // Temp cleanup is best-effort; the original move exception is always the one rethrown.
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    public static void WriteWithHistory(string directory, string fileName, string content)
    {
        // UTF-8 without a byte order mark, as Encoding.UTF8.GetBytes never emits one.
        WriteWithHistory(directory, fileName, Encoding.UTF8.GetBytes(content));
    }
}
