using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DravoTor.Core;

/// <summary>
/// A launcher release as its signed payload describes it.
/// </summary>
public sealed record LauncherRelease(string Version, string Url, long Size, string Sha256, DateTimeOffset PublishedAt);

/// <summary>
/// The update settings read from updates.json.
/// </summary>
public sealed class LauncherUpdateSettings
{
    public bool Enabled { get; set; }
    public string ManifestUrl { get; set; } = "";
}

public static class ReleaseVerification
{
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Digits and dots only, one to four parts; always gives four parts, the missing ones 0.
    /// </summary>
    public static Version ParseVersion(string text)
    {
        var parts = text.Split('.');
        if (parts.Length > 4 || parts.Any(part => part.Length is 0 or > 9 || !part.All(char.IsAsciiDigit)))
            throw new InvalidDataException($"เวอร์ชัน \"{text}\" ไม่ถูกต้อง");
        var numbers = parts.Select(int.Parse).Concat(Enumerable.Repeat(0, 4 - parts.Length)).ToArray();
        return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
    }

    /// <summary>
    /// Checks the RSA SHA-256 (PKCS#1 v1.5) signature over the payload's UTF-8 bytes against the PEM
    /// public key; only then is the payload read, and the release it names checked.
    /// </summary>
    public static LauncherRelease Verify(SignedLauncherRelease signed, string publicKey)
    {
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signed.Signature);
        }
        catch (FormatException)
        {
            throw new InvalidDataException("ลายเซ็นอัปเดตไม่ถูกต้อง");
        }
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey);
        if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signed.Payload), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("ลายเซ็นอัปเดตไม่ถูกต้อง");
        var release = JsonSerializer.Deserialize<LauncherRelease>(signed.Payload, Json) ?? throw new InvalidDataException("ข้อมูลอัปเดตว่างเปล่า");
        ParseVersion(release.Version);
        if (!Uri.TryCreate(release.Url, UriKind.Absolute, out var url) || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
            throw new InvalidDataException("ที่อยู่ไฟล์อัปเดตไม่ถูกต้อง");
        if (release.Sha256 is not { Length: 64 } || !release.Sha256.All(char.IsAsciiHexDigit))
            throw new InvalidDataException("SHA-256 ของอัปเดตไม่ถูกต้อง");
        if (release.Size <= 0)
            throw new InvalidDataException("ขนาดไฟล์อัปเดตไม่ถูกต้อง");
        return release;
    }
}

public sealed class LauncherUpdateClient
{
    const int MaxManifestBytes = 64 * 1024;
    readonly HttpClient http;
    readonly string publicKey;
    readonly Uri manifestUrl;

    public LauncherUpdateClient(HttpClient http, string publicKey, Uri manifestUrl)
    {
        this.http = http;
        this.publicKey = publicKey;
        this.manifestUrl = manifestUrl;
    }

    /// <summary>
    /// The signed release when it is newer than current, else null.
    /// </summary>
    public async Task<LauncherRelease?> CheckAsync(Version current, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > MaxManifestBytes)
            throw new InvalidDataException("ข้อมูลอัปเดตใหญ่เกินกำหนด");
        using var input = await response.Content.ReadAsStreamAsync(token);
        using var manifest = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            if (manifest.Length + read > MaxManifestBytes)
                throw new InvalidDataException("ข้อมูลอัปเดตใหญ่เกินกำหนด");
            manifest.Write(buffer, 0, read);
        }
        var signed = JsonSerializer.Deserialize<SignedLauncherRelease>(manifest.ToArray()) ?? throw new InvalidDataException("ข้อมูลอัปเดตว่างเปล่า");
        var release = ReleaseVerification.Verify(signed, publicKey);
        return ReleaseVerification.ParseVersion(release.Version) > current ? release : null;
    }

    /// <summary>
    /// Streams the installer through a partial file, never past the release's size, and gives its
    /// path only when size and SHA-256 match; otherwise nothing is left behind.
    /// </summary>
    public async Task<string> DownloadAsync(LauncherRelease release, string folder, Action<double> percent, CancellationToken token)
    {
        Directory.CreateDirectory(folder);
        var installer = Path.Combine(folder, "DravoTor-Setup.exe");
        var partial = installer + ".partial";
        File.Delete(installer);
        try
        {
            using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength > release.Size)
                throw new InvalidDataException("ไฟล์อัปเดตใหญ่กว่าที่ลงลายเซ็นไว้");
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            await using (var input = await response.Content.ReadAsStreamAsync(token))
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    if (total + read > release.Size)
                        throw new InvalidDataException("ไฟล์อัปเดตใหญ่กว่าที่ลงลายเซ็นไว้");
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    hash.AppendData(buffer, 0, read);
                    total += read;
                    percent(100d * total / release.Size);
                }
            }
            if (total != release.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 ของตัวติดตั้งไม่ถูกต้อง จะไม่ติดตั้งไฟล์นี้");
            File.Move(partial, installer, true);
            return installer;
        }
        finally
        {
            File.Delete(partial);
        }
    }

    /// <summary>
    /// Whether the file on disk still has the release's size and SHA-256.
    /// </summary>
    public static async Task<bool> MatchesAsync(string path, LauncherRelease release, CancellationToken token)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length != release.Size) return false;
        await using var input = file.OpenRead();
        var digest = await SHA256.HashDataAsync(input, token);
        return Convert.ToHexString(digest).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// What was decided about the offered launcher version: whether the player was asked, said later,
/// or approved it, and when automatic attempts may run again.
/// </summary>
public sealed class LauncherUpdateDecision
{
    static readonly TimeSpan RetryWait = TimeSpan.FromMinutes(5);
    string? offered;
    string? approved;
    bool prompted;
    DateTimeOffset notBefore = DateTimeOffset.MinValue;

    /// <summary>
    /// A new version starts afresh; the same version offered again keeps what was decided.
    /// </summary>
    public void Offer(string? version)
    {
        if (version == offered) return;
        offered = version;
        approved = null;
        prompted = false;
        notBefore = DateTimeOffset.MinValue;
    }

    public bool ShouldPrompt => offered != null && !prompted;

    public void MarkPrompted() => prompted = true;

    /// <summary>
    /// The player said later or stopped the download: no prompt again for this version, and
    /// automatic attempts wait as after a failure.
    /// </summary>
    public void Defer()
    {
        prompted = true;
        approved = null;
        RetryLater(DateTimeOffset.UtcNow);
    }

    public void Approve() => approved = offered;

    public bool IsApproved(string? version) => version != null && version == approved;

    public void RetryLater(DateTimeOffset now) => notBefore = now + RetryWait;

    /// <summary>
    /// Approves the offered version for an unattended update, only for an installed launcher with an
    /// offer, no game running and the wait over.
    /// </summary>
    public bool AuthorizeAutomatic(DateTimeOffset now, bool gameBlocked, bool installedLauncher)
    {
        if (!installedLauncher || offered == null || gameBlocked || now < notBefore) return false;
        approved = offered;
        return true;
    }
}
