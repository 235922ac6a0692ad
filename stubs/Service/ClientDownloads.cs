/*
 * Stand-in for the client update server (the App's Updates.ManifestUrl): serves
 * GET /downloads/windows-latest.json and GET /downloads/{file} from the folder the setting
 * Updates:Folder names (command line --Updates:Folder=…). The manifest describes the newest
 * package there named Translavo-Windows-{Version}.zip: the version from the name, size and SHA-256
 * from the file itself, and no notes. With no folder or no package it answers 404.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TaldeRen.Stubs;

public static class ClientDownloads
{
    public static void Map(WebApplication app)
    {
        var folder = app.Configuration["Updates:Folder"];

        app.MapGet("/downloads/windows-latest.json", async (HttpContext context) =>
        {
            var newest = Packages(folder).MaxBy(package => Version.Parse(package.Version));
            if (newest.File is null) return Results.NotFound();
            await using var stream = File.OpenRead(newest.File.FullName);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, context.RequestAborted));
            var request = context.Request;
            return Results.Json(new
            {
                version = newest.Version,
                url = $"{request.Scheme}://{request.Host}/downloads/{newest.File.Name}",
                sha256 = hash,
                bytes = newest.File.Length,
                notes = Array.Empty<string>()
            });
        });

        app.MapGet("/downloads/{file}", (string file) =>
            Packages(folder).FirstOrDefault(package => package.File.Name == file).File is { } found
                ? Results.File(found.FullName, "application/zip")
                : Results.NotFound());
    }

    /// <summary>The package files of the folder whose names follow the client's path rule.</summary>
    static IEnumerable<(FileInfo File, string Version)> Packages(string? folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) yield break;
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("Translavo-Windows-*.zip"))
            if (Regex.Match(file.Name, @"^Translavo-Windows-(\d+\.\d+\.\d+(?:\.\d+)?)\.zip$") is { Success: true } match)
                yield return (file, match.Groups[1].Value);
    }
}
