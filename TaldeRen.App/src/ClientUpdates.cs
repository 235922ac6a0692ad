/*
 * Fetches a release manifest, validates it, and downloads the described package, checking its
 * size, SHA-256 hash and zip contents before it is renamed to package.zip. Both CheckAsync and
 * DownloadAsync run Validate, so every download targets the manifest's own server with a bounded
 * size. Any download failure deletes package.part and rethrows. All calls share one HttpClient,
 * which Dispose releases.
 */
using System.IO.Compression;
using System.Net.Http.Headers; using System.Net.Http.Json; using System.Security.Cryptography;
namespace TaldeRen.App;
public sealed record ClientRelease(string Version,string Url,string Sha256,long Bytes,string[] Notes,Dictionary<string,string[]>? Translations=null);
public sealed class ClientUpdates : IDisposable {
    public const long MaximumBytes=32L * 1024 * 1024; public const string DefaultManifest="https://updates.example/downloads/windows-latest.json"; readonly HttpClient http; readonly string manifest;
    /// <summary>
    /// Redirects are refused unless a handler is injected, which keeps requests at the validated
    /// URL. The 32 KB buffer cap bounds the buffered manifest, while the download streams
    /// unbuffered. The manifest address comes from the App's settings, else DefaultManifest.
    /// </summary>
    public ClientUpdates(HttpMessageHandler? handler=null,string? manifest=null){this.manifest=manifest??DefaultManifest;http=new(handler ?? new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(5),MaxResponseContentBufferSize=32*1024};}
    public static void Validate(ClientRelease release,string manifest=DefaultManifest){
        // Version needs major, minor and build parts, with major at least 1: "1.2" fails and
        // "1.2.3" passes. The hash must be exactly 64 hex digits.
        if(!Version.TryParse(release.Version,out var version)||version.Major<1||version.Build<0||release.Bytes<1||release.Bytes>MaximumBytes||release.Sha256?.Length!=64||!release.Sha256.All(Uri.IsHexDigit)||release.Notes is null||release.Notes.Length>20||release.Notes.Any(n=>n is null||n.Length>500))throw new InvalidDataException("更新信息无效。");
        // The URL must have the manifest's scheme, host and port, be https or plain http on a
        // loopback host, carry no credentials, query or fragment, and its path must embed the
        // exact Version string.
        if(!Uri.TryCreate(manifest,UriKind.Absolute,out var source)||!Uri.TryCreate(release.Url,UriKind.Absolute,out var url)||url.Scheme!=source.Scheme||url.Host!=source.Host||url.Port!=source.Port||url.Scheme!="https"&&(url.Scheme!="http"||!url.IsLoopback)||url.UserInfo!=""||url.Query!=""||url.Fragment!=""||url.AbsolutePath!=$"/downloads/Translavo-Windows-{release.Version}.zip")throw new InvalidDataException("更新下载地址无效。");
        if(release.Translations is not null&&(release.Translations.Count>16||release.Translations.Values.Any(items=>items is null||items.Length>20||items.Any(item=>item is null||item.Length>500))))throw new InvalidDataException("更新说明格式无效。");
    }
    public async Task<ClientRelease> CheckAsync(CancellationToken token){
        using HttpRequestMessage request=new(HttpMethod.Get,manifest);request.Headers.CacheControl=new CacheControlHeaderValue{NoCache=true};
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(token);linked.CancelAfter(TimeSpan.FromSeconds(15));using var response=await http.SendAsync(request,linked.Token);response.EnsureSuccessStatusCode();
        var release=await response.Content.ReadFromJsonAsync<ClientRelease>(linked.Token)??throw new InvalidDataException("更新信息为空。");Validate(release,manifest);return release;
    }
    public async Task<string> DownloadAsync(ClientRelease release,string directory,IProgress<int>? progress,CancellationToken token){
        Validate(release,manifest);Directory.CreateDirectory(directory);var partial=Path.Combine(directory,"package.part");var path=Path.Combine(directory,"package.zip");
        try{
            using var response=await http.GetAsync(release.Url,HttpCompletionOption.ResponseHeadersRead,token);response.EnsureSuccessStatusCode();
            // Fails early on a mismatching Content-Length, and the loop still counts bytes because
            // the header may be absent.
            if(response.Content.Headers.ContentLength is { } bytes&&bytes!=release.Bytes)throw new InvalidDataException("更新包大小不一致。");
            await using var input=await response.Content.ReadAsStreamAsync(token);
            await using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){
                var buffer=new byte[65536];long count=0;int previous=-1;
                // Progress fires only when the whole percent changes: with Bytes 1,000,000, a
                // first 65,536-byte read reports 6.
                while(true){int n=await input.ReadAsync(buffer,token);if(n==0)break;count+=n;if(count>release.Bytes)throw new InvalidDataException("更新包超过预期大小。");await output.WriteAsync(buffer.AsMemory(0,n),token);int p=(int)(100*count/release.Bytes);if(p!=previous){progress?.Report(p);previous=p;}}
                if(count!=release.Bytes)throw new InvalidDataException("更新包下载不完整。");
            }
            await using(var verify=File.OpenRead(partial)) if(!Convert.ToHexString(await SHA256.HashDataAsync(verify,token)).Equals(release.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("更新包校验失败，请重新下载。");
            // The rename comes after every check, and File.Move without overwrite throws if
            // package.zip already exists.
            ValidateArchive(partial);File.Move(partial,path);return path;
        }catch{if(File.Exists(partial))File.Delete(partial);throw;}
    }
    public static void ValidateArchive(string path){
        using var archive=ZipFile.OpenRead(path);if(archive.Entries.Count>1000)throw new InvalidDataException("更新包文件过多。");var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
        foreach(var entry in archive.Entries){string name=entry.FullName.Replace('\\','/');
            // Rejects rooted paths, colons, dot segments, segments ending in a space or dot,
            // case-insensitive duplicates after slash normalization, and entries whose Unix mode
            // marks a symlink.
            if(name.StartsWith('/')||name.Contains(':')||name.Split('/').Any(p=>p is "."||p is ".."||p.EndsWith(' ')||p.EndsWith('.'))||!names.Add(name)||((entry.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("更新包包含不安全路径。");
            // Length is each entry's declared uncompressed size, capped at 64 MB per entry and 200
            // MB in total.
            total+=entry.Length;if(total>200L*1024*1024||entry.Length>64L*1024*1024)throw new InvalidDataException("更新包解压大小超限。");
        }
        if(!names.Contains("Translavo.exe")||!names.Contains("TaldeRen.App.dll")||!names.Contains("TaldeRen.App.runtimeconfig.json"))throw new InvalidDataException("更新包缺少客户端文件。");
    }
    public void Dispose()=>http.Dispose();
}
