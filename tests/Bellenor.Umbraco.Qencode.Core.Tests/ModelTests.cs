/*
 * Tests the plain data models and the JSON-LD extension on their own. The local rendition state is
 * parsed, serialized back and queried; a Qencode-shaped status reply is deserialized with loosely
 * typed fields; and a published video is turned into a VideoObject script. The tests share no
 * state, and each one builds its own input.
 */
using System.Text.Json;
using Bellenor.Umbraco.Qencode.Core.Extensions;
using Bellenor.Umbraco.Qencode.Core.Models;

namespace Bellenor.Umbraco.Qencode.Core.Tests;

public class ModelTests
{
    [Fact]
    public void RenditionState_ParsesRoundTripsAndKnowsWhenImportIsAwaited()
    {
        // Empty text and malformed JSON both give null instead of throwing, so a caller can treat
        // any unreadable stored value as having no state.
        Assert.Null(QencodeLocalRenditionState.TryParse(""));
        Assert.Null(QencodeLocalRenditionState.TryParse("{not json"));

        var state = new QencodeLocalRenditionState
        {
            State = "pending",
            FirstSeenUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            Outputs = [new QencodeLocalOutput { Width = 1280, Height = 720, Url = "https://cdn/a.mp4", Kind = "video" }],
            MediaKeys = [Guid.NewGuid()],
            Attempts = 2,
        };
        var copy = QencodeLocalRenditionState.TryParse(state.Serialize())!;

        // The test compares the two serializations rather than the objects, which proves every
        // field survives the round trip without the model needing equality.
        Assert.Equal(state.Serialize(), copy.Serialize());
        Assert.Equal(720, copy.Outputs[0].Height);
        Assert.True(copy.IsAwaitingImport);
        // Both "pending" and "importing" count as awaiting import, but a null state does not.
        copy.State = "importing";
        Assert.True(copy.IsAwaitingImport);
        copy.State = null;
        Assert.False(copy.IsAwaitingImport);
    }

    [Fact]
    public void TaskStatus_ReadsQencodeShapedEntry()
    {
        const string json = """
            {"status":"completed","percent":100,"error":0,"error_description":null,
             "videos":[{"url":"https://cdn/v.mp4","duration":"12.5","meta":{"width":1920,"height":"1080"}}],
             "images":[{"url":"https://cdn/t.jpg","user_tag":"bellenor-thumb-1x1"}],
             "texts":[{"url":"https://cdn/subs","storage":{"names":{"vtt":"s.vtt"}}}],
             "source_size":2200,"audios":[]}
            """;

        var status = JsonSerializer.Deserialize<QencodeTaskStatus>(json)!;

        // Duration arrives as the string "12.5" and height as the string "1080", so the model must
        // read numbers that are written as strings.
        Assert.Equal(12.5, status.Videos[0].Duration);
        Assert.Equal(1080, status.Videos[0].Meta!.Height);
        Assert.Equal("bellenor-thumb-1x1", status.Images![0].UserTag);
        Assert.Equal("s.vtt", status.Texts![0].Storage!.Names!.Vtt);
        // Top-level properties that the model does not map are collected in AdditionalData in
        // document order; here only source_size and audios are unknown.
        Assert.Equal(["source_size", "audios"], status.AdditionalData!.Keys);
        // A null videos array becomes an empty list, so Videos can be enumerated without a null
        // check.
        Assert.Empty(JsonSerializer.Deserialize<QencodeTaskStatus>("""{"status":"encoding","videos":null}""")!.Videos);
    }

    [Fact]
    public void JsonLdScript_IsAVideoObjectWithoutUnknownDuration()
    {
        var media = Fakes.Published(new()
        {
            ["qencodeStatus"] = "completed",
            ["videoName"] = "Launch",
            ["videoDescription"] = "A <b>launch</b>",
            ["videoUploadDate"] = new DateTime(2026, 12, 1),
            ["qencodePrimaryUrl"] = "/media/launch.mp4",
            ["qencodeCdnUrls"] = """[{"url":"https://cdn/t.jpg","kind":"thumbnail"}]""",
        });

        string script = media.GetVideoObjectJsonLdScript(new Uri("https://site.test"))!.ToString()!;
        // Cuts off the opening and closing script tags by their lengths, which leaves only the
        // JSON body.
        string json = script["<script type=\"application/ld+json\">".Length..^"</script>".Length];
        JsonElement root = JsonDocument.Parse(json).RootElement;

        Assert.StartsWith("<script type=\"application/ld+json\">", script);
        Assert.Equal("https://schema.org", root.GetProperty("@context").GetString());
        Assert.Equal("VideoObject", root.GetProperty("@type").GetString());
        // The parsed description keeps its markup, while the raw JSON text must not contain a
        // literal "<b>". The brackets are therefore escaped in the serialized output and cannot
        // end the script element early.
        Assert.Equal("A <b>launch</b>", root.GetProperty("description").GetString());
        Assert.DoesNotContain("<b>", json);
        // The stored relative primary URL is made absolute against the site Uri passed to the
        // extension.
        Assert.Equal("https://site.test/media/launch.mp4", root.GetProperty("contentUrl").GetString());
        Assert.Equal("https://cdn/t.jpg", root.GetProperty("thumbnailUrl")[0].GetString());
        // The media values hold no duration, and the output then leaves the duration key out
        // instead of writing an empty value.
        Assert.False(root.TryGetProperty("duration", out _));
    }
}
