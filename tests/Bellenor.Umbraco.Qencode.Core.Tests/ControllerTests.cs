/*
 * Unit tests for the process, media type and callback controllers, each built directly over
 * NSubstitute fakes and judged by the HTTP status or result type it returns. The process tests
 * cover filtering templates by the configured prefix, mapping every start result to a status code,
 * and 404 for unknown media. The callback tests check that a wrong secret, a mismatched task token
 * or an unknown media id stops the request before any transcoding call, and that only some events
 * reach the transcoding service.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.Qencode.Core.Controllers;
using Bellenor.Umbraco.Qencode.Core.Models;
using Bellenor.Umbraco.Qencode.Core.Services;

namespace Bellenor.Umbraco.Qencode.Core.Tests;

public class ProcessControllerTests
{
    /// <summary>
    /// xUnit builds a new test class instance for each test, so these substitutes and their
    /// recorded calls never carry over between tests.
    /// </summary>
    private readonly IQencodeTranscodingService _transcoding = Substitute.For<IQencodeTranscodingService>();
    private readonly IQencodeAccountApiClient _account = Substitute.For<IQencodeAccountApiClient>();
    private readonly IMediaService _mediaService = Substitute.For<IMediaService>();

    public ProcessControllerTests()
    {
        // NSubstitute would otherwise answer with a substitute media item for any key.
        _mediaService.GetById(Arg.Any<Guid>()).Returns((IMedia?)null);
    }

    /// <summary>
    /// Builds a fresh controller for the given template prefix, with an HttpContext whose
    /// RequestServices hold the MVC core services.
    /// </summary>
    private QencodeProcessController Controller(string prefix = "") => new(
        _transcoding, _account, _mediaService, Fakes.Settings(s => s.TemplatePrefix = prefix), Fakes.Log<QencodeProcessController>())
    {
        ControllerContext = new ControllerContext
        {
            HttpContext = new DefaultHttpContext { RequestServices = new ServiceCollection().AddMvcCore().Services.BuildServiceProvider() },
        },
    };

    /// <summary>
    /// Reads the status code from any result that exposes one, so 202, 409 and the rest compare as
    /// plain numbers whatever the result class; a result with no status gives null.
    /// </summary>
    private static int? Status(IActionResult result) => result is IStatusCodeActionResult s ? s.StatusCode : null;

    [Fact]
    public async Task Templates_FilterByPrefixFallBackToAllAndFailWith502()
    {
        // One name has a leading space and mixed case, and one template has no id: the prefix
        // "web" must yield only id 1, so the match trims, ignores case and drops templates without
        // an id.
        _account.ListTemplatesAsync(default, default, default, default).ReturnsForAnyArgs(new List<QencodeTemplate>
        {
            new() { Id = "1", Name = " Web-HD" }, new() { Id = "2", Name = "Archive" }, new() { Id = null, Name = "web draft" },
        });

        var names = (IEnumerable<QencodeTemplateSummary> r) => r.Select(t => t.Id).ToArray();
        Assert.Equal(["1"], names((IEnumerable<QencodeTemplateSummary>)((OkObjectResult)await Controller("web").GetTemplates(null, default)).Value!));
        // No name starts with "mobile", so the controller falls back to every template with an id
        // instead of returning an empty list.
        Assert.Equal(["1", "2"], names((IEnumerable<QencodeTemplateSummary>)((OkObjectResult)await Controller("mobile").GetTemplates(null, default)).Value!));

        // A null list from the account client must become 502 Bad Gateway, even when a first
        // argument is passed.
        _account.ListTemplatesAsync(default, default, default, default).ReturnsForAnyArgs((IReadOnlyList<QencodeTemplate>?)null);
        Assert.Equal(502, Status(await Controller().GetTemplates("x", default)));
    }

    [Theory]
    [InlineData(QencodeStartResult.Started, 202)]
    [InlineData(QencodeStartResult.AlreadyInProgress, 409)]
    [InlineData(QencodeStartResult.SourceMissing, 422)]
    [InlineData(QencodeStartResult.NotConfigured, 400)]
    [InlineData(QencodeStartResult.ApiError, 502)]
    [InlineData(QencodeStartResult.TemplateFetchFailed, 502)]
    public async Task Process_MapsEachStartResult(QencodeStartResult result, int expected)
    {
        // The media is registered under its key so the request reaches StartAsync, whose result
        // alone decides the status; for example AlreadyInProgress must give 409.
        var media = Fakes.Media(new());
        _mediaService.GetById(media.Key).Returns(media);
        _transcoding.StartAsync(media, default!, default).ReturnsForAnyArgs(result);

        Assert.Equal(expected, Status(await Controller().Process(media.Key, new QencodeProcessOptions(), default)));
    }

    [Fact]
    public async Task ProcessAndStatus_UnknownMediaIs404()
    {
        // The constructor makes GetById return null for every key, so both random keys are unknown
        // and StartAsync must never be reached.
        Assert.Equal(404, Status(await Controller().Process(Guid.NewGuid(), new QencodeProcessOptions(), default)));
        Assert.Equal(404, Status(await Controller().GetStatus(Guid.NewGuid(), default)));
        await _transcoding.DidNotReceiveWithAnyArgs().StartAsync(default!, default!, default);
    }
}

public class MediaTypeControllerTests
{
    [Fact]
    public void VideoMediaType_ReturnsItsKeyOr404()
    {
        // A null from Get means the site has no video media type, which must give a plain 404.
        var mediaTypes = Substitute.For<IMediaTypeService>();
        mediaTypes.Get(Arg.Any<string>()).Returns((IMediaType?)null);
        var controller = new QencodeMediaTypeController(mediaTypes);
        Assert.IsType<NotFoundResult>(controller.GetVideoMediaType());

        var video = Substitute.For<IMediaType>();
        video.Key.Returns(Guid.Parse("f6c515bb-653c-4bdc-821c-987729ebe327"));
        // The controller must look the type up by the alias umbracoMediaVideo and return that
        // type's key as Id.
        mediaTypes.Get("umbracoMediaVideo").Returns(video);
        Assert.Equal(video.Key, ((QencodeMediaTypeInfo)((OkObjectResult)controller.GetVideoMediaType()).Value!).Id);
    }
}

public class CallbackControllerTests
{
    private readonly IQencodeTranscodingService _transcoding = Substitute.For<IQencodeTranscodingService>();
    private readonly IMediaService _mediaService = Substitute.For<IMediaService>();
    /// <summary>
    /// Media id 7 stores task-1 as its task token, the pair each callback below must match.
    /// </summary>
    private readonly IMedia _media = Fakes.Media(new() { ["qencodeTaskToken"] = "task-1" }, id: 7);

    private Task<IActionResult> Post(string? secret, string? eventName, string token = "task-1", int mediaId = 7)
    {
        // Only id 7 resolves, so a mediaId of 8 exercises the unknown-media branch; the controller
        // is rebuilt on every call with the configured callback secret.
        _mediaService.GetById(Arg.Any<int>()).Returns(ci => ci.Arg<int>() == 7 ? _media : null);
        var controller = new QencodeCallbackController(
            _transcoding, _mediaService, Fakes.Settings(s => s.CallbackSecret = "s3cret"), Fakes.Log<QencodeCallbackController>());
        var callback = new QencodeCallbackRequest { Event = eventName, TaskToken = token, ErrorCode = "1", ErrorMessage = "bad source" };
        return controller.Callback(mediaId, callback, secret, default);
    }

    [Fact]
    public async Task Callback_RejectsWrongSecretTaskTokenAndUnknownMedia()
    {
        // A wrong secret gives 401, a mismatched task token 400 and an unknown media id 404, and
        // none of these may touch the transcoding service.
        Assert.IsType<UnauthorizedResult>(await Post("wrong", "saved"));
        Assert.IsType<BadRequestResult>(await Post("s3cret", "saved", token: "other"));
        Assert.IsType<NotFoundResult>(await Post("s3cret", "saved", mediaId: 8));
        Assert.Empty(_transcoding.ReceivedCalls());
    }

    [Fact]
    public async Task Callback_SavedAppliesTheStatusAndErrorMarksFailed()
    {
        // A saved event refreshes the media through one GetStatusAsync call, and an upper-case
        // ERROR still marks it failed with the callback's code and message; a queued event adds no
        // call, leaving the total at two.
        Assert.IsType<OkResult>(await Post("s3cret", "saved"));
        await _transcoding.Received(1).GetStatusAsync(_media, Arg.Any<CancellationToken>());

        Assert.IsType<OkResult>(await Post("s3cret", "ERROR"));
        _transcoding.Received(1).MarkFailed(_media, "1", "bad source");

        Assert.IsType<OkResult>(await Post("s3cret", "queued"));
        Assert.Equal(2, _transcoding.ReceivedCalls().Count());
    }
}
