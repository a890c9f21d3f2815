/*
 * Tests the news slides. Local slides are read from a folder, with English in its "en" subfolder.
 * Remote slides come from a JSON manifest whose picture URLs must resolve onto the feed's host and
 * whose server must match the request. NewsSequence chooses the starting slide from a history of
 * "name|version" entries it has seen.
 */
using System.Text;
using DravoTor.Core;

namespace DravoTor.Tests;

public sealed class NewsTests : IDisposable
{
    static readonly Uri Feed = new("https://news.community.example/launcher/manifest.json");
    readonly string folder = Directory.CreateTempSubdirectory("dravotor-news-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void Local_ReadsThaiSlidesFromTheFolderAndEnglishFromItsEnFolder()
    {
        Directory.CreateDirectory(Path.Combine(folder, "en"));
        // Two pictures with differently cased extensions, one non-picture file, and one English
        // picture.
        foreach (var name in new[] { "02-event.JPG", "01-wipe.png", "notes.txt", Path.Combine("en", "01-wipe.jpeg") })
            File.WriteAllBytes(Path.Combine(folder, name), [1, 2, 3]);

        var thai = LauncherNewsCatalog.Local(folder, "th");
        var english = LauncherNewsCatalog.Local(folder, "en");

        // Only picture files are kept, ordered by name, and the extension match ignores case.
        Assert.Equal(["01-wipe.png", "02-event.JPG"], thai.Select(slide => slide.FileName));
        Assert.All(thai, slide => Assert.True(slide.IsLocal && Path.GetDirectoryName(slide.Location) == folder));
        Assert.Equal(Path.Combine(folder, "en", "01-wipe.jpeg"), Assert.Single(english).Location);
        // A null language reads the same Thai slides.
        Assert.Equal(thai.Select(slide => slide.Location), LauncherNewsCatalog.Local(folder, null).Select(slide => slide.Location));
        // A folder that does not exist yields an empty list rather than an error.
        Assert.Empty(LauncherNewsCatalog.Local(Path.Combine(folder, "absent"), "th"));
    }

    [Fact]
    public void Remote_ResolvesAPictureAgainstTheFeed()
    {
        var slides = LauncherNewsCatalog.Remote(Manifest("th", "2", ("slides/wipe%20day.png", "7")), Feed, "th", "2");

        var slide = Assert.Single(slides);
        // The location keeps the percent-encoding, while FileName is the decoded last path
        // segment.
        Assert.Equal(("https://news.community.example/launcher/slides/wipe%20day.png", "7", "wipe day.png", false),
            (slide.Location, slide.Version, slide.FileName, slide.IsLocal));
        // The manifest request adds the language and the server as query parameters.
        Assert.Equal("https://news.community.example/launcher/manifest.json?lang=th&server=2",
            LauncherNewsCatalog.ManifestRequest(Feed, "th", "2").AbsoluteUri);
    }

    [Fact]
    public void Remote_RefusesAPictureOnAnotherHostAndAManifestForTheOtherServer()
    {
        // A picture hosted elsewhere is refused. A manifest declaring server "1" is refused when
        // server "2" was requested.
        Assert.Throws<InvalidDataException>(() => LauncherNewsCatalog.Remote(Manifest("th", "1", ("https://other.example/a.png", "1")), Feed, "th", "1"));
        Assert.Throws<InvalidDataException>(() => LauncherNewsCatalog.Remote(Manifest("th", "1", ("a.png", "1")), Feed, "th", "2"));
        Assert.Throws<InvalidDataException>(() => LauncherNewsCatalog.ValidateFeed(""));
    }

    [Fact]
    public void Sequence_StartsAtTheFirstUnseenSlideWrapsAndRecordsEachSlideOnce()
    {
        NewsSlide[] slides = [Slide("a"), Slide("b"), Slide("c")];
        // History entries take the form "name|version", so a and b at version 1 count as seen.
        var sequence = new NewsSequence(new NewsHistory { Seen = ["a|1", "b|1"] }, null);

        sequence.SetCatalog(slides);
        // The sequence starts at the first unseen slide, which is c at index 2.
        Assert.Equal(2, sequence.Index);
        Assert.True(sequence.Displayed(2));
        // Displayed is true only the first time a slide is recorded and false on any repeat.
        Assert.False(sequence.Displayed(2));

        sequence.SetCatalog(slides);
        Assert.Equal(0, sequence.Move(1));
        // Move wraps at both ends: forward from the last slide gives 0 and back from 0 gives 2.
        Assert.Equal(2, sequence.Move(-1));
        // A changed picture of a seen slide counts as unseen.
        sequence.SetCatalog([Slide("a"), Slide("b") with { Version = "2" }]);
        Assert.Equal(1, sequence.Index);
    }

    static NewsSlide Slide(string name) => new(name, "1", name + ".png", true);

    /// <summary>
    /// Builds the manifest JSON from an anonymous object, whose property names give its lowercase
    /// field names.
    /// </summary>
    static byte[] Manifest(string language, string server, params (string Url, string Version)[] slides) =>
        Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new
        {
            language,
            server,
            slides = slides.Select(slide => new { url = slide.Url, version = slide.Version })
        }));
}
