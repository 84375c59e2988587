using Mivarel.Agent.Core;

namespace Mivarel.Agent;

/// <summary>Diagnostics only — not a user-facing feature.</summary>
/// <remarks>
/// Cleared once it passes 1 MB.
/// </remarks>
internal static class Log {
    /// <summary>
    /// The log lives in the same directory as the settings.
    /// </summary>
    private static string FilePath => Path.Combine(Settings.DefaultDir, "agent.log");

    private static readonly Lock Gate = new();

    public static void Write(string message) {
        try {
            lock (Gate) {
                Directory.CreateDirectory(Settings.DefaultDir);
                var info = new FileInfo(FilePath);
                // The file is deleted rather than trimmed, so all earlier entries are lost once it
                // exceeds 1,048,576 bytes. The next line starts a fresh file.
                if (info.Exists && info.Length > 1_048_576) info.Delete();
                // Times are local time, not UTC.
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            // Logging must never crash the agent.
        }
    }
}
