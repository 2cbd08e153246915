using System.IO;

namespace Glimp.Services;

/// <summary>
/// Minimal file logger writing glimp.log in the settings folder. Diagnostics without Event Viewer.
/// The file stays small: when it grows past 2 MB it is swapped out (.old next to it).
/// </summary>
public static class Log
{
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
    private static readonly object Gate = new();

    /// <summary>Full path of the log file.</summary>
    public static string FilePath => System.IO.Path.Combine(AppSettings.Dir, "glimp.log");

    /// <summary>Writes an informational line.</summary>
    public static void Info(string message) => Write("INFO", message);

    /// <summary>Writes an error with the stack trace when one is given.</summary>
    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex == null ? message : $"{message}{Environment.NewLine}{ex}");

    private static void Write(string level, string message)
    {
        try
        {
            // The lock serializes writers within this process only.
            lock (Gate)
            {
                Directory.CreateDirectory(AppSettings.Dir);
                var info = new FileInfo(FilePath);
                // Size is checked before writing, so the file can pass the limit by one line. Only
                // one .old is kept and it is overwritten on each swap, so the log takes at most
                // about twice the limit.
                if (info.Exists && info.Length > MaxBytes)
                {
                    File.Copy(FilePath, FilePath + ".old", overwrite: true);
                    File.WriteAllText(FilePath, string.Empty);
                }

                File.AppendAllText(
                    FilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never break the app.
        }
    }
}
