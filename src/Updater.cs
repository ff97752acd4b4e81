using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lumen;

/// <summary>One release entry from the update feed.</summary>
public sealed record UpdateInfo(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("notes")] string Notes);

/// <summary>
/// Checks a JSON feed for new releases and installs them; each download is verified against the
/// SHA-256 hash the feed gives for it.
/// </summary>
public static class Updater
{
    public const string DefaultFeed = "https://download.example/lumen/windows/latest.json";
    /// <summary>
    /// A non-empty LUMEN_UPDATE_FEED replaces the default feed for every check.
    /// </summary>
    public static string FeedUrl => Environment.GetEnvironmentVariable("LUMEN_UPDATE_FEED") is { Length: > 0 } url ? url : DefaultFeed;

    /// <summary>The running build's version, from InformationalVersion when it parses, else the assembly version.</summary>
    public static Version Current => Parse(Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion)
        ?? Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);

    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lumen", "Updates");
    /// <summary>
    /// One client serves the whole process and is reused for every check and download.
    /// </summary>
    static readonly HttpClient Http = CreateClient();

    static HttpClient CreateClient()
    {
        // The timeout covers the whole response, installer downloads included, so allow ten minutes.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Lumen/{Current}");
        return client;
    }

    /// <summary>Parses a version out of a tag such as 'v1.2.3-beta+abc'; returns null when there is none.</summary>
    public static Version? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Everything from the first '+' or '-' is dropped, then a leading v, so "v1.2.3-beta+abc"
        // gives 1.2.3. A single number like "2" has no minor part and gives null.
        return Version.TryParse(text.Split('+', '-')[0].Trim().TrimStart('v', 'V'), out var v) ? v : null;
    }

    /// <returns>The available update, or null when this build is current or the feed entry is unusable.</returns>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken token = default)
    {
        // Bust any CDN cache with a query parameter.
        var json = await Http.GetStringAsync($"{FeedUrl}?t={DateTime.UtcNow.Ticks}", token);
        var info = JsonSerializer.Deserialize<UpdateInfo>(json);
        // A JSON null yields no entry, while malformed JSON throws to the caller.
        if (info is null || Parse(info.Version) is not { } version) return null;

        // Only the default feed must point at an HTTPS download; a feed set through the environment may not.
        // A SHA-256 checksum is required either way.
        if ((!info.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && FeedUrl == DefaultFeed)
            || info.Sha256?.Length != 64)
            return null;

        // Equal versions return null, so the running build is never offered as an update.
        return Normalize(version) > Normalize(Current) ? info : null;
    }

    /// <summary>Downloads the installer into LocalAppData and returns its path; reuses a verified copy already present.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, CancellationToken token = default)
    {
        Directory.CreateDirectory(Folder);
        // Installers for other versions are cleared out; only the one for this version may be
        // reused.
        foreach (var old in Directory.GetFiles(Folder, "Lumen-Setup-*.exe"))
        {
            if (!old.EndsWith("Lumen-Setup-" + info.Version + ".exe", StringComparison.OrdinalIgnoreCase))
                TryDelete(old);
        }
        var target = Path.Combine(Folder, "Lumen-Setup-" + info.Version + ".exe");
        // Hashes are compared in lower case, so the feed may give them in either case.
        if (File.Exists(target) && await HashAsync(target, token) == info.Sha256.ToLowerInvariant())
            return target;

        // Downloading under a .part name keeps an interrupted download from ever looking like a
        // finished installer.
        var partial = target + ".part";
        // Reading only the headers first lets the body stream to disk instead of being buffered in
        // memory.
        using (var response = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, token))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(token);
            // This stream closes when the block ends, before the hash reads the file back and the
            // file is renamed.
            await using var destination = File.Create(partial);
            await source.CopyToAsync(destination, token);
        }

        // Never launch what the feed didn't promise us.
        if (await HashAsync(partial, token) != info.Sha256.ToLowerInvariant())
        {
            TryDelete(partial);
            throw new InvalidDataException("The downloaded update didn't match its checksum.");
        }
        File.Move(partial, target, overwrite: true);
        return target;
    }

    /// <summary>Starts the verified installer; the app is expected to shut down after this returns.</summary>
    public static void StartInstaller(string path) => Process.Start(new ProcessStartInfo(
        path, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH=1")
    { UseShellExecute = true });

    // Unset version parts are -1; count them as 0 so that 1.2 and 1.2.0.0 compare equal.
    static Version Normalize(Version v) => new(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));

    static async Task<string> HashAsync(string path, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).ToLowerInvariant();
    }

    static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
