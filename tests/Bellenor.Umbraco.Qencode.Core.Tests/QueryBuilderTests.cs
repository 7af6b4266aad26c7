/*
 * Tests how QencodeQueryBuilder builds the query that starts an encode. A template, when one is
 * given, is used instead of the configured TranscodingQuery, and the source and callback URL are
 * set on top of it. Output destinations are rewritten into a folder path plus the source file
 * name, and subtitle and thumbnail jobs are appended. In local storage mode every destination is
 * removed.
 */
using System.Text.Json.Nodes;
using Bellenor.Umbraco.Qencode.Core.Configuration;
using Bellenor.Umbraco.Qencode.Core.Models;
using Bellenor.Umbraco.Qencode.Core.Services;

namespace Bellenor.Umbraco.Qencode.Core.Tests;

public class QueryBuilderTests
{
    /// <summary>
    /// The source URL contains a folder, a space in the file name, an extension and a query string,
    /// and output names still come out as "My Clip" alone.
    /// </summary>
    private const string Source = "https://site.test/media/ab/My Clip.mov?v=1.2";

    private static QencodeQueryBuilder Builder(QencodeStorageMode mode = QencodeStorageMode.Cdn)
        => new(Fakes.Settings(s =>
        {
            s.StorageMode = mode;
            // The configured query asks for webm output, which lets the tests tell output built
            // from settings apart from output built from the template.
            s.TranscodingQuery = """{"output":"webm","size":"640x360"}""";
        }), Fakes.Log<QencodeQueryBuilder>());

    private static JsonObject Template() => JsonNode.Parse("""
        {"encoder_version":2,"format":[
          {"output":"mp4","destination":{"url":"s3://bucket/out/a.mp4","key":"k"}},
          {"output":"mp4","destination":{"url":"s3://bucket/out/b.mp4"}}]}
        """)!.AsObject();

    [Fact]
    public void Build_UsesTheTemplateOverTheConfiguredQuery()
    {
        var template = Template();
        var fromTemplate = Builder().Build(Source, "https://site.test/cb", new QencodeProcessOptions(), template);
        // A callback URL of a single space counts as blank, and callback_url is then left out, as
        // asserted below.
        var fromSettings = Builder().Build(Source, " ", new QencodeProcessOptions());

        Assert.Equal(2, (int)fromTemplate["encoder_version"]!);
        Assert.Equal("https://site.test/cb", (string)fromTemplate["callback_url"]!);
        Assert.Equal(Source, (string)fromTemplate["source"]!);
        // The builder works on a copy, so rewriting destinations never changes the template object
        // the caller passed in.
        Assert.Equal("s3://bucket/out/a.mp4", (string)template["format"]![0]!["destination"]!["url"]!); // the caller's template is untouched
        Assert.Equal("webm", (string)fromSettings["format"]![0]!["output"]!);
        Assert.False(fromSettings.ContainsKey("callback_url"));
    }

    [Fact]
    public void Build_RewritesDestinationsIntoTheAssetFolderAndSeedsSubtitlesAndThumbnailsBesideThem()
    {
        var options = new QencodeProcessOptions { GenerateSubtitles = true, GenerateThumbnails = true, ThumbnailPercent = 25 };
        var format = Builder().Build(Source, "cb", options, Template(), "Media/Brand-Videos")["format"]!.AsArray();

        // Each template output is renamed to the file name plus a 1-based index ("My Clip-1.mp4",
        // "My Clip-2.mp4"), and other destination fields such as key are kept.
        Assert.Equal("s3://bucket/out/Media/Brand-Videos/My Clip-1.mp4", (string)format[0]!["destination"]!["url"]!);
        Assert.Equal("k", (string)format[0]!["destination"]!["key"]!);
        Assert.Equal("s3://bucket/out/Media/Brand-Videos/My Clip-2.mp4", (string)format[1]!["destination"]!["url"]!);
        // The subtitle job comes after the two template outputs, so it sits at index 2.
        Assert.Equal("speech_to_text", (string)format[2]!["output"]!);
        Assert.Equal("s3://bucket/out/Media/Brand-Videos/My Clip-subtitles", (string)format[2]!["destination"]!["url"]!);
        // Three thumbnails follow at widths 720, 960 and 1280, tagged 1x1, 4x3 and 16x9, and
        // ThumbnailPercent 25 becomes the time fraction 0.25.
        Assert.Equal(["720", "960", "1280"], format.Skip(3).Select(t => (string)t!["width"]!));
        Assert.Equal(["bellenor-thumb-1x1", "bellenor-thumb-4x3", "bellenor-thumb-16x9"], format.Skip(3).Select(t => (string)t!["user_tag"]!));
        Assert.All(format.Skip(3), t => Assert.Equal(0.25, (double)t!["time"]!));
        Assert.Equal("s3://bucket/out/Media/Brand-Videos/My Clip-bellenor-thumb-16x9.jpg", (string)format[5]!["destination"]!["url"]!);
    }

    [Fact]
    public void Build_LocalModeStripsEveryDestination()
    {
        var options = new QencodeProcessOptions { GenerateSubtitles = true, GenerateThumbnails = true };
        var format = Builder(QencodeStorageMode.Local).Build(Source, "cb", options, Template(), "Media")["format"]!.AsArray();

        // Two template outputs, one subtitle job and three thumbnails give six entries.
        Assert.Equal(6, format.Count);
        Assert.All(format, entry => Assert.False(entry!.AsObject().ContainsKey("destination")));
        // With ThumbnailPercent unset, the thumbnail time is 0.5.
        Assert.Equal(0.5, (double)format[3]!["time"]!);
    }
}
