/*
 * Tests the published-content extension methods a front end uses: reading the video picker in
 * whatever form it is stored, listing video renditions, building VideoObject JSON-LD, and choosing
 * poster and subtitle URLs. Every case runs over Fakes.Published, most with the shared CdnUrls
 * list of two videos and two thumbnails.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Bellenor.Umbraco.Qencode.Core.Extensions;

namespace Bellenor.Umbraco.Qencode.Core.Tests;

public class FrontEndHelperTests
{
    /// <summary>
    /// The videos are listed shortest first, so the expected order 1080 then 360 shows they are
    /// returned tallest first; the thumbnails must be left out.
    /// </summary>
    private const string CdnUrls = """
        [{"width":640,"height":360,"url":"/360.mp4","kind":"video"},{"width":1920,"height":1080,"url":"/1080.mp4","kind":"video"},
         {"url":"/1x1.jpg","kind":"bellenor-thumb-1x1"},{"url":"/16x9.jpg","kind":"bellenor-thumb-16x9"}]
        """;

    [Fact]
    public void Picker_IsReadFromEveryStoredForm()
    {
        const string json = """{"mediaKey":"k1","autoplay":true}""";
        var typed = new QencodeVideoPickerValue { MediaKey = "k0" };

        // Reads the picker from a page property named video and returns its MediaKey, or null when
        // nothing could be read.
        string? Key(object? stored) => Fakes.Published(new() { ["video"] = stored }, "page").GetQencodeVideoPicker("video")?.MediaKey;

        Assert.Equal("k0", Key(typed));
        Assert.Equal("k1", Key(json));
        Assert.Equal("k1", Key(JsonDocument.Parse(json)));
        Assert.Equal("k1", Key(JsonDocument.Parse(json).RootElement));
        Assert.Equal("k1", Key(JsonNode.Parse(json)));
        // Malformed JSON and a value of an unsupported type give null rather than throwing.
        Assert.Null(Key("{oops"));
        Assert.Null(Key(42));
        // The JSON has no ShowControls field yet it reads true, so it defaults to true.
        Assert.True(Fakes.Published(new() { ["video"] = json }, "page").GetQencodeVideoPicker("video")!.ShowControls);
    }

    [Fact]
    public void Videos_AreTheVideoEntriesTallestFirst()
    {
        var videos = Fakes.Published(new() { ["qencodeCdnUrls"] = CdnUrls }).GetQencodeVideos()!;

        Assert.Equal(["/1080.mp4", "/360.mp4"], videos.Select(v => v.Url));
        Assert.Null(Fakes.Published(new() { ["qencodeCdnUrls"] = "not json" }).GetQencodeVideos());
        // IsTranscodingComplete is false for Completed with a capital letter.
        Assert.False(Fakes.Published(new() { ["qencodeStatus"] = "Completed" }).IsTranscodingComplete());
    }

    [Fact]
    public void JsonLd_OnlyForACompleteVideoWithEveryField()
    {
        var values = new Dictionary<string, object?> { ["qencodeStatus"] = "completed", ["videoName"] = "Clip", ["qencodeCdnUrls"] = CdnUrls };
        var media = Fakes.Published(values);

        // Without a description and upload date no JSON-LD is built, and the missing fields are
        // reported by alias in that order.
        Assert.Null(media.GetVideoObjectJsonLd());
        Assert.Equal(["videoDescription", "videoUploadDate"], media.GetMissingVideoObjectFields());

        values["videoDescription"] = "About the clip";
        values["videoUploadDate"] = new DateTime(2026, 12, 1);
        values["qencodeDuration"] = "75";
        // A duration of 75 seconds becomes PT1M15S: one minute and fifteen seconds.
        Assert.Equal("PT1M15S", Fakes.Published(values).GetVideoObjectJsonLd()!.Duration);

        values["qencodeStatus"] = "transcoding";
        // Once the status is no longer completed, the same values give no JSON-LD.
        Assert.Null(Fakes.Published(values).GetVideoObjectJsonLd());
    }

    [Fact]
    public void PosterAndSubtitles_FollowTheirPrecedence()
    {
        var media = Fakes.Published(new() { ["qencodeCdnUrls"] = CdnUrls, ["qencodeSubtitlesUrl"] = "/generated.vtt" });

        // With no ratio the 16x9 thumbnail is chosen; 4x3, which has no thumbnail of its own,
        // gives the 1x1 one.
        Assert.Equal("/16x9.jpg", media.GetQencodePosterUrl());
        Assert.Equal("/1x1.jpg", media.GetQencodePosterUrl("4x3"));
        Assert.Equal("/generated.vtt", media.GetQencodeSubtitlesUrl());
        // An uploaded captions file, read from its src, takes precedence over the generated
        // subtitles URL.
        Assert.Equal("/uploaded.vtt", Fakes.Published(new()
        {
            ["captionsFile"] = JsonDocument.Parse("""{"src":"/uploaded.vtt"}"""),
            ["qencodeSubtitlesUrl"] = "/generated.vtt",
        }).GetQencodeSubtitlesUrl());
    }
}
