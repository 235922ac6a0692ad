/*
 * Runs one Python helper process per instance and talks to it one JSON line at a time. Each
 * request is written to stdin, and exactly one line is read back from stdout. The process starts
 * on the first request and restarts after it exits, and any failed request kills it. The semaphore
 * keeps requests strictly one at a time, which is what pairs each reply with its request.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaldeRen.ASR;

public sealed class LocalWorker : IAsyncDisposable {
    private readonly LocalRuntimeOptions options;
    private readonly string role;
    private readonly SemaphoreSlim mutex = new(1, 1);
    private Process? process;
    private Task? stderr;

    public LocalWorker(LocalRuntimeOptions options, string role)
    {
        this.options = options;
        this.role = role;
    }

    private void Start()
    {
        var root = LocalRuntimeOptions.FindRoot();
        // Relative paths, configured or default, resolve against the FindRoot directory; absolute
        // configured paths pass through unchanged.
        string Resolve(string? path, string fallback) => Path.GetFullPath(path ?? fallback, root);
        var python = Resolve(options.PythonPath, ".runtime/python/python.exe");
        var script = Resolve(options.WorkerScript, "runtime/worker.py");
        var config = Resolve(options.ConfigPath, ".runtime/runtime.json");
        if (!File.Exists(python) || !File.Exists(script) || !File.Exists(config))
        {
            throw new FileNotFoundException(role == "tts"
                ? "Qwen 环境未安装，请先执行 tools/setup-qwen.ps1。"
                : "离线运行环境未安装，请先执行 tools/setup-local.ps1；详情见 README。");
        }

        // Input is UTF-8 without a byte-order mark, so the first request line does not begin with
        // a BOM ahead of its JSON.
        var start = new ProcessStartInfo(python)
        {
            WorkingDirectory = root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false)
        };
        // -u keeps Python's output unbuffered, so each reply line reaches stdout when written
        // instead of waiting in a buffer.
        start.ArgumentList.Add("-u");
        start.ArgumentList.Add(script);
        start.ArgumentList.Add("--config");
        start.ArgumentList.Add(config);
        start.ArgumentList.Add("--role");
        start.ArgumentList.Add(role);
        start.Environment["PYTHONUTF8"] = "1";
        process = Process.Start(start) ?? throw new IOException("无法启动离线引擎");
        var child = process;
        // stderr is redirected but never used, so it is read and dropped until it ends; a full
        // pipe buffer would otherwise stall the child.
        stderr = Task.Run(async () =>
        {
            var buffer = new char[1024];
            while (await child.StandardError.ReadAsync(buffer, CancellationToken.None) > 0) { }
        });
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public async Task<JsonElement> RequestAsync(object request, CancellationToken token)
    {
        await mutex.WaitAsync(token);
        try
        {
            if (process is null || process.HasExited)
            {
                await ResetAsync();
                Start();
            }

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The timeout is clamped to 5–600 seconds: the default 120 stays 120, while 1 becomes
            // 5. It covers both the write and the read.
            deadline.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(options.RequestTimeoutSeconds, 5, 600)));
            await process!.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request, JsonOptions).AsMemory(), deadline.Token);
            await process.StandardInput.FlushAsync(deadline.Token);
            using var response = JsonDocument.Parse(await ReadLineBoundedAsync(
                process.StandardOutput, 8_000_000, deadline.Token));
            // An error reply becomes an IOException, which the catch below also answers by killing
            // the process.
            if (response.RootElement.TryGetProperty("error", out var error))
            {
                throw new IOException(error.GetString());
            }

            return response.RootElement.Clone();
        }
        catch
        {
            // Every failure, including cancellation or a timeout partway through a reply, kills
            // the process. The stream could otherwise still hold a stale line for the next
            // request.
            await ResetAsync();
            throw;
        }
        finally
        {
            mutex.Release();
        }
    }

    /// <summary>
    /// Reads 4096-character chunks until a newline, so the 8,000,000 limit counts characters. The
    /// reply must end exactly at a chunk's last character; text after the newline fails. End of
    /// stream before any newline means the process is gone.
    /// </summary>
    private static async Task<string> ReadLineBoundedAsync(StreamReader reader, int limit, CancellationToken token)
    {
        var result = new StringBuilder();
        var chunk = new char[4096];
        while (await reader.ReadAsync(chunk.AsMemory(), token) is > 0 and var read)
        {
            var newline = Array.IndexOf(chunk, '\n', 0, read);
            var length = newline < 0 ? read : newline;
            if (result.Length + length > limit)
            {
                throw new IOException("离线引擎响应超出上限");
            }

            result.Append(chunk, 0, length);
            if (newline < 0)
            {
                continue;
            }

            if (newline != read - 1)
            {
                throw new IOException("离线引擎返回了意外的额外消息");
            }

            return result.ToString();
        }

        throw new IOException("离线引擎已退出，请检查模型和运行环境");
    }

    private async Task ResetAsync()
    {
        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                // Kill(true) ends the whole process tree, so anything the helper started goes with
                // it.
                process.Kill(true);
            }

            await process.WaitForExitAsync(CancellationToken.None);
        }
        finally
        {
            if (stderr is not null)
            {
                try
                {
                    await stderr;
                }
                catch (IOException) { }
            }
            process.Dispose();
            process = null;
            stderr = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await ResetAsync();
        mutex.Dispose();
    }
}
