/*
 * Appends one line per call, holding an ISO 8601 timestamp, the message and only the exception's
 * type name, to a per-user log file, with writes serialised by one lock.
 */
using System.IO;
using TaldeRen.Core;
namespace TaldeRen.App;
public sealed class FileLog : ILog
{
    readonly object gate = new();
    public void Write(string message, Exception? exception = null)
    {
        // Past 2,000,000 bytes the log is moved to a .1 file, replacing any earlier one; IO and
        // access errors are dropped.
        try { lock (gate) { var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaldeRen", "logs"); Directory.CreateDirectory(directory); var file = Path.Combine(directory, "talderen.log"); if (File.Exists(file) && new FileInfo(file).Length > 2_000_000) File.Move(file, file + ".1", true); File.AppendAllText(file, $"{DateTimeOffset.Now:O} {message} {exception?.GetType().Name}\n"); } } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
