/*
 * Tests the local import's early exits on a QencodeLocalImportService built over substitutes, with
 * null passed for the services these exits never reach. Each Import call rewrites the video's
 * rendition state, with the given state, attempt count and first-seen time, one output and the
 * previous child, then imports that video.
 */
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Bellenor.Umbraco.Qencode.Core.Models;
using Bellenor.Umbraco.Qencode.Core.Services;

namespace Bellenor.Umbraco.Qencode.Core.Tests;

/// <summary>The import's guards; the import itself runs in <see cref="ExampleSiteTests"/>.</summary>
public class LocalImportServiceTests
{
    private readonly IMediaService _mediaService = Substitute.For<IMediaService>();
    private readonly IQencodeTranscodingService _transcoding = Substitute.For<IQencodeTranscodingService>();
    private readonly IHttpClientFactory _downloads = Substitute.For<IHttpClientFactory>();
    private readonly IMedia _previous = Substitute.For<IMedia>();
    private readonly Dictionary<string, object?> _values = new();
    private readonly IMedia _video;

    public LocalImportServiceTests()
    {
        _video = Fakes.Media(_values);
        // Only the video and the previous child resolve by key; any other key gives null.
        _mediaService.GetById(Arg.Any<Guid>()).Returns(ci => ci.Arg<Guid>() == _video.Key ? _video : ci.Arg<Guid>() == _previous.Key ? _previous : null);
    }

    private Task Import(string? state, int attempts = 0, DateTime? firstSeen = null)
    {
        _values["qencodeLocalRenditions"] = new QencodeLocalRenditionState
        {
            State = state,
            Attempts = attempts,
            FirstSeenUtc = firstSeen ?? DateTime.UtcNow,
            MediaKeys = [_previous.Key],
            Outputs = [new() { Url = "https://cdn.test/720.mp4", Kind = "video" }],
        }.Serialize();
        // The maximum number of attempts is set to 2, which the first test has already reached.
        return new QencodeLocalImportService(_mediaService, Substitute.For<IMediaTypeService>(), _transcoding, null!, null!, Substitute.For<IShortStringHelper>(), null!,
            _downloads, Fakes.Settings(s => s.LocalImportMaxAttempts = 2), Fakes.Log<QencodeLocalImportService>()).ImportAsync(_video.Key);
    }

    [Fact]
    public async Task Import_AbandonsAfterTheLastAttemptOrOnceTheOutputsExpired()
    {
        // With two attempts made, the import gives up. It marks the video failed with
        // local_import_failed, recycles the child listed in MediaKeys and clears the stored state.
        await Import("pending", attempts: 2);
        _transcoding.Received(1).MarkFailed(_video, "local_import_failed", Arg.Is<string>(m => m.Contains("after 2 attempt(s)")));
        _mediaService.Received(1).MoveToRecycleBin(_previous);
        Assert.Null(_values["qencodeLocalRenditions"]);

        // A first-seen time 21 hours back counts as expired even with no attempts, and the import
        // fails before it creates any download client.
        await Import("pending", attempts: 0, firstSeen: DateTime.UtcNow.AddHours(-21));
        _transcoding.Received(1).MarkFailed(_video, "local_import_failed", Arg.Is<string>(m => m.Contains("expired")));
        _downloads.DidNotReceiveWithAnyArgs().CreateClient(default!);
    }

    [Fact]
    public async Task Import_ADownloadTimeoutLeavesTheVideoPendingForTheNextRun()
    {
        // What HttpClient throws when its Timeout elapses.
        _downloads.CreateClient(QencodeLocalImportService.DownloadHttpClientName).Returns(new HttpClient(
            new RecordingHandler(_ => throw new TaskCanceledException("timed out", new TimeoutException()))));

        await Import("pending");

        QencodeLocalRenditionState state = QencodeLocalRenditionState.TryParse((string?)_values["qencodeLocalRenditions"])!;
        // A timeout keeps the state pending and counts one attempt, so a later run retries.
        Assert.Equal(("pending", 1), (state.State, state.Attempts));
    }

    [Fact]
    public async Task Import_BacksOffWhileAnotherRunIsImportingAndSkipsWhatIsNotAwaited()
    {
        // An importing state means another run holds the video, and a null state means no import
        // is waiting; neither may save the media or mark it failed.
        await Import("importing");
        await Import(null);

        _mediaService.DidNotReceiveWithAnyArgs().Save(default!);
        _transcoding.DidNotReceiveWithAnyArgs().MarkFailed(default!, default!, default!);
    }
}
