/*
 * Tests the client updater's manifest check, package download and archive checks. Most cases
 * answer HTTP from an in-memory path table; one case runs the updater against the shared local
 * update server with real package files in its folder. Release builds a manifest entry whose hash
 * and size match a given package, so each refusal case changes one field and nothing else. Every
 * test downloads into its own temporary folder, and Dispose removes it.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using TaldeRen.App;

namespace TaldeRen.Tests.AppServices;

/// <summary>
/// Classes in the same xUnit collection share the collection fixture and do not run in parallel
/// with each other, so they can all use the one local server and its updates folder.
/// </summary>
[Collection("stand-ins")]
public sealed class ClientUpdatesTests(EndToEnd.StandIns standIns) : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder name. The
    /// folder is not created here; the Directory.GetFiles checks after a failed download only pass
    /// if DownloadAsync created it.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));

    /// <summary>Answers each request from a table of paths; the program's pinned host is never contacted.</summary>
    sealed class Answers(Dictionary<string, HttpContent> table) : HttpMessageHandler
    {
        /// <summary>
        /// Only AbsolutePath is matched, so the host, port and query of the requested address make
        /// no difference here. Any path missing from the table gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(table.TryGetValue(request.RequestUri!.AbsolutePath, out var content)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = content }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    static byte[] Package(params string[] names)
    {
        using var memory = new MemoryStream();
        // leaveOpen is true so the MemoryStream survives the archive's disposal. The archive
        // writes its central directory when disposed, so ToArray must run after this block ends.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var name in names)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("content of " + name);
        return memory.ToArray();
    }

    /// <summary>
    /// The entries a package must contain. The unsafe-path theory adds one more name to these,
    /// including a case variant of the first entry, which must also be refused.
    /// </summary>
    static readonly string[] ClientFiles = ["Translavo.exe", "TaldeRen.App.dll", "TaldeRen.App.runtimeconfig.json"];

    /// <summary>
    /// Convert.ToHexString gives uppercase hex, and the size is the real byte count, so an
    /// unchanged release passes. The file name in the URL carries the same version, and the
    /// manifest theory expects a refusal when the two disagree.
    /// </summary>
    static ClientRelease Release(byte[] package, string version = "1.2.3") =>
        new(version, $"https://updates.example/downloads/Translavo-Windows-{version}.zip",
            Convert.ToHexString(SHA256.HashData(package)), package.Length, ["Fixes"]);

    /// <summary>
    /// Progress&lt;T&gt; would post callbacks through the synchronization context or thread pool.
    /// This reports synchronously instead, so the list is complete when DownloadAsync returns.
    /// </summary>
    sealed class SyncProgress(Action<int> report) : IProgress<int> { public void Report(int value) => report(value); }

    [Fact]
    public void A_package_on_another_host_or_port_than_the_configured_manifest_is_refused()
    {
        var release = Release(Package(ClientFiles));
        foreach (var url in (string[])["http://127.0.0.1:5089/downloads/Translavo-Windows-1.2.3.zip", "http://localhost:5088/downloads/Translavo-Windows-1.2.3.zip"])
            Assert.Throws<InvalidDataException>(() => ClientUpdates.Validate(release with { Url = url }, "http://127.0.0.1:5088/downloads/windows-latest.json"));
    }

    /// <summary>
    /// The App's check and download against the update server stand-in, configured as the App's
    /// settings configure them: the newest package in its folder is found, fetched with progress
    /// and verified into package.zip.
    /// </summary>
    [Fact]
    public async Task The_newest_package_of_the_stand_in_is_found_downloaded_and_verified()
    {
        var package = Package(ClientFiles);
        // Under string ordering "1.2.3" sorts after "1.10.0", so only a numeric comparison picks
        // 1.10.0. The older file holds different content, so a wrong pick fails the byte
        // comparison below.
        File.WriteAllBytes(Path.Combine(standIns.UpdatesFolder, "Translavo-Windows-1.2.3.zip"), Package("old.txt"));
        File.WriteAllBytes(Path.Combine(standIns.UpdatesFolder, "Translavo-Windows-1.10.0.zip"), package);
        // This constructor form targets a real address; the fixture's Http base already ends with
        // a slash.
        using var updates = new ClientUpdates(manifest: standIns.Http + "downloads/windows-latest.json");

        var found = await updates.CheckAsync(CancellationToken.None);
        var reports = new List<int>();
        var path = await updates.DownloadAsync(found, folder, new SyncProgress(reports.Add), CancellationToken.None);

        Assert.Equal("1.10.0", found.Version);
        Assert.Equal(package, File.ReadAllBytes(path));
        Assert.Equal(Path.Combine(folder, "package.zip"), path);
        // The last progress report is 100, so progress is reported in percent.
        Assert.Equal(100, reports[^1]);
    }

    /// <summary>
    /// Each row breaks one rule: a two-part version, a well-formed but refused 0.9.1, an http
    /// scheme, another host, a file name whose version differs from the manifest's, a URL with a
    /// query, a hash of the wrong length, and a size the checker refuses.
    /// </summary>
    [Theory]
    [InlineData("Version", "1.2")]
    [InlineData("Version", "0.9.1")]
    [InlineData("Url", "http://updates.example/downloads/Translavo-Windows-1.2.3.zip")]
    [InlineData("Url", "https://elsewhere.example/downloads/Translavo-Windows-1.2.3.zip")]
    [InlineData("Url", "https://updates.example/downloads/Translavo-Windows-1.2.4.zip")]
    [InlineData("Url", "https://updates.example/downloads/Translavo-Windows-1.2.3.zip?x=1")]
    [InlineData("Sha256", "abc")]
    [InlineData("Bytes", "33554433")]
    public async Task A_manifest_outside_the_rules_is_refused(string field, string value)
    {
        var release = Release(Package(ClientFiles));
        release = field switch
        {
            "Version" => release with { Version = value },
            "Url" => release with { Url = value },
            "Sha256" => release with { Sha256 = value },
            _ => release with { Bytes = long.Parse(value) }
        };
        // The handler-based constructor must fetch the manifest from this path, because any other
        // path gets 404.
        using var updates = new ClientUpdates(new Answers(new() { ["/downloads/windows-latest.json"] = JsonContent.Create(release) }));

        await Assert.ThrowsAsync<InvalidDataException>(() => updates.CheckAsync(CancellationToken.None));
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task A_package_of_the_wrong_size_or_hash_is_refused_and_removed(bool wrongSize, bool wrongHash)
    {
        var package = Package(ClientFiles);
        var release = Release(package);
        if (wrongSize) release = release with { Bytes = package.Length + 1 };
        // Sixty-four zeros has the right length for SHA-256 hex, so only the hash comparison can
        // catch it.
        if (wrongHash) release = release with { Sha256 = new string('0', 64) };
        using var updates = new ClientUpdates(new Answers(new() { ["/downloads/Translavo-Windows-1.2.3.zip"] = new ByteArrayContent(package) }));

        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(release, folder, null, CancellationToken.None));
        // After a refused download the folder exists but holds nothing, so the partly written
        // package is deleted.
        Assert.Empty(Directory.GetFiles(folder));
    }

    /// <summary>
    /// The names tested are a parent-directory step, a rooted path, a drive-relative path, a dot
    /// segment, a segment ending in a space, a case variant of a client file added beside the real
    /// one, and an archive with no client files at all.
    /// </summary>
    [Theory]
    [InlineData("../Translavo.exe", true)]
    [InlineData("/etc/passwd", true)]
    [InlineData("C:evil.dll", true)]
    [InlineData("tools/./x.ps1", true)]
    [InlineData("bin /x.dll", true)]
    [InlineData("translavo.EXE", true)]
    [InlineData("readme.txt", false)]
    public async Task An_archive_with_an_unsafe_path_or_without_the_client_is_refused(string name, bool withClient)
    {
        var package = withClient ? Package([.. ClientFiles, name]) : Package(name);
        using var updates = new ClientUpdates(new Answers(new() { ["/downloads/Translavo-Windows-1.2.3.zip"] = new ByteArrayContent(package) }));

        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(Release(package), folder, null, CancellationToken.None));
        Assert.Empty(Directory.GetFiles(folder));
    }

    public void Dispose()
    {
        // A recursive delete, because some tests leave files or a package in the folder.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
