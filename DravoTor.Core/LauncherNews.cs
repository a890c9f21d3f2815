using System.Text.Json;

namespace DravoTor.Core;

/// <summary>
/// The news settings read from news.json.
/// </summary>
public sealed class LauncherNewsSettings
{
    public string ManifestUrl { get; set; } = "";
    public int SlideSeconds { get; set; } = 8;
    public int RefreshSeconds { get; set; } = 60;
}

/// <summary>
/// One news picture: a file path for a local slide, an absolute URL for a remote one. Version
/// changes when the picture changes.
/// </summary>
public sealed record NewsSlide(string Location, string Version, string FileName, bool IsLocal);

/// <summary>
/// The slides the player has already seen, newest last, saved to news-history.json.
/// </summary>
public sealed class NewsHistory
{
    public const int MaxEntries = 200;

    public List<string> Seen { get; set; } = new();
}

/// <summary>
/// The slides on show, the one being shown, and what the player has already seen.
/// </summary>
public sealed class NewsSequence
{
    public NewsSequence(NewsHistory? history, IReadOnlyList<NewsSlide>? slides)
    {
        History = history ?? new NewsHistory();
        SetCatalog(slides ?? Array.Empty<NewsSlide>());
    }

    public NewsHistory History { get; }

    public IReadOnlyList<NewsSlide> Slides { get; private set; } = Array.Empty<NewsSlide>();

    public int Index { get; private set; }

    /// <summary>
    /// Stays on the slide being shown when the new list still has it; otherwise starts at the first
    /// slide not yet seen, else at the first.
    /// </summary>
    public void SetCatalog(IReadOnlyList<NewsSlide> slides)
    {
        var current = Index < Slides.Count ? Key(Slides[Index]) : null;
        Slides = slides;
        var keys = slides.Select(Key).ToList();
        var kept = keys.IndexOf(current!);
        var unseen = keys.FindIndex(key => !History.Seen.Contains(key));
        Index = kept >= 0 ? kept : Math.Max(unseen, 0);
    }

    /// <summary>
    /// Steps forward or back, wrapping at both ends, and gives the new index.
    /// </summary>
    public int Move(int direction)
    {
        if (Slides.Count == 0) return 0;
        Index = ((Index + direction) % Slides.Count + Slides.Count) % Slides.Count;
        return Index;
    }

    /// <summary>
    /// Records that the slide is on show; true only when the player had not seen it before.
    /// </summary>
    public bool Displayed(int index)
    {
        if (index < 0 || index >= Slides.Count) return false;
        Index = index;
        var key = Key(Slides[index]);
        if (History.Seen.Contains(key)) return false;
        History.Seen.Add(key);
        if (History.Seen.Count > NewsHistory.MaxEntries)
            History.Seen.RemoveRange(0, History.Seen.Count - NewsHistory.MaxEntries);
        return true;
    }

    /// <summary>
    /// The same key the window caches pictures under, so a changed picture counts as unseen.
    /// </summary>
    static string Key(NewsSlide slide) => slide.Location + "|" + slide.Version;
}

public static class LauncherNewsCatalog
{
    const int MaxRemoteSlides = 30;
    static readonly string[] Pictures = [".png", ".jpg", ".jpeg"];
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The pictures of a folder ordered by file name: Thai slides lie in the folder itself, English
    /// ones in its "en" subfolder. A missing folder gives none.
    /// </summary>
    public static IReadOnlyList<NewsSlide> Local(string folder, string? language)
    {
        var directory = language == "en" ? Path.Combine(folder, "en") : folder;
        if (!Directory.Exists(directory)) return Array.Empty<NewsSlide>();
        return Directory.EnumerateFiles(directory)
            .Where(path => Pictures.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(path =>
            {
                var file = new FileInfo(path);
                return new NewsSlide(path, $"{file.LastWriteTimeUtc.Ticks:x}-{file.Length:x}", file.Name, true);
            })
            .ToList();
    }

    public static Uri ValidateFeed(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var feed) || (feed.Scheme != Uri.UriSchemeHttps && feed.Scheme != Uri.UriSchemeHttp))
            throw new InvalidDataException("News manifest URL is not an absolute http or https address");
        return feed;
    }

    public static Uri ManifestRequest(Uri feed, string language, string server)
    {
        var builder = new UriBuilder(feed);
        var query = builder.Query.TrimStart('?');
        builder.Query = (query.Length > 0 ? query + "&" : "") +
            $"lang={Uri.EscapeDataString(language)}&server={Uri.EscapeDataString(server)}";
        return builder.Uri;
    }

    /// <summary>
    /// The slides of a manifest for this language and server. A picture resolves against the feed
    /// and must lie on the feed's own scheme, host and port.
    /// </summary>
    public static IReadOnlyList<NewsSlide> Remote(byte[] manifest, Uri feed, string language, string server)
    {
        var document = JsonSerializer.Deserialize<NewsManifest>(manifest, Json) ?? throw new InvalidDataException("News manifest is empty");
        if (document.Language != language || document.Server != server)
            throw new InvalidDataException($"News manifest is for language {document.Language} server {document.Server}");
        if (document.Slides.Count > MaxRemoteSlides)
            throw new InvalidDataException("News manifest lists too many slides");
        var slides = new List<NewsSlide>();
        foreach (var entry in document.Slides)
        {
            if (string.IsNullOrWhiteSpace(entry.Url) || string.IsNullOrWhiteSpace(entry.Version) || !Uri.TryCreate(feed, entry.Url, out var picture))
                throw new InvalidDataException("News manifest lists a slide without an address or version");
            if (Uri.Compare(picture, feed, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0)
                throw new InvalidDataException($"News picture {picture} is not on the feed's host");
            slides.Add(new NewsSlide(picture.AbsoluteUri, entry.Version, Uri.UnescapeDataString(picture.Segments[^1]), false));
        }
        return slides;
    }

    sealed class NewsManifest
    {
        public string Language { get; set; } = "";
        public string Server { get; set; } = "";
        public List<NewsManifestSlide> Slides { get; set; } = new();
    }

    sealed class NewsManifestSlide
    {
        public string Url { get; set; } = "";
        public string Version { get; set; } = "";
    }
}
