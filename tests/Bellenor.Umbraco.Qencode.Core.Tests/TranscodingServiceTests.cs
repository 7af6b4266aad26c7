/*
 * Runs QencodeTranscodingService with substituted API clients and a media item whose property
 * values live in the shared _values dictionary, so each assertion reads what the service wrote.
 * StartAsync checks settings, current status, source and template, then gets a token, creates a
 * task, starts the encode and saves the media. GetStatusAsync polls Qencode with the stored task
 * token. On completion it either writes CDN URLs to the media or, in local mode, records pending
 * outputs and queues the media key for import.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.Qencode.Core.Configuration;
using Bellenor.Umbraco.Qencode.Core.Models;
using Bellenor.Umbraco.Qencode.Core.Services;

namespace Bellenor.Umbraco.Qencode.Core.Tests;

public class TranscodingServiceTests
{
    private readonly IQencodeApiClient _api = Substitute.For<IQencodeApiClient>();
    private readonly IQencodeAccountApiClient _account = Substitute.For<IQencodeAccountApiClient>();
    private readonly IMediaService _mediaService = Substitute.For<IMediaService>();
    private readonly QencodeLocalImportQueue _queue = new();
    /// <summary>
    /// Starts with a stored file path so that a source URL can be built; one test removes it to
    /// simulate a missing source.
    /// </summary>
    private readonly Dictionary<string, object?> _values = new() { ["umbracoFile"] = """{"src":"/media/ab/clip.mp4"}""" };
    private readonly IMedia _media;

    public TranscodingServiceTests()
    {
        _media = Fakes.Media(_values);
        // These defaults make every step of a start succeed, and single tests override one of them
        // to force a failure.
        _api.GetAccessTokenAsync(default).ReturnsForAnyArgs("token");
        _api.CreateTaskAsync(default!, default).ReturnsForAnyArgs(new QencodeCreateTaskResponse { TaskToken = "task-1" });
        _api.StartEncodeAsync(default!, default!, default).ReturnsForAnyArgs(true);
        var folder = Substitute.For<IMedia>();
        folder.Name.Returns("Brand Videos");
        // A single ancestor folder named "Brand Videos" is the only ancestor the service sees for
        // this media.
        _mediaService.GetAncestors(_media).Returns([folder]);
    }

    private QencodeTranscodingService Service(Action<QencodeSettings>? configure = null)
    {
        // The secret contains "&" so the test can check that it is escaped inside the callback
        // URL.
        var settings = Fakes.Settings(s => { s.CallbackSecret = "a&b"; configure?.Invoke(s); });
        return new(_api, _account, new QencodeQueryBuilder(settings, Fakes.Log<QencodeQueryBuilder>()), _mediaService,
            Substitute.For<IHttpContextAccessor>(), _queue, settings, Fakes.Log<QencodeTranscodingService>());
    }

    [Fact]
    public async Task Start_StoresTheTaskOnceTheEncodeStarted()
    {
        var result = await Service().StartAsync(_media, new QencodeProcessOptions { GenerateSubtitles = true });

        Assert.Equal(QencodeStartResult.Started, result);
        Assert.Equal("task-1", _values["qencodeTaskToken"]);
        Assert.Equal("transcoding", _values["qencodeStatus"]);
        Assert.Equal("true", _values["qencodeHasAudio"]);
        Assert.Null(_values["qencodeErrorMessage"]);
        Assert.True(JsonDocument.Parse((string)_values["qencodeModes"]!).RootElement.GetProperty("generateSubtitles").GetBoolean());
        // The callback URL carries the media id 42 and the secret escaped as a%26b.
        await _api.Received().StartEncodeAsync("task-1", Arg.Is<JsonObject>(q =>
            (string)q["source"]! == "https://site.test/media/ab/clip.mp4"
            && (string)q["callback_url"]! == "https://site.test/api/qencode/callback/42?secret=a%26b"), Arg.Any<CancellationToken>());
        // Save is called exactly once, after the encode has started.
        _mediaService.Received(1).Save(_media);
    }

    [Fact]
    public async Task Start_RefusesWhatCannotStart()
    {
        // An empty API key is reported as NotConfigured.
        Assert.Equal(QencodeStartResult.NotConfigured, await Service(s => s.ApiKey = "").StartAsync(_media, new()));

        _account.GetTemplateAsync("gone").Returns((QencodeTemplate?)null);
        // A template id whose fetch returns null stops the start with TemplateFetchFailed.
        Assert.Equal(QencodeStartResult.TemplateFetchFailed, await Service().StartAsync(_media, new() { TemplateId = "gone" }));

        // From here on the token call fails, so every later start that reaches it would return
        // ApiError; nothing has been saved by any of these failed starts.
        _api.GetAccessTokenAsync(default).ReturnsForAnyArgs((string?)null);
        Assert.Equal(QencodeStartResult.ApiError, await Service().StartAsync(_media, new()));
        _mediaService.DidNotReceiveWithAnyArgs().Save(default!);

        _values["qencodeStatus"] = "transcoding";
        // AlreadyInProgress is returned even though the token call now fails, so the status check
        // runs before any token is requested.
        Assert.Equal(QencodeStartResult.AlreadyInProgress, await Service().StartAsync(_media, new()));

        _values.Remove("qencodeStatus");
        _values.Remove("umbracoFile");
        // SourceMissing is also returned before the failing token call, which shows the source
        // check comes first too.
        Assert.Equal(QencodeStartResult.SourceMissing, await Service().StartAsync(_media, new()));
    }

    /// <summary>
    /// Puts the media mid-transcode with a task token and makes every status poll return the given
    /// JSON.
    /// </summary>
    private void Reports(string json)
    {
        _values["qencodeStatus"] = "transcoding";
        _values["qencodeTaskToken"] = "task-1";
        _api.GetStatusAsync("task-1", default).ReturnsForAnyArgs(JsonSerializer.Deserialize<QencodeTaskStatus>(json));
    }

    /// <summary>
    /// Two video renditions listed smallest first, one thumbnail, one subtitle text and an unmapped
    /// source_size field.
    /// </summary>
    private const string Completed = """
        {"status":"completed","percent":100,"error":0,
         "videos":[{"url":"https://cdn.test/720.mp4","duration":"13.6","meta":{"width":1280,"height":720}},
                   {"url":"https://cdn.test/1080.mp4","duration":"13.6","meta":{"width":1920,"height":1080}}],
         "images":[{"url":"https://cdn.test/t.jpg","user_tag":"bellenor-thumb-16x9"}],
         "texts":[{"url":"https://cdn.test/subs","storage":{"names":{"vtt":"en.vtt"}}}],
         "source_size":2200}
        """;

    [Fact]
    public async Task Status_CdnCompletionStoresEveryOutput()
    {
        Reports(Completed);

        var status = await Service(s => s.PrivateCdnDomain = "media.site.test").GetStatusAsync(_media);

        Assert.Equal("completed", status.Status);
        // The 1080 rendition becomes the primary URL even though it is listed second, and its host
        // is replaced by the private CDN domain.
        Assert.Equal("https://media.site.test/1080.mp4", _values["qencodePrimaryUrl"]);
        // The duration "13.6" is stored rounded, as "14".
        Assert.Equal("14", _values["qencodeDuration"]);
        // The subtitle URL is the text output's URL joined with its vtt file name.
        Assert.Equal("https://media.site.test/subs/en.vtt", _values["qencodeSubtitlesUrl"]);
        // Only the unmapped fields of the reply are kept as the outputs JSON.
        Assert.Equal("""{"source_size":2200}""", _values["qencodeOutputsJson"]);
        var entries = JsonSerializer.Deserialize<List<QencodeCdnEntry>>((string)_values["qencodeCdnUrls"]!)!;
        // Videos come before images, an image's kind is its user tag, and entries[0] has height
        // 1080, so the videos are ordered largest first.
        Assert.Equal(["video", "video", "bellenor-thumb-16x9"], entries.Select(e => e.Kind));
        Assert.Equal(1080, entries[0].Height);
        Assert.Equal("https://media.site.test/t.jpg", status.ThumbnailUrl);
    }

    [Fact]
    public async Task Status_LocalCompletionRecordsPendingOutputsAndQueuesTheImport()
    {
        Reports(Completed);

        var status = await Service(s => s.StorageMode = QencodeStorageMode.Local).GetStatusAsync(_media);

        // In local mode the status stays "transcoding" until the import finishes, and no primary
        // URL is written yet.
        Assert.Equal("transcoding", status.Status);
        var state = QencodeLocalRenditionState.TryParse((string)_values["qencodeLocalRenditions"]!)!;
        Assert.Equal("pending", state.State);
        Assert.Equal(["video", "video", "bellenor-thumb-16x9", "subtitles"], state.Outputs.Select(o => o.Kind));
        // The subtitle output is added last, with its URL joined the same way but the host
        // unchanged because no CDN domain is configured here.
        Assert.Equal("https://cdn.test/subs/en.vtt", state.Outputs[3].Url);
        Assert.False(_values.ContainsKey("qencodePrimaryUrl"));
        // The media key is placed on the import queue.
        Assert.Equal(_media.Key, await _queue.DequeueAsync(CancellationToken.None));

        // While the import is awaited Qencode is not asked again.
        _api.ClearReceivedCalls();
        // The stored state is now "pending", so the second poll skips Qencode entirely.
        await Service(s => s.StorageMode = QencodeStorageMode.Local).GetStatusAsync(_media);
        await _api.DidNotReceiveWithAnyArgs().GetStatusAsync(default!, default);
    }

    [Fact]
    public async Task Status_FailuresAndProgress()
    {
        Reports("""{"status":"encoding","percent":40,"error":0}""");
        Assert.Equal(40, (await Service().GetStatusAsync(_media)).Percent);

        Reports("""{"status":"error","error":5,"error_description":"Bad input"}""");
        // The error description and code are combined into the stored message, and the status
        // becomes "failed".
        Assert.Equal(("failed", "Bad input (code 5)"), ((await Service().GetStatusAsync(_media)).Status, _values["qencodeErrorMessage"]));

        Reports("""{"status":"completed","percent":100,"error":0,"videos":[]}""");
        // A reply that is "completed" but has no videos is also stored as failed, with the code
        // no_videos.
        Assert.Equal("failed", (await Service().GetStatusAsync(_media)).Status);
        Assert.Equal("Qencode reported the job complete but returned no video URLs. (code no_videos)", _values["qencodeErrorMessage"]);
    }
}
