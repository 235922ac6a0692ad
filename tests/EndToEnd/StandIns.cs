using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using TaldeRen.ASR;
using TaldeRen.Core;
using TaldeRen.Stubs;

namespace TaldeRen.Tests.EndToEnd;

/// <summary>
/// Hosts the stand-in service in-process on a free 127.0.0.1 port for every end-to-end test, with
/// fresh Deepgram and recognizer keys handed to the clients through their environment variables.
/// </summary>
public sealed class StandIns : IAsyncLifetime
{
    public const string DeepgramVariable = "TALDEREN_E2E_DEEPGRAM_KEY", RecognizerVariable = "TALDEREN_E2E_ASR_KEY";
    WebApplication app = null!;
    public string Http { get; private set; } = "";
    public string Ws => "ws" + Http[4..];
    public AccountStore Store => (AccountStore)app.Services.GetService(typeof(AccountStore))!;
    /// <summary>The folder the update server stand-in serves packages from.</summary>
    public readonly string UpdatesFolder = Directory.CreateTempSubdirectory("updates-").FullName;
    public static readonly string Root = FindRoot();

    public async Task InitializeAsync()
    {
        string deepgram = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), recognizer = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        Environment.SetEnvironmentVariable(DeepgramVariable, deepgram);
        Environment.SetEnvironmentVariable(RecognizerVariable, recognizer);
        app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--Deepgram:ApiKey=" + deepgram, "--Recognizer:ApiKey=" + recognizer, "--Updates:Folder=" + UpdatesFolder]);
        await app.StartAsync();
        Http = StubServer.Address(app).ToString();
    }

    public async Task DisposeAsync()
    {
        await app.DisposeAsync();
        Directory.Delete(UpdatesFolder, true);
    }

    static string FindRoot()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "TaldeRen.slnx"))) return directory.FullName;
        throw new DirectoryNotFoundException("TaldeRen.slnx");
    }

    /// <summary>Options for a user of its own, whose access token lives in a variable of its own.</summary>
    public SonioxOptions Soniox(string user) => new()
    {
        BrokerUrl = Http, RecognitionUrl = Ws + "transcribe-websocket", TtsUrl = Ws + "tts-websocket",
        AccessTokenEnvironmentVariable = "TALDEREN_E2E_TOKEN_" + user.ToUpperInvariant(), Language = "en", TargetLanguage = "zh"
    };

    /// <summary>Registers a new user with the code the stand-in mailed, and keeps its token in its variable.</summary>
    public async Task<SonioxOptions> SignInAsync()
    {
        var user = "u" + Guid.NewGuid().ToString("N")[..12];
        var options = Soniox(user);
        using var accounts = new UserAccountClient(options);
        await accounts.SendEmailCodeAsync(user + "@mail.test", default);
        var login = await accounts.LoginAsync(user, "secret-pass", true, default, user + "@mail.test", Store.LastCode(user + "@mail.test"));
        Environment.SetEnvironmentVariable(options.AccessTokenEnvironmentVariable, login.AccessToken);
        return options;
    }

    public DeepgramOptions Deepgram(string voice = "flux-thalia-en") =>
        new() { ApiKeyEnvironmentVariable = DeepgramVariable, BaseUrl = Http, StreamingUrl = Ws, Language = "en", Voice = voice };

    public static LocalRuntimeOptions Local => new()
    {
        PythonPath = Python, InputLanguage = "en",
        WorkerScript = Path.Combine(Root, "stubs", "runtime", "worker.py"), ConfigPath = Path.Combine(Root, "stubs", "runtime", "runtime.json")
    };

    public static string Python =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(folder => Path.Combine(folder, "python3")).FirstOrDefault(File.Exists)
        ?? throw new FileNotFoundException("python3 is needed for the offline engine stand-in");

    public static List<AudioFrame> Frames(params (double Seconds, double Amplitude)[] parts) =>
        Frames(parts.Select(part => (part.Seconds, part.Amplitude, 220.0)).ToArray());

    /// <summary>20 ms frames of 16 kHz PCM16: each part is a length in seconds, a sine amplitude (0 for quiet) and a pitch.</summary>
    public static List<AudioFrame> Frames(params (double Seconds, double Amplitude, double Hz)[] parts)
    {
        var frames = new List<AudioFrame>(); var sample = 0;
        foreach (var (seconds, amplitude, hz) in parts)
            for (var f = 0; f < (int)Math.Round(seconds / 0.02); f++)
            {
                var pcm = new byte[AudioFrame.ByteCount];
                for (var i = 0; i < AudioFrame.Samples; i++, sample++)
                    BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * hz * sample / AudioFrame.SampleRate)));
                frames.Add(new AudioFrame(pcm, frames.Count, DateTimeOffset.UtcNow));
            }
        return frames;
    }

    /// <summary>Two voiced stretches, 0.6 s loud and 0.8 s quieter, each followed by 1.5 s of quiet.</summary>
    public static List<AudioFrame> TwoStretches(double secondHz = 220) =>
        Frames((0.2, 0, 0), (0.6, 0.3, 220), (1.5, 0, 0), (0.8, 0.05, secondHz), (1.5, 0, 0));
}

[CollectionDefinition("stand-ins")]
public sealed class StandInCollection : ICollectionFixture<StandIns>;

sealed class NoLog : ILog { public void Write(string message, Exception? exception = null) { } }
