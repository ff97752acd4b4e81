/*
 * Tests Updater's feed check, checksum-verified download and tag parsing. The constructor finds a
 * free loopback port, starts the HttpListener there and points LUMEN_UPDATE_FEED at it. ServeAsync
 * answers /latest.json with whatever _feed holds at that moment and any other path with the
 * Installer bytes. Dispose clears the variable and closes the server, which ends the serve loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Lumen.Tests;

/// <summary>Runs Updater against a feed and a download served on 127.0.0.1 by the test itself.</summary>
[Collection(TestFolder.Shared)]
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// A checksum of valid form that the test expects Installer not to match.
    /// </summary>
    const string Sha64 = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    static readonly byte[] Installer = Encoding.UTF8.GetBytes("MZ not really an installer");
    /// <summary>
    /// Lowercase hex of Installer's SHA-256. The download test passes it uppercased to show that
    /// the comparison ignores case.
    /// </summary>
    static readonly string InstallerSha = Convert.ToHexString(SHA256.HashData(Installer)).ToLowerInvariant();

    readonly HttpListener _server = new();
    readonly string _root;
    /// <summary>
    /// Bounds every network call, so a stuck exchange fails the test within ten seconds.
    /// </summary>
    readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(10));
    string _feed = "";

    public UpdaterTests()
    {
        // Port 0 lets the OS pick a free port. The probe is stopped at once so that HttpListener
        // can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_root);
        _server.Start();
        _ = ServeAsync();
        Environment.SetEnvironmentVariable("LUMEN_UPDATE_FEED", _root + "latest.json");
    }

    async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _server.GetContextAsync(); }
            catch (Exception) { return; }   // closed at the end of the test
            byte[] body = context.Request.Url!.AbsolutePath == "/latest.json" ? Encoding.UTF8.GetBytes(_feed) : Installer;
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LUMEN_UPDATE_FEED", null);
        _server.Close();
        _timeout.Dispose();
    }

    /// <summary>
    /// Versions are built from Updater.Current, so the cases hold at any app version. Math.Max
    /// covers a Build of -1 when Current has two parts.
    /// </summary>
    public static TheoryData<string, string?, bool> Entries()
    {
        var c = Updater.Current;
        return new()
        {
            { $"v{c.Major + 1}.0.0-beta+abc", Sha64, true },                   // newer
            { $"{c.Major}.{c.Minor}.{Math.Max(0, c.Build)}.0", Sha64, false }, // the same, written with four parts
            { "0.1", Sha64, false },                                           // older
            { $"{c.Major + 1}.0", null, false },                                 // no checksum
            { "latest", Sha64, false },                                        // no version in it
        };
    }

    [Theory]
    [MemberData(nameof(Entries))]
    public async Task CheckOffersOnlyANewerVerifiableRelease(string version, string? sha256, bool offered)
    {
        // Serializing the anonymous object gives the lowercase feed keys. sha256 stays null in the
        // no-checksum case.
        _feed = JsonSerializer.Serialize(new { version, url = _root + "setup.exe", sha256, notes = "Faster" });

        var info = await Updater.CheckAsync(_timeout.Token);

        Assert.Equal(offered ? version : null, info?.Version);
    }

    [Fact]
    public async Task DownloadMatchingItsChecksumIsKept()
    {
        var info = new UpdateInfo("9.1.0", _root + "setup.exe", InstallerSha.ToUpperInvariant(), "");

        string path = await Updater.DownloadAsync(info, _timeout.Token);

        Assert.Equal("Lumen-Setup-9.1.0.exe", Path.GetFileName(path));
        Assert.Equal(Installer, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task DownloadNotMatchingItsChecksumIsDeleted()
    {
        var info = new UpdateInfo("9.2.0", _root + "setup.exe", Sha64, "");
        // The update folder under LocalApplicationData, which TestFolder redirects to a temporary
        // folder.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lumen", "Updates");

        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(info, _timeout.Token));

        // The wildcard also catches any leftover name that begins with the final one.
        Assert.Empty(Directory.GetFiles(folder, "Lumen-Setup-9.2.0*"));
    }

    [Theory]
    [InlineData("v1.2.3-beta+abc", "1.2.3")]
    [InlineData("nightly", null)]
    [InlineData(" ", null)]
    public void ParseReadsTheVersionOutOfATag(string tag, string? expected)
    {
        // Expects the leading v, the prerelease tag and the build metadata to be stripped, and
        // null for a tag with no version in it, including a blank one.
        Assert.Equal(expected, Updater.Parse(tag)?.ToString());
    }
}
