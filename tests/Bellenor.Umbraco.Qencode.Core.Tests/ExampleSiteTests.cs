/*
 * Integration tests that boot the example site in-process through WebApplicationFactory, on an
 * SQLite database and media folder in a temporary directory, with rendition downloads answered by
 * a recording handler instead of the network. xUnit shares one fixture instance across the test
 * class, so the site starts once and both tests use the same database. The first test checks
 * service registration, the migrated Video media type, the public callback endpoint and the
 * package's OpenAPI document. The second runs a whole local import against real media and checks
 * the created children, the rewritten URLs and the recycled older renditions.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.Qencode.Core.Migrations;
using Bellenor.Umbraco.Qencode.Core.Models;
using Bellenor.Umbraco.Qencode.Core.Services;

namespace Bellenor.Umbraco.Qencode.Core.Tests;

/// <summary>
/// The example site booted in-process, installed on a database and media folder in a temporary
/// folder; rendition downloads are answered in-process.
/// </summary>
public sealed class ExampleSite : IAsyncLifetime
{
    /// <summary>
    /// A new temporary folder for each fixture keeps each run's database and media apart;
    /// DisposeAsync deletes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("qencode-site-").FullName;

    public WebApplicationFactory<Program> Factory { get; private set; } = null!;

    public string DatabasePath => Path.Combine(_folder, "site.sqlite.db");

    public Task InitializeAsync()
    {
        // Points the connection string and media root into the temporary folder. Replaces the
        // primary handler of the named download client so every rendition URL answers 200, with a
        // body that names the requested URL.
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
            .UseSetting("ConnectionStrings:umbracoDbDSN", $"Data Source={DatabasePath};Foreign Keys=True;Pooling=True")
            .UseSetting("Umbraco:CMS:Global:UmbracoMediaPhysicalRootPath", Path.Combine(_folder, "media"))
            .ConfigureServices(services => services
                .AddHttpClient(QencodeLocalImportService.DownloadHttpClientName)
                .ConfigurePrimaryHttpMessageHandler(() => new RecordingHandler(request => new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("rendition " + request.RequestUri)),
                }))));
        // Creating a client starts the host, so the site installs and runs its migrations here,
        // before any test uses it.
        Factory.CreateClient();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Stops the site first, then clears the SQLite connection pools, which would otherwise
        // keep the database file open while the folder is deleted.
        await Factory.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }
}

public class ExampleSiteTests(ExampleSite site) : IClassFixture<ExampleSite>
{
    [Fact]
    public async Task Site_StartsWithThePackageRegisteredAndItsApiDocument()
    {
        HttpClient client = site.Factory.CreateClient();
        IServiceProvider services = site.Factory.Services;
        // The database file exists only if the site installed itself on start.
        Assert.True(System.IO.File.Exists(site.DatabasePath));

        using (IServiceScope scope = services.CreateScope())
        {
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<IQencodeTranscodingService>());
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<IQencodeAccountApiClient>());
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<IQencodeVideoMediaTypeReconciler>());
            Assert.Contains(services.GetServices<IHostedService>(), s => s is QencodeLocalImportHostedService);
            // Two resolutions from the root provider must return the same instance, so the hosted
            // service and request code share one queue.
            Assert.Same(services.GetRequiredService<IQencodeLocalImportQueue>(), services.GetRequiredService<IQencodeLocalImportQueue>());
            // The migrations ran at start: the Video media type carries the Qencode properties.
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<IMediaTypeService>().Get("umbracoMediaVideo")!.PropertyTypes.SingleOrDefault(p => p.Alias == "qencodeLocalRenditions"));
        }

        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["event"] = "saved", ["task_token"] = "t" });
        // The wrong secret gives 401 even for the nonexistent id 999999, so the secret is checked
        // first; with the right secret that id gives 404.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("/api/qencode/callback/999999?secret=wrong", form)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/qencode/callback/999999?secret=example-callback-secret", form)).StatusCode);

        // Qencode's form fields reach the callback: an "error" event marks the video failed.
        var mediaService = services.GetRequiredService<IMediaService>();
        // Parent id -1 places the media at the root; the token saved here is what the callback's
        // task_token must match.
        IMedia video = mediaService.CreateMedia("Callback target", -1, "umbracoMediaVideo");
        video.SetValue("qencodeTaskToken", "task-9");
        mediaService.Save(video);
        var error = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["event"] = "error", ["task_token"] = "task-9", ["error_code"] = "1", ["error_message"] = "Source unreachable",
        });
        // The form uses Qencode's snake_case field names, and the failure is stored as the message
        // followed by the code in parentheses.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/qencode/callback/{video.Id}?secret=example-callback-secret", error)).StatusCode);
        Assert.Equal("Source unreachable (code 1)", mediaService.GetById(video.Id)!.GetValue<string>("qencodeErrorMessage"));

        using JsonDocument document = JsonDocument.Parse(await client.GetStringAsync("/umbraco/openapi/qencode.json"));
        Assert.Equal("Bellenor Qencode API", document.RootElement.GetProperty("info").GetProperty("title").GetString());
        var paths = document.RootElement.GetProperty("paths").EnumerateObject().Select(p => p.Name).ToList();
        Assert.Contains("/umbraco/management/api/v1/bellenor/qencode/templates", paths);
        Assert.Contains("/umbraco/management/api/v1/bellenor/qencode/process/{key}", paths);
        Assert.Contains("/umbraco/management/api/v1/bellenor/qencode/status/{key}", paths);
        Assert.Contains("/umbraco/management/api/v1/bellenor/qencode/media-types/video", paths);
    }

    [Fact]
    public async Task LocalImport_CreatesChildrenPointsTheUrlsAtThemAndRecyclesTheOldGeneration()
    {
        using IServiceScope scope = site.Factory.Services.CreateScope();
        // Builds a video with one older rendition child. Its pending state lists that child in
        // MediaKeys as the previous generation, with one video output, one 16x9 thumbnail and one
        // subtitle file.
        var mediaService = scope.ServiceProvider.GetRequiredService<IMediaService>();
        IMedia video = mediaService.CreateMedia("Launch", -1, "umbracoMediaVideo");
        mediaService.Save(video);
        IMedia previous = mediaService.CreateMedia("Launch old", video, "File");
        mediaService.Save(previous);
        video.SetValue("qencodeStatus", "transcoding");
        video.SetValue("qencodeLocalRenditions", new QencodeLocalRenditionState
        {
            State = "pending",
            FirstSeenUtc = DateTime.UtcNow,
            MediaKeys = [previous.Key],
            Outputs =
            [
                new() { Url = "https://cdn.test/out/720.mp4", Kind = "video", Width = 1280, Height = 720 },
                new() { Url = "https://cdn.test/out/thumb.png", Kind = "bellenor-thumb-16x9", Width = 1280, Height = 720 },
                new() { Url = "https://cdn.test/out/subs/en.vtt", Kind = "subtitles" },
            ],
        }.Serialize());
        mediaService.Save(video);

        // ImportAsync is called directly rather than through the queue, so the whole import
        // finishes before the assertions; its downloads go to the fixture's handler.
        await scope.ServiceProvider.GetRequiredService<IQencodeLocalImportService>().ImportAsync(video.Key);

        IMedia imported = mediaService.GetById(video.Key)!;
        var children = mediaService.GetPagedChildren(video.Id, 0, 10, out _).ToList();
        Assert.Equal("completed", imported.GetValue<string>("qencodeStatus"));
        // Each child's name is the video name plus its output, for example height 720 gives
        // "Launch 720p" and the file launch-720p.mp4. The thumbnail becomes an Image and the
        // others a File, and the status moves from transcoding to completed. The stored URLs now
        // point at local /media paths, MediaKeys name the new children, and the previous child is
        // in the recycle bin.
        Assert.Equal(["Launch 720p", "Launch 16x9 thumbnail", "Launch subtitles"], children.Select(c => c.Name));
        Assert.Equal(["File", "Image", "File"], children.Select(c => c.ContentType.Alias));
        Assert.Matches("^/media/.+/launch-720p.mp4$", imported.GetValue<string>("qencodePrimaryUrl"));
        Assert.EndsWith("/launch-subtitles.vtt", imported.GetValue<string>("qencodeSubtitlesUrl"));
        Assert.Contains("launch-16x9-thumbnail.png", imported.GetValue<string>("qencodeCdnUrls"));
        Assert.Equal(children.Select(c => c.Key), QencodeLocalRenditionState.TryParse(imported.GetValue<string>("qencodeLocalRenditions"))!.MediaKeys);
        Assert.True(mediaService.GetById(previous.Key)!.Trashed);
    }
}
