/*
 * Downloads the transcoded outputs listed in a video's "qencodeLocalRenditions" JSON state and
 * stores each one as a child media item of that video. ImportAsync first claims the state by
 * saving it as "importing". It then saves the state again after each child it creates, and finally
 * writes the rendition list, the primary and subtitles URLs and a "completed" status in one save.
 * Earlier renditions are recycled only after that. Runs that fail are put back to "pending" for a
 * later sweep, and runs past the attempt limit or the URL lifetime are marked failed.
 * FindAwaitingImport pages through all video media to find the states still waiting to be
 * imported.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.IO;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.PropertyEditors;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Extensions;
using Bellenor.Umbraco.Qencode.Core.Configuration;
using Bellenor.Umbraco.Qencode.Core.Models;
using File = System.IO.File;

namespace Bellenor.Umbraco.Qencode.Core.Services;

public sealed class QencodeLocalImportService : IQencodeLocalImportService
{
    /// <summary>
    /// Name of the client that DownloadToFileAsync requests from the HTTP client factory, so
    /// download settings are tied to this name.
    /// </summary>
    public const string DownloadHttpClientName = "QencodeDownload";

    /// <summary>
    /// Age of FirstSeenUtc beyond which IsUnrecoverable gives up, kept under the roughly one-day
    /// download window.
    /// </summary>
    private static readonly TimeSpan OutputUrlLifetime = TimeSpan.FromHours(20);
    /// <summary>
    /// Prefix that BuildRenditionName strips from thumbnail kinds, so "bellenor-thumb-small"
    /// becomes "small".
    /// </summary>
    private const string ThumbnailTagPrefix = "bellenor-thumb-";

    private readonly IMediaService _mediaService;
    private readonly IMediaTypeService _mediaTypeService;
    private readonly IQencodeTranscodingService _transcodingService;
    private readonly MediaFileManager _mediaFileManager;
    private readonly MediaUrlGeneratorCollection _mediaUrlGenerators;
    private readonly IShortStringHelper _shortStringHelper;
    private readonly IContentTypeBaseServiceProvider _contentTypeBaseServiceProvider;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<QencodeLocalImportService> _logger;
    private readonly QencodeSettings _settings;

    public QencodeLocalImportService(
        IMediaService mediaService,
        IMediaTypeService mediaTypeService,
        IQencodeTranscodingService transcodingService,
        MediaFileManager mediaFileManager,
        MediaUrlGeneratorCollection mediaUrlGenerators,
        IShortStringHelper shortStringHelper,
        IContentTypeBaseServiceProvider contentTypeBaseServiceProvider,
        IHttpClientFactory httpClientFactory,
        IOptions<QencodeSettings> settings,
        ILogger<QencodeLocalImportService> logger)
    {
        _mediaService = mediaService;
        _mediaTypeService = mediaTypeService;
        _transcodingService = transcodingService;
        _mediaFileManager = mediaFileManager;
        _mediaUrlGenerators = mediaUrlGenerators;
        _shortStringHelper = shortStringHelper;
        _contentTypeBaseServiceProvider = contentTypeBaseServiceProvider;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _settings = settings.Value;
    }

    /// <summary>
    /// Returns without doing anything when the media is gone, trashed, has no state that is
    /// awaiting import, or is already being imported by another run.
    /// </summary>
    public async Task ImportAsync(Guid mediaKey, CancellationToken cancellationToken = default)
    {
        IMedia? media = _mediaService.GetById(mediaKey);
        if (media is null)
        {
            _logger.LogInformation("Local import skipped: media {MediaKey} no longer exists", mediaKey);
            return;
        }

        if (media.Trashed)
        {
            _logger.LogInformation("Local import skipped: media {MediaKey} is in the recycle bin", mediaKey);
            return;
        }

        QencodeLocalRenditionState? state = QencodeLocalRenditionState.TryParse(
            media.GetValue<string>("qencodeLocalRenditions"));
        if (state is null || !state.IsAwaitingImport)
        {
            // Already imported (the state marker is written last as the commit point) or nothing pending.
            return;
        }

        if (string.Equals(state.State, "importing", StringComparison.Ordinal))
        {
            _logger.LogDebug("Local import for media {MediaId} is already in progress", media.Id);
            return;
        }

        // The count is raised before the limit check, so with a limit of 3 the fourth run
        // (Attempts becomes 4) is abandoned; the claim save below persists the new count.
        state.Attempts++;

        if (IsUnrecoverable(state, out string unrecoverableReason))
        {
            _logger.LogError(
                "Abandoning local import for media {MediaId}: {Reason}",
                media.Id,
                unrecoverableReason);

            // Clearing the state stops FindAwaitingImport from returning this video again.
            RecycleRenditions(state.MediaKeys, media.Id);
            media.SetValue("qencodeLocalRenditions", null);
            _transcodingService.MarkFailed(media, "local_import_failed", unrecoverableReason);
            return;
        }

        // Claim the state so a duplicate job run notification does not import the same renditions twice.
        state.State = "importing";
        media.SetValue("qencodeLocalRenditions", state.Serialize());
        _mediaService.Save(media);

        // The previous generation of renditions is recycled only after the new files exist and
        // the state marker commits. Recycling them up front would leave the video with no
        // renditions if the download then expires or keeps failing.
        List<Guid> supersededRenditions = state.MediaKeys.ToList();

        List<(QencodeLocalOutput Output, IMedia Child)> created = new();

        try
        {
            foreach (QencodeLocalOutput output in state.Outputs)
            {
                // A cancellation thrown here is handled by the catch below like any other failure.
                cancellationToken.ThrowIfCancellationRequested();

                IMedia? child = await ImportOutputAsync(media, output, cancellationToken);
                // Only an output with a blank URL gives null; download and storage errors throw
                // instead.
                if (child is null)
                {
                    continue;
                }

                created.Add((output, child));
                // New keys are added next to the superseded ones, so if a later output fails, the
                // next run counts this run's partial children as superseded too and recycles them
                // once it succeeds.
                state.MediaKeys.Add(child.Key);

                // Persist after each file so a later failure does not orphan the ones already created
                // without them being registered on the owning video.
                media.SetValue("qencodeLocalRenditions", state.Serialize());
                _mediaService.Save(media);
            }

            // Reached only when every output had a blank URL or there were no outputs at all.
            if (created.Count == 0)
            {
                RecycleRenditions(supersededRenditions, media.Id);

                media.SetValue("qencodeLocalRenditions", null);
                _transcodingService.MarkFailed(
                    media,
                    "local_import_failed",
                    "None of the transcoded outputs could be downloaded into the media library.");
                return;
            }

            // URLs must point at the new children before the old ones are recycled.
            ApplyImportedUrls(media, created);

            // The new files are in place and URLs reference them.
            RecycleRenditions(supersededRenditions, media.Id);

            // Resets the retry counters and keeps only this run's children, which the next import
            // will treat as its superseded generation.
            state.State = null;
            state.Outputs.Clear();
            state.Attempts = 0;
            state.FirstSeenUtc = null;
            state.MediaKeys = created.Select(c => c.Child.Key).ToList();

            // The state, URLs and status are written in this single save, which is the commit
            // point for the whole import.
            media.SetValue("qencodeLocalRenditions", state.Serialize());
            media.SetValue("qencodeStatus", "completed");
            _mediaService.Save(media);

            _logger.LogInformation(
                "Imported {Count} Qencode output(s) into the media library as children of media {MediaId}",
                created.Count,
                media.Id);
        }
        catch (Exception ex)
        {
            // Cancellation lands here too (a download timeout or the host stopping), so a
            // cancelled run gives up its "importing" claim as well.
            _logger.LogError(
                ex,
                "Local import failed for media {MediaId}; it will be retried",
                media.Id);

            // Leave the state pending so the next sweep retries; successfully created files are
            // already listed in state.MediaKeys.
            state.State = "pending";
            // Attempts keeps its raised value, so repeated failures eventually reach
            // IsUnrecoverable's limit.
            media.SetValue("qencodeLocalRenditions", state.Serialize());
            _mediaService.Save(media);
        }
    }

    /// <summary>
    /// Returns an empty list when the video media type does not exist.
    /// </summary>
    public IReadOnlyList<Guid> FindAwaitingImport()
    {
        var videoType = _mediaTypeService.Get("umbracoMediaVideo");
        if (videoType is null)
        {
            return Array.Empty<Guid>();
        }

        var keys = new List<Guid>();

        long pageIndex = 0;
        long totalRecords;

        do
        {
            // Pages hold 100 items; with 250 records, pages 0, 1 and 2 are read, then 3 × 100 ≥
            // 250 ends the loop.
            IEnumerable<IMedia> videos = _mediaService.GetPagedOfType(
                videoType.Id,
                pageIndex,
                100,
                out totalRecords);

            foreach (IMedia video in videos)
            {
                if (video.Trashed)
                {
                    continue;
                }

                QencodeLocalRenditionState? state = QencodeLocalRenditionState.TryParse(
                    video.GetValue<string>("qencodeLocalRenditions"));

                if (state?.IsAwaitingImport == true)
                {
                    keys.Add(video.Key);
                }
            }

            pageIndex++;
        }
        while (pageIndex * 100 < totalRecords);

        return keys;
    }

    // Transcoded assets stay downloadable for about a day.
    internal bool IsUnrecoverable(QencodeLocalRenditionState state, out string reason)
    {
        // A missing or non-positive setting falls back to 3 attempts.
        int maxAttempts = _settings.LocalImportMaxAttempts > 0
            ? _settings.LocalImportMaxAttempts
            : 3;

        if (state.Attempts > maxAttempts)
        {
            reason = $"the transcoded outputs could not be downloaded after {maxAttempts} attempt(s).";
            return true;
        }

        // When FirstSeenUtc has no value, only the attempt limit applies.
        if (state.FirstSeenUtc is { } firstSeen
            && DateTime.UtcNow - firstSeen > OutputUrlLifetime)
        {
            reason = "Qencode's temporary output URLs expired before the files could be downloaded. Re-process the video.";
            return true;
        }

        reason = string.Empty;
        return false;
    }

    /// <summary>
    /// Sets qencodeCdnUrls and the primary and subtitles URLs. A run without a video or subtitles
    /// clears that URL, because the previous generation it pointed at is recycled. If several
    /// subtitle outputs exist, the last one wins.
    /// </summary>
    private void ApplyImportedUrls(IMedia media, IReadOnlyList<(QencodeLocalOutput Output, IMedia Child)> created)
    {
        var renditions = new List<QencodeCdnEntry>();
        string? subtitlesUrl = null;

        foreach (var (output, child) in created)
        {
            // A child with no resolvable file URL is left out of the list and its kind's URL is
            // not set from it.
            string? childUrl = GetMediaFileUrl(child);
            if (string.IsNullOrEmpty(childUrl))
            {
                _logger.LogWarning(
                    "Imported media {ChildId} has no resolvable file URL and was left out of the rendition list",
                    child.Id);
                continue;
            }

            if (output.Kind == "subtitles")
            {
                subtitlesUrl = childUrl;
                continue;
            }

            renditions.Add(new QencodeCdnEntry
            {
                Width = output.Width,
                Height = output.Height,
                Url = childUrl,
                Kind = output.Kind,
            });
        }

        // Videos come first, tallest first, and then the other kinds in import order; heights 480,
        // 1080, 720 become 1080, 720, 480.
        var ordered = renditions
            .Where(e => string.Equals(e.Kind, "video", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(e => e.Height)
            .Concat(renditions.Where(e => !string.Equals(e.Kind, "video", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        media.SetValue("qencodeCdnUrls", JsonSerializer.Serialize(ordered));

        // The primary URL is the tallest video, because of the ordering above.
        string? primaryUrl = ordered.FirstOrDefault(
            e => string.Equals(e.Kind, "video", StringComparison.OrdinalIgnoreCase))?.Url;

        media.SetValue("qencodePrimaryUrl", primaryUrl);
        media.SetValue("qencodeSubtitlesUrl", subtitlesUrl);
    }

    /// <summary>
    /// Returns null for a blank URL; any other failure propagates to ImportAsync, and the temp file
    /// is deleted either way.
    /// </summary>
    private async Task<IMedia?> ImportOutputAsync(
        IMedia parent,
        QencodeLocalOutput output,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(output.Url))
        {
            return null;
        }

        // The temp file and the stored filename get the same extension.
        string extension = ResolveExtension(output);
        string name = BuildRenditionName(parent.Name, output);

        string filename = _shortStringHelper.CleanStringForSafeFileName(name) + extension;

        // A random name keeps concurrent downloads from sharing a temp file.
        string tempPath = Path.Combine(Path.GetTempPath(), $"qencode-{Guid.NewGuid():N}{extension}");

        try
        {
            await DownloadToFileAsync(output.Url, tempPath, cancellationToken);

            // Videos and subtitles become File media; every other kind is stored as Image.
            string mediaTypeAlias = output.Kind switch
            {
                "video" => Constants.Conventions.MediaTypes.File,
                "subtitles" => Constants.Conventions.MediaTypes.File,
                _ => Constants.Conventions.MediaTypes.Image,
            };

            // The child is saved only after its file value is set below.
            IMedia child = _mediaService.CreateMedia(
                name,
                parent,
                mediaTypeAlias);

            // The stream is disposed before the finally block deletes the temp file.
            await using (FileStream stream = File.OpenRead(tempPath))
            {
                // Writes the value and copies the file through the configured storage provider,
                // which for a remote provider (Umbraco Cloud / Azure Blob) uploads it to blob storage.
                child.SetValue(
                    _mediaFileManager,
                    _mediaUrlGenerators,
                    _shortStringHelper,
                    _contentTypeBaseServiceProvider,
                    Constants.Conventions.Media.File,
                    filename,
                    stream);
            }

            _mediaService.Save(child);

            _logger.LogDebug(
                "Imported Qencode output ({Kind}) as media {ChildId} '{Name}' under media {ParentId}",
                output.Kind,
                child.Id,
                name,
                parent.Id);

            return child;
        }
        finally
        {
            TryDeleteTempFile(tempPath);
        }
    }

    /// <summary>
    /// ResponseHeadersRead streams the body to disk instead of buffering a whole video in memory; a
    /// non-success status throws, and ImportAsync treats that as a retryable failure.
    /// </summary>
    private async Task DownloadToFileAsync(string url, string destinationPath, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _httpClientFactory
            .CreateClient(DownloadHttpClientName)
            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        response.EnsureSuccessStatusCode();

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using FileStream destination = File.Create(destinationPath);
        await source.CopyToAsync(destination, cancellationToken);
    }

    /// <summary>
    /// A null result makes ApplyImportedUrls skip the child.
    /// </summary>
    private string? GetMediaFileUrl(IMedia media)
    {
        // TryGetMediaPath resolves the file property through the configured provider.
        return media.TryGetMediaPath(Constants.Conventions.Media.File, _mediaUrlGenerators, out string? url)
            ? url
            : null;
    }

    /// <summary>
    /// Keys that are missing or already trashed are skipped, so running this again on the same keys
    /// recycles nothing twice.
    /// </summary>
    private void RecycleRenditions(IReadOnlyCollection<Guid> mediaKeys, int parentMediaId)
    {
        foreach (Guid key in mediaKeys)
        {
            IMedia? child = _mediaService.GetById(key);

            if (child is null || child.Trashed)
            {
                continue;
            }

            _mediaService.MoveToRecycleBin(child);

            _logger.LogDebug(
                "Recycled superseded Qencode rendition {RenditionId} of media {ParentId}",
                child.Id,
                parentMediaId);
        }
    }

    /// <summary>
    /// An IOException is logged rather than rethrown, so a leftover temp file does not fail the
    /// import.
    /// </summary>
    private void TryDeleteTempFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Could not delete temporary download file {Path}", path);
        }
    }

    internal static string BuildRenditionName(string? parentName, QencodeLocalOutput output)
    {
        // Examples: "Clip 720p", "Clip rendition" when the height is 0, "Clip subtitles", and
        // "Clip small thumbnail" for Kind "bellenor-thumb-small".
        string baseName = string.IsNullOrWhiteSpace(parentName) ? "Video" : parentName.Trim();

        if (output.Kind == "subtitles")
        {
            return baseName + " subtitles";
        }

        if (output.Kind == "video")
        {
            return output.Height > 0
                ? baseName + " " + output.Height.ToString(CultureInfo.InvariantCulture) + "p"
                : baseName + " rendition";
        }

        // Any kind other than "subtitles" or "video" is named as a thumbnail; the prefix match
        // ignores case, but the two kind checks above do not.
        string thumbnailTag = output.Kind.StartsWith(ThumbnailTagPrefix, StringComparison.OrdinalIgnoreCase)
            ? output.Kind[ThumbnailTagPrefix.Length..]
            : output.Kind;

        return baseName + " " + thumbnailTag + " thumbnail";
    }

    /// <summary>
    /// Takes the extension from the URL path, ignoring the query string, when it is one to four
    /// letters or digits after the dot; "/clip.MP4?sig=x" gives ".mp4".
    /// </summary>
    internal static string ResolveExtension(QencodeLocalOutput output)
    {
        if (Uri.TryCreate(output.Url, UriKind.Absolute, out Uri? outputUrl))
        {
            string urlExtension = Path.GetExtension(outputUrl.AbsolutePath);

            if (urlExtension is { Length: > 1 and <= 5 } && urlExtension.Skip(1).All(char.IsLetterOrDigit))
            {
                return urlExtension.ToLowerInvariant();
            }
        }

        // Used for relative or unparsable URLs and for extensions such as ".backup" that are too
        // long.
        return output.Kind switch
        {
            "subtitles" => ".vtt",
            "video" => ".mp4",
            _ => ".jpg",
        };
    }
}
