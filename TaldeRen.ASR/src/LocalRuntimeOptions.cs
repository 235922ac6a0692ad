/*
 * Holds the settings for the offline helper process and finds the root directory that its relative
 * paths resolve against.
 */
namespace TaldeRen.ASR;

public sealed record LocalRuntimeOptions
{
    public string? PythonPath { get; init; }
    public string? WorkerScript { get; init; }
    public string? ConfigPath { get; init; }
    public int RequestTimeoutSeconds { get; init; } = 120;
    public string InputLanguage { get; init; } = "ja";

    /// <summary>
    /// TALDEREN_HOME wins outright. Otherwise the walk up from the app directory returns the nearest
    /// folder that holds both runtime/worker.py and .runtime/runtime.json. Failing that, it returns
    /// the nearest folder with only the script, and then the app directory itself.
    /// </summary>
    public static string FindRoot()
    {
        var configured = Environment.GetEnvironmentVariable("TALDEREN_HOME");
        if (!string.IsNullOrEmpty(configured))
        {
            return Path.GetFullPath(configured);
        }

        string? fallback = null;
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            if (!File.Exists(Path.Combine(directory.FullName, "runtime", "worker.py")))
            {
                continue;
            }

            fallback ??= directory.FullName;
            if (File.Exists(Path.Combine(directory.FullName, ".runtime", "runtime.json")))
            {
                return directory.FullName;
            }
        }

        return fallback ?? AppContext.BaseDirectory;
    }
}
