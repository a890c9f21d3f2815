/*
 * Tests the launcher's self-update path. A manifest holds a JSON payload plus an RSA signature
 * over the payload's UTF-8 bytes, and the client verifies it with the matching public key. The
 * client parses the release and offers it only when it is newer. Downloads are checked against the
 * release's size and SHA-256. The client fetches through ServedHandler, which answers only URLs
 * placed in the served dictionary. The decision tests cover prompting, deferral and when an
 * automatic update may go ahead.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DravoTor.Core;

namespace DravoTor.Tests;

public sealed class LauncherUpdateTests : IDisposable
{
    static readonly Uri ManifestUrl = new("https://updates.community.example/launcher/manifest.json");
    const string InstallerUrl = "https://updates.community.example/launcher/DravoTor-Setup-1.9.15.exe";
    /// <summary>
    /// Each test instance gets a fresh key pair: the private key signs manifests and the public key
    /// is given to the client.
    /// </summary>
    readonly RSA signer = RSA.Create(2048);
    readonly string folder = Directory.CreateTempSubdirectory("dravotor-update-").FullName;
    /// <summary>
    /// A deterministic 200,000-byte body, large enough that the download test can expect several
    /// progress reports.
    /// </summary>
    readonly byte[] installer = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
    /// <summary>
    /// Maps absolute URLs to response bodies, and any URL not in the map gets 404.
    /// </summary>
    readonly Dictionary<string, byte[]> served = new();

    public void Dispose()
    {
        signer.Dispose();
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task Check_GivesANewerSignedReleaseAndNullForTheCurrentVersion()
    {
        served[ManifestUrl.AbsoluteUri] = Manifest(Payload("1.9.15", installer.Length, Sha256(installer)));
        var client = Client();

        var release = await client.CheckAsync(new Version(1, 9, 14, 0), CancellationToken.None);

        Assert.Equal(("1.9.15", InstallerUrl, (long)installer.Length), (release!.Version, release.Url, release.Size));
        Assert.Null(await client.CheckAsync(new Version(1, 9, 15, 0), CancellationToken.None));
    }

    [Fact]
    public async Task Check_RefusesAPayloadChangedAfterSigning()
    {
        var payload = Payload("1.9.15", installer.Length, Sha256(installer));
        var signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // The signature covers the original text, so raising the version to 9.9.99 after signing
        // must fail verification instead of offering an update.
        served[ManifestUrl.AbsoluteUri] = JsonSerializer.SerializeToUtf8Bytes(new SignedLauncherRelease(payload.Replace("1.9.15", "9.9.99"), signature));

        await Assert.ThrowsAsync<InvalidDataException>(() => Client().CheckAsync(new Version(1, 9, 14, 0), CancellationToken.None));
    }

    [Fact]
    public async Task Download_ReportsProgressAndGivesAFileThatMatches()
    {
        served[InstallerUrl] = installer;
        // The hash is given in lowercase hex here, while the signed payloads carry the uppercase
        // form that Convert.ToHexString produces.
        var release = new LauncherRelease("1.9.15", InstallerUrl, installer.Length, Sha256(installer).ToLowerInvariant(), DateTimeOffset.UtcNow);
        var reported = new List<double>();

        // The target folder does not exist yet. The returned path is where the verified installer
        // was written.
        var path = await Client().DownloadAsync(release, Path.Combine(folder, "1.9.15"), reported.Add, CancellationToken.None);

        Assert.Equal(installer, File.ReadAllBytes(path));
        // Progress is reported as a percentage, and the last value is exactly 100.
        Assert.True(reported.Count > 1 && reported[^1] == 100);
        Assert.True(await LauncherUpdateClient.MatchesAsync(path, release, CancellationToken.None));
        File.AppendAllText(path, "x");
        // One extra byte makes the file no longer match the release.
        Assert.False(await LauncherUpdateClient.MatchesAsync(path, release, CancellationToken.None));
    }

    [Fact]
    public async Task Download_RefusesAWrongHashAndLeavesNoInstaller()
    {
        served[InstallerUrl] = installer;
        // The stated digest does not match the served bytes, so the download must be refused.
        var release = new LauncherRelease("1.9.15", InstallerUrl, installer.Length, new string('0', 64), DateTimeOffset.UtcNow);

        await Assert.ThrowsAsync<InvalidDataException>(() => Client().DownloadAsync(release, folder, _ => { }, CancellationToken.None));
        // The failed download leaves nothing in the target folder.
        Assert.Empty(Directory.EnumerateFiles(folder));
    }

    [Fact]
    public void Decision_PromptsOncePerVersionAndHonoursDefer()
    {
        var decision = new LauncherUpdateDecision();
        decision.Offer("1.9.15");
        Assert.True(decision.ShouldPrompt);
        decision.MarkPrompted();
        decision.Offer("1.9.15");
        // A version that has already been prompted does not prompt again when offered a second
        // time.
        Assert.False(decision.ShouldPrompt);

        decision.Approve();
        Assert.True(decision.IsApproved("1.9.15"));
        decision.Defer();
        Assert.False(decision.IsApproved("1.9.15"));
        // Defer withdraws an earlier approval, and an automatic update is then refused too.
        Assert.False(decision.AuthorizeAutomatic(DateTimeOffset.UtcNow, false, true));

        decision.Offer("1.9.16");
        // A new version resets both the prompt and the approval.
        Assert.True(decision.ShouldPrompt);
        Assert.False(decision.IsApproved("1.9.16"));
    }

    [Fact]
    public void Decision_AuthorizesAutomaticOnlyWithoutTheGameAndAfterTheRetryWait()
    {
        var now = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
        var decision = new LauncherUpdateDecision();
        // With nothing offered, an automatic update is refused.
        Assert.False(decision.AuthorizeAutomatic(now, false, true));
        decision.Offer("1.9.15");

        Assert.False(decision.AuthorizeAutomatic(now, false, false));
        // Per the test name, the second flag marks the game as running, so the update is refused.
        // With the third flag false it is refused as well.
        Assert.False(decision.AuthorizeAutomatic(now, true, true));
        decision.RetryLater(now);
        Assert.False(decision.AuthorizeAutomatic(now.AddMinutes(1), false, true));
        // After RetryLater, one minute is too soon and six minutes is enough. Authorizing also
        // records the version as approved.
        Assert.True(decision.AuthorizeAutomatic(now.AddMinutes(6), false, true));
        Assert.True(decision.IsApproved("1.9.15"));
    }

    [Fact]
    public void ParseVersion_AlwaysGivesFourParts()
    {
        Assert.Equal("1.9.15.0", ReleaseVerification.ParseVersion("1.9.15").ToString(4));
        Assert.Equal(new Version(2, 0, 0, 0), ReleaseVerification.ParseVersion("2"));
        // The rejected inputs are an empty string, a suffix, a leading "v", an empty component,
        // five parts, and leading whitespace.
        foreach (var text in new[] { "", "1.9.15-beta", "v1.9", "1..9", "1.2.3.4.5", " 1.9" })
            Assert.Throws<InvalidDataException>(() => ReleaseVerification.ParseVersion(text));
    }

    LauncherUpdateClient Client() => new(new HttpClient(new ServedHandler(served)), signer.ExportSubjectPublicKeyInfoPem(), ManifestUrl);

    static string Payload(string version, long size, string sha256) =>
        JsonSerializer.Serialize(new LauncherRelease(version, InstallerUrl, size, sha256, DateTimeOffset.UnixEpoch));

    /// <summary>
    /// Signs the exact UTF-8 bytes of the payload string, so any later change to the text breaks
    /// verification.
    /// </summary>
    byte[] Manifest(string payload) => JsonSerializer.SerializeToUtf8Bytes(new SignedLauncherRelease(payload,
        Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))));

    static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    sealed class ServedHandler(Dictionary<string, byte[]> served) : HttpMessageHandler
    {
        /// <summary>
        /// Looks up the request by its absolute URI. Anything not registered is answered with 404
        /// instead of going to the network.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(served.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
