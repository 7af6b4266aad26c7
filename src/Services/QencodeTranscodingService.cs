/*
 * Starts Qencode transcoding jobs for Umbraco media items and tracks their progress entirely
 * through properties stored on the media item. StartAsync checks configuration and the media's
 * current state, resolves the source URL and an optional account template, then gets an access
 * token, creates a task and starts encoding, and finally saves the task token and the
 * "transcoding" status. GetStatusAsync calls Qencode while the stored status is transcoding, a
 * task token exists and no local import is pending. On completion it either writes CDN URLs,
 * duration and extra outputs (remote storage) or records pending outputs and hands the media key
 * to the import queue (local storage). Every result is rebuilt from the saved properties by
 * ReadStoredStatus, so those properties are the state shared between calls.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bellenor.Umbraco.Qencode.Core.Configuration;
using Bellenor.Umbraco.Qencode.Core.Models;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Service for transcoding media using Qencode API
/// </summary>
public sealed class QencodeTranscodingService : IQencodeTranscodingService
{
    /// <summary>
    /// Value kept in the qencodeStatus property while a job runs. StartAsync and GetStatusAsync
    /// compare it case-insensitively.
    /// </summary>
    private const string StatusTranscoding = "transcoding";

    private readonly IQencodeApiClient _qencodeClient;
    private readonly IQencodeAccountApiClient _accountApiClient;
    private readonly IQencodeQueryBuilder _queryBuilder;
    private readonly IMediaService _mediaService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Takes media keys of local-storage jobs whose outputs still need importing. Both
    /// GetStatusAsync and ApplyLocalPendingStatus enqueue into it.
    /// </summary>
    private readonly IQencodeLocalImportQueue _localImportQueue;
    private readonly ILogger<QencodeTranscodingService> _logger;
    private readonly QencodeSettings _settings;

    public QencodeTranscodingService(
        IQencodeApiClient qencodeClient,
        IQencodeAccountApiClient accountApiClient,
        IQencodeQueryBuilder queryBuilder,
        IMediaService mediaService,
        IHttpContextAccessor httpContextAccessor,
        IQencodeLocalImportQueue localImportQueue,
        IOptions<QencodeSettings> settings,
        ILogger<QencodeTranscodingService> logger)
    {
        _qencodeClient = qencodeClient;
        _accountApiClient = accountApiClient;
        _queryBuilder = queryBuilder;
        _mediaService = mediaService;
        _httpContextAccessor = httpContextAccessor;
        _localImportQueue = localImportQueue;
        _logger = logger;
        // Settings are read once here, and every member works from this copy.
        _settings = settings.Value;
    }

    /// <summary>
    /// Problems with configuration or state come back as QencodeStartResult values rather than
    /// exceptions. The checks run in order: API key, template or default query, running job, source
    /// URL, manual overrides, template fetch. Only the later network steps sit inside the try
    /// block. The caller's options object can be changed along the way.
    /// </summary>
    public async Task<QencodeStartResult> StartAsync(IMedia media, QencodeProcessOptions options, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_settings.ApiKey))
        {
            _logger.LogWarning("Qencode API key not configured. Cannot process media {MediaId}", media.Id);
            return QencodeStartResult.NotConfigured;
        }

        // No template selected and no default query configured → nothing to encode against
        if (string.IsNullOrWhiteSpace(options.TemplateId) &&
            string.IsNullOrWhiteSpace(_settings.TranscodingQuery))
        {
            _logger.LogWarning("Qencode transcoding query not configured. Cannot process media {MediaId}", media.Id);
            return QencodeStartResult.NotConfigured;
        }

        // A job recorded as running blocks a second start. The block lasts until the stored status
        // moves away from "transcoding", for example through MarkFailed or completion.
        var currentStatus = media.GetValue<string>("qencodeStatus");
        if (string.Equals(currentStatus, StatusTranscoding, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Process rejected for media {MediaId}: already transcoding", media.Id);
            return QencodeStartResult.AlreadyInProgress;
        }

        // The source comes from umbracoFile, and relative paths are made absolute with GetBaseUrl.
        // A missing base URL therefore also ends in SourceMissing.
        var sourceUrl = GetMediaUrl(media);

        if (string.IsNullOrEmpty(sourceUrl))
        {
            _logger.LogWarning("Could not determine source URL for media {MediaId}", media.Id);
            return QencodeStartResult.SourceMissing;
        }

        // Manual uploads always win over auto-generated renditions: a custom
        // poster/captions file is considered the editor's editorial choice and
        // Qencode generation is skipped to avoid overwriting it.
        if (options.GenerateThumbnails && HasManualPoster(media))
        {
            // The flag is cleared on the caller's own options object. The qencodeModes value
            // serialized after a successful start therefore records the reduced set.
            options.GenerateThumbnails = false;
            _logger.LogInformation("Manual poster present for media {MediaId}; skipping auto thumbnail generation", media.Id);
        }

        if (options.GenerateSubtitles && HasManualCaptions(media))
        {
            options.GenerateSubtitles = false;
            _logger.LogInformation("Manual captions present for media {MediaId}; skipping auto subtitle generation", media.Id);
        }

        JsonObject? templateQuery = null;
        if (!string.IsNullOrWhiteSpace(options.TemplateId))
        {
            var template = await _accountApiClient.GetTemplateAsync(options.TemplateId, cancellationToken);
            // The template must carry a JSON object under Query["query"]. A null template, a null
            // Query or a non-object "query" all fail here, before any Qencode task is created.
            if (template?.Query?["query"] is not JsonObject q)
            {
                _logger.LogError(
                    "Failed to resolve Qencode template {TemplateId} for media {MediaId}",
                    options.TemplateId, media.Id);
                return QencodeStartResult.TemplateFetchFailed;
            }
            templateQuery = q;
        }

        // Any exception from the network steps becomes ApiError. Nothing is saved to the media in
        // that case.
        try
        {
            // Get access token
            var accessToken = await _qencodeClient.GetAccessTokenAsync(cancellationToken);
            if (accessToken == null)
            {
                _logger.LogError("Failed to get Qencode access token for media {MediaId}", media.Id);
                return QencodeStartResult.ApiError;
            }

            // Create task
            var taskResponse = await _qencodeClient.CreateTaskAsync(accessToken, cancellationToken);
            if (taskResponse?.TaskToken == null)
            {
                _logger.LogError("Failed to create Qencode task for media {MediaId}", media.Id);
                return QencodeStartResult.ApiError;
            }

            // The callback URL is null when no base URL can be found, and it is passed to the
            // query builder as is.
            var callbackUrl = BuildCallbackUrl(media.Id);
            var destinationFolderPath = BuildDestinationFolderPath(media);
            var transcodingQuery = _queryBuilder.Build(sourceUrl, callbackUrl, options, templateQuery, destinationFolderPath);

            // Start encoding
            var started = await _qencodeClient.StartEncodeAsync(taskResponse.TaskToken, transcodingQuery, cancellationToken);
            if (!started)
            {
                _logger.LogError("Failed to start Qencode encoding for media {MediaId}", media.Id);
                return QencodeStartResult.ApiError;
            }

            // Properties are written only after Qencode accepted the encode. A failure at any
            // earlier step leaves the media untouched.
            media.SetValue("qencodeTaskToken", taskResponse.TaskToken);
            media.SetValue("qencodeStatus", StatusTranscoding);
            media.SetValue("qencodeModes", JsonSerializer.Serialize(options));
            // The null-conditional chain stores "true", "false" or null. ParseHasAudio reads back
            // exactly these lowercase strings.
            media.SetValue("qencodeHasAudio", DetermineHasAudio(transcodingQuery)?.ToString().ToLowerInvariant());
            // Clearing the old error keeps a previous failure message from showing on the new run.
            media.SetValue("qencodeErrorMessage", null);
            _mediaService.Save(media);

            _logger.LogInformation(
                "Started Qencode transcoding for media {MediaId} with task {TaskToken} (subtitles={Subs}, thumbnails={Thumbs})",
                media.Id,
                taskResponse.TaskToken,
                options.GenerateSubtitles,
                options.GenerateThumbnails);

            return QencodeStartResult.Started;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting transcoding for media {MediaId}", media.Id);
            return QencodeStartResult.ApiError;
        }
    }

    /// <summary>
    /// Returns a status snapshot and may update and save the media as a side effect. The network
    /// call is made only for a job stored as running that is not awaiting local import.
    /// </summary>
    public async Task<QencodeMediaStatus> GetStatusAsync(IMedia media, CancellationToken cancellationToken = default)
    {
        // A media item never processed has no status value and is reported as "idle".
        var status = media.GetValue<string>("qencodeStatus") ?? "idle";
        var taskToken = media.GetValue<string>("qencodeTaskToken");

        if (!string.Equals(status, StatusTranscoding, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(taskToken))
        {
            // Media that is idle, completed or failed, or has no task token, is answered from
            // stored properties without contacting Qencode.
            return ReadStoredStatus(media, status);
        }

        // Local-mode jobs whose outputs are awaiting import are handed to the
        // import queue instead of asking Qencode for the status again.
        var localState = QencodeLocalRenditionState.TryParse(media.GetValue<string>("qencodeLocalRenditions"));
        if (localState != null && localState.IsAwaitingImport)
        {
            // Each poll in this state enqueues the key again and reports the job as still
            // transcoding.
            _localImportQueue.Enqueue(media.Key);
            return ReadStoredStatus(media, StatusTranscoding);
        }

        var qencodeStatus = await _qencodeClient.GetStatusAsync(taskToken, cancellationToken);

        if (qencodeStatus == null)
        {
            // A null response from the client leaves stored data unchanged, and the last stored
            // status is reported.
            return ReadStoredStatus(media, status);
        }

        if (qencodeStatus.Error != 0)
        {
            // Any nonzero Qencode error code marks the media failed. The code becomes invariant
            // text, so 5 becomes "5".
            MarkFailed(
                media,
                qencodeStatus.Error.ToString(CultureInfo.InvariantCulture),
                qencodeStatus.ErrorDescription);
            return ReadStoredStatus(media, "failed");
        }

        if (string.Equals(qencodeStatus.Status, "completed", StringComparison.OrdinalIgnoreCase) &&
            qencodeStatus.Videos is { Length: > 0 })
        {
            // In local storage mode the status stays "transcoding" after Qencode finishes, because
            // outputs still have to be imported into the media library.
            if (_settings.StorageMode == QencodeStorageMode.Local)
            {
                ApplyLocalPendingStatus(media, qencodeStatus);
                return ReadStoredStatus(media, StatusTranscoding);
            }

            ApplyCompletedStatus(media, qencodeStatus);
            return ReadStoredStatus(media, "completed");
        }

        if (string.Equals(qencodeStatus.Status, "completed", StringComparison.OrdinalIgnoreCase))
        {
            // A completed job with no video entries is treated as a failure rather than a success
            // with nothing to show.
            MarkFailed(media, "no_videos", "Qencode reported the job complete but returned no video URLs.");
            return ReadStoredStatus(media, "failed");
        }

        // Still in progress: the stored fields are returned with Qencode's live percentage added,
        // and nothing is saved.
        var result = ReadStoredStatus(media, status);
        result.Percent = qencodeStatus.Percent;
        return result;
    }

    /// <summary>
    /// Public so other code can record a failure. It overwrites status and error message and saves
    /// the media immediately.
    /// </summary>
    public void MarkFailed(IMedia media, string errorCode, string? errorMessage)
    {
        media.SetValue("qencodeStatus", "failed");
        media.SetValue("qencodeErrorMessage", FormatErrorMessage(errorCode, errorMessage));
        _mediaService.Save(media);

        _logger.LogError(
            "Qencode transcoding failed for media {MediaId}. Error: {ErrorCode} - {ErrorMessage}",
            media.Id,
            errorCode,
            errorMessage);
    }

    /// <summary>
    /// Builds the text stored in qencodeErrorMessage. Code "5" with message "Bad input" gives "Bad
    /// input (code 5)". A message alone is returned as is, and a code alone is returned as is. A
    /// message that is only whitespace counts as absent. With neither, the fixed fallback sentence
    /// is returned.
    /// </summary>
    internal static string? FormatErrorMessage(string? errorCode, string? errorMessage)
    {
        var hasMessage = !string.IsNullOrWhiteSpace(errorMessage);
        var hasCode = !string.IsNullOrWhiteSpace(errorCode);

        if (hasMessage && hasCode)
        {
            return errorMessage + " (code " + errorCode + ")";
        }
        if (hasMessage)
        {
            return errorMessage;
        }
        if (hasCode)
        {
            return errorCode;
        }
        return "Qencode reported a failure with no further detail.";
    }

    /// <summary>
    /// The status string is passed in, but every other field is read from the media. After the
    /// Apply methods set values, the returned snapshot reflects them.
    /// </summary>
    private QencodeMediaStatus ReadStoredStatus(IMedia media, string status)
    {
        var captionsOverride = GetCaptionsOverrideUrl(media);
        var generatedSubtitles = media.GetValue<string>("qencodeSubtitlesUrl");
        return new QencodeMediaStatus
        {
            Status = status,
            Name = media.Name,
            ThumbnailUrl = GetThumbnailUrl(media),
            PrimaryUrl = media.GetValue<string>("qencodePrimaryUrl"),
            Duration = media.GetValue<string>("qencodeDuration"),
            HasThumbnails = HasManualPoster(media) || HasThumbnailCdnEntry(media),
            HasSubtitles = !string.IsNullOrEmpty(captionsOverride) || !string.IsNullOrEmpty(generatedSubtitles),
            // Manual captions trump generated ones, so the override wins here too.
            SubtitlesUrl = captionsOverride ?? generatedSubtitles,
            HasAudio = ParseHasAudio(media.GetValue<string>("qencodeHasAudio")),
            ErrorMessage = media.GetValue<string>("qencodeErrorMessage")
        };
    }

    /// <summary>
    /// Decides whether the produced renditions will contain an audio track,
    /// based on how the biggest mp4 (the one that populates qencodePrimaryUrl)
    /// was configured. If "audio_mute" is set on that entry the file has no audio.
    /// Returns null when the query has no mp4 entry to introspect.
    /// </summary>
    internal static bool? DetermineHasAudio(JsonObject query)
    {
        // Example: format entries mp4 at height 720 and mp4 at height "1080" select the 1080
        // entry. If its audio_mute is 1 the result is false; if it is absent or 0 the result is
        // true. A non-integer audio_mute value also yields true. Among equal heights the first
        // listed entry wins, because the ordering is stable.
        if (query["format"] is not JsonArray formatArray) return null;

        var primary = formatArray
            .OfType<JsonObject>()
            .Where(entry => string.Equals(entry["output"]?.GetValue<string>(), "mp4", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(entry => ParseHeight(entry["height"]))
            .FirstOrDefault();

        if (primary is null) return null;

        return !(primary["audio_mute"] is JsonValue jsonValue
                 && jsonValue.TryGetValue<int>(out var muted)
                 && muted != 0);
    }

    /// <summary>
    /// Accepts either a JSON number or a numeric string. Anything else, including a missing height,
    /// counts as 0, so such entries sort last.
    /// </summary>
    private static int ParseHeight(JsonNode? node)
    {
        if (node is not JsonValue value) return 0;
        if (value.TryGetValue<int>(out var numeric)) return numeric;
        if (value.TryGetValue<string>(out var text) && int.TryParse(text, out var parsed)) return parsed;
        return 0;
    }

    /// <summary>
    /// Only the exact lowercase strings written by StartAsync map to a value. Null, empty or any
    /// other text gives null, meaning unknown.
    /// </summary>
    internal static bool? ParseHasAudio(string? raw) => raw switch
    {
        "true" => true,
        "false" => false,
        _ => null
    };

    /// <summary>
    /// True when the stored CDN list has any non-video entry, such as a thumbnail or a tagged
    /// image. Missing or unparsable JSON gives false instead of throwing.
    /// </summary>
    private static bool HasThumbnailCdnEntry(IMedia media)
    {
        var raw = media.GetValue<string>("qencodeCdnUrls");
        if (string.IsNullOrEmpty(raw)) return false;
        try
        {
            var entries = JsonSerializer.Deserialize<List<QencodeCdnEntry>>(raw);
            return entries?.Any(e => !string.Equals(e.Kind, "video", StringComparison.OrdinalIgnoreCase)) == true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Records every Qencode output as pending for the import queue. Videos take Meta dimensions in
    /// preference to the top-level ones. Images get their UserTag as kind, or "thumbnail" when it
    /// is empty. The generated subtitle file is added too. URLs are stored without the private CDN
    /// rewrite, and the qencodeStatus property is not changed here.
    /// </summary>
    private void ApplyLocalPendingStatus(IMedia media, QencodeTaskStatus status)
    {
        var existing = QencodeLocalRenditionState.TryParse(media.GetValue<string>("qencodeLocalRenditions"));
        var outputs = status.Videos
            .Where(v => !string.IsNullOrEmpty(v.Url))
            .Select(v => new QencodeLocalOutput
            {
                Width = v.Meta?.Width ?? v.Width,
                Height = v.Meta?.Height ?? v.Height,
                Url = v.Url,
                Kind = "video"
            })
            .Concat((status.Images ?? Array.Empty<QencodeImage>())
                .Where(i => !string.IsNullOrEmpty(i.Url))
                .Select(i => new QencodeLocalOutput
                {
                    Width = i.Meta?.Width ?? 0,
                    Height = i.Meta?.Height ?? 0,
                    Url = i.Url,
                    Kind = string.IsNullOrEmpty(i.UserTag) ? "thumbnail" : i.UserTag
                }))
            .ToList();

        var subs = GetGeneratedSubtitlesUrl(status);
        if (!string.IsNullOrEmpty(subs))
        {
            // The subtitle output carries no dimensions.
            outputs.Add(new QencodeLocalOutput { Url = subs, Kind = "subtitles" });
        }

        // FirstSeenUtc is reset to the current time every time this runs for the media. Previously
        // imported media keys are carried over.
        var state = new QencodeLocalRenditionState
        {
            State = "pending",
            FirstSeenUtc = DateTime.UtcNow,
            Outputs = outputs,
            // Preserve any media keys already imported so we don't duplicate.
            MediaKeys = existing?.MediaKeys ?? new List<Guid>()
        };
        media.SetValue("qencodeLocalRenditions", state.Serialize());
        ApplyDuration(media, status);
        CaptureUnmodelledOutputs(media, status);
        _mediaService.Save(media);

        _logger.LogInformation(
            "Qencode job complete for media {MediaId}; queued {Count} output(s) for import into the media library",
            media.Id, outputs.Count);

        // The media is saved before its key is enqueued.
        _localImportQueue.Enqueue(media.Key);
    }

    /// <summary>
    /// Stores the finished renditions for remote storage. Videos are sorted by height descending,
    /// so heights 480, 1080 and 720 are stored as 1080, 720, 480. Thumbnails keep Qencode's order
    /// and follow the videos in the combined list. Every URL passes through ApplyPrivateCdnDomain.
    /// </summary>
    private void ApplyCompletedStatus(IMedia media, QencodeTaskStatus status)
    {
        // Apply optional alternate private-CDN domain (used by sites that
        // serve media through their own domain in front of the Qencode CDN).
        var videoEntries = status.Videos
            .Where(v => !string.IsNullOrEmpty(v.Url))
            .Select(v => new QencodeCdnEntry
            {
                Width = v.Meta?.Width ?? v.Width,
                Height = v.Meta?.Height ?? v.Height,
                Url = ApplyPrivateCdnDomain(v.Url!),
                Kind = "video"
            })
            .OrderByDescending(v => v.Height)
            .ToList();

        var thumbnailEntries = (status.Images ?? Array.Empty<QencodeImage>())
            .Where(i => !string.IsNullOrEmpty(i.Url))
            .Select(i => new QencodeCdnEntry
            {
                Width = i.Meta?.Width ?? 0,
                Height = i.Meta?.Height ?? 0,
                Url = ApplyPrivateCdnDomain(i.Url!),
                Kind = string.IsNullOrEmpty(i.UserTag) ? "thumbnail" : i.UserTag
            })
            .ToList();

        // Videos come first in the stored list. GetThumbnailUrl and HasThumbnailCdnEntry look past
        // them for the first non-video entry.
        var combined = videoEntries.Concat(thumbnailEntries).ToList();

        media.SetValue("qencodeCdnUrls", JsonSerializer.Serialize(combined));

        // The tallest video becomes the primary URL. If no video has a URL, any previous
        // qencodePrimaryUrl is kept.
        var primaryUrl = videoEntries.FirstOrDefault()?.Url;
        if (!string.IsNullOrEmpty(primaryUrl))
        {
            media.SetValue("qencodePrimaryUrl", primaryUrl);
        }

        ApplyDuration(media, status);
        CaptureAuxiliaryOutputs(media, status);
        // Status is set to completed after all output properties, and a single Save persists them
        // together.
        media.SetValue("qencodeStatus", "completed");
        _mediaService.Save(media);

        _logger.LogInformation(
            "Processed {VideoCount} videos and {ThumbnailCount} thumbnails for media {MediaId}. Primary URL: {PrimaryUrl}",
            videoEntries.Count,
            thumbnailEntries.Count,
            media.Id,
            primaryUrl);
    }

    /// <summary>
    /// The subtitle URL is rewritten to the private CDN domain like the other outputs. It is stored
    /// only when Qencode produced one, so an older value is otherwise kept.
    /// </summary>
    private void CaptureAuxiliaryOutputs(IMedia media, QencodeTaskStatus status)
    {
        var subUrl = GetGeneratedSubtitlesUrl(status);
        if (!string.IsNullOrEmpty(subUrl))
        {
            var resolved = ApplyPrivateCdnDomain(subUrl);
            media.SetValue("qencodeSubtitlesUrl", resolved);
            _logger.LogInformation(
                "Captured Qencode subtitles URL for media {MediaId}: {SubtitlesUrl}",
                media.Id, resolved);
        }

        CaptureUnmodelledOutputs(media, status);
    }

    /// <summary>
    /// Picks the first text output that has both a base URL and a VTT file name, joined with a
    /// slash. A base ending in "subs" and the name "en.vtt" give ".../subs/en.vtt".
    /// </summary>
    private static string? GetGeneratedSubtitlesUrl(QencodeTaskStatus status)
    {
        var subtitle = status.Texts?.FirstOrDefault(t =>
            !string.IsNullOrEmpty(t.Url) && !string.IsNullOrEmpty(t.Storage?.Names?.Vtt));
        return subtitle is null ? null : $"{subtitle.Url}/{subtitle.Storage!.Names!.Vtt}";
    }

    private void ApplyDuration(IMedia media, QencodeTaskStatus status)
    {
        // Max throws on an empty sequence. Both callers reach this only after GetStatusAsync has
        // checked that Videos has at least one entry.
        var maxDuration = status.Videos.Max(v => v.Duration);
        if (maxDuration > 0)
        {
            // Stored as whole seconds using Math.Round's default to-even rounding, so 12.5 becomes
            // "12" and 13.5 becomes "14".
            media.SetValue("qencodeDuration", ((int)Math.Round(maxDuration)).ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            // A zero or negative duration leaves any previous qencodeDuration untouched.
            _logger.LogWarning("Metadata duration unavailable for media {MediaId}", media.Id);
        }
    }

    private void CaptureUnmodelledOutputs(IMedia media, QencodeTaskStatus status)
    {
        // Extra response fields not mapped to a model are stored whole as JSON, replacing any
        // earlier value.
        if (status.AdditionalData is not { Count: > 0 }) return;

        var json = JsonSerializer.Serialize(status.AdditionalData);
        media.SetValue("qencodeOutputsJson", json);

        _logger.LogInformation(
            "Qencode returned additional output fields for media {MediaId}: {Fields}. Stored in qencodeOutputsJson",
            media.Id,
            string.Join(", ", status.AdditionalData.Keys));
    }

    /// <summary>
    /// Replaces the host in the URL with the configured private CDN domain if set, keeping the
    /// URL's scheme, path and query.
    /// </summary>
    private string ApplyPrivateCdnDomain(string url)
    {
        // With no domain configured, URLs pass through unchanged.
        if (string.IsNullOrEmpty(_settings.PrivateCdnDomain))
        {
            return url;
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // Scheme, path and query are kept. The host and any port are replaced by the
            // configured domain, with a trailing slash trimmed. A URL that cannot be parsed as
            // absolute is returned unchanged.
            return $"{uri.Scheme}://{_settings.PrivateCdnDomain.TrimEnd('/')}{uri.PathAndQuery}";
        }

        return url;
    }

    /// <summary>
    /// Presence checks use only a non-whitespace property value and do not resolve a URL. This is
    /// why HasManualPoster and GetThumbnailUrl can disagree on malformed values.
    /// </summary>
    private static bool HasManualPoster(IMedia media)
        => !string.IsNullOrWhiteSpace(media.GetValue<string>("qencodePoster"));

    private static bool HasManualCaptions(IMedia media)
        => !string.IsNullOrWhiteSpace(media.GetValue<string>("captionsFile"));

    private string? GetCaptionsOverrideUrl(IMedia media) => GetUploadedFileUrl(media, "captionsFile");

    /// <summary>
    /// A manually uploaded poster takes precedence. Otherwise the first non-video CDN entry is
    /// used, and unparsable CDN JSON gives null.
    /// </summary>
    private string? GetThumbnailUrl(IMedia media)
    {
        var manual = GetUploadedFileUrl(media, "qencodePoster");
        if (!string.IsNullOrEmpty(manual)) return manual;

        var rawCdn = media.GetValue<string>("qencodeCdnUrls");
        if (string.IsNullOrEmpty(rawCdn)) return null;
        try
        {
            var entries = JsonSerializer.Deserialize<List<QencodeCdnEntry>>(rawCdn);
            return entries?.FirstOrDefault(e => !string.Equals(e.Kind, "video", StringComparison.OrdinalIgnoreCase))?.Url;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Turns the media's ancestor folders into a path, root first, ordered by Level. Spaces become
    /// hyphens and blank names are dropped. Ancestors "Videos" and "Product Demos" give
    /// "Videos/Product-Demos". No usable ancestors give null.
    /// </summary>
    private string? BuildDestinationFolderPath(IMedia media)
    {
        var ancestors = _mediaService.GetAncestors(media);
        var ancestorNames = ancestors
            .OrderBy(ancestor => ancestor.Level)
            .Select(ancestor => ancestor.Name?.Replace(' ', '-'))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();

        if (ancestorNames.Count == 0)
        {
            return null;
        }

        return string.Join('/', ancestorNames);
    }

    /// <summary>
    /// Media id 42 yields the base URL, with its trailing slash trimmed, followed by
    /// "/api/qencode/callback/42". Without a base URL, null is returned and no warning is logged.
    /// </summary>
    private string? BuildCallbackUrl(int mediaId)
    {
        var baseUrl = GetBaseUrl();
        if (baseUrl == null)
        {
            return null;
        }

        var callbackUrl = $"{baseUrl.TrimEnd('/')}/api/qencode/callback/{mediaId}";

        if (!string.IsNullOrWhiteSpace(_settings.CallbackSecret))
        {
            // The secret is escaped so characters such as & or = cannot break the query string.
            callbackUrl += "?secret=" + Uri.EscapeDataString(_settings.CallbackSecret);
        }
        else
        {
            _logger.LogWarning(
                "Bellenor:Qencode:CallbackSecret is not configured. The callback endpoint for media {MediaId} is unauthenticated",
                mediaId);
        }

        return callbackUrl;
    }

    private string? GetMediaUrl(IMedia mediaItem)
    {
        return GetUploadedFileUrl(mediaItem, "umbracoFile");
    }

    /// <summary>
    /// The property holds either a plain path or a JSON object whose "src" holds the path. A parse
    /// error or a missing "src" is logged and gives null.
    /// </summary>
    private string? GetUploadedFileUrl(IMedia mediaItem, string propertyAlias)
    {
        var jsonValue = mediaItem.GetValue<string>(propertyAlias);

        if (string.IsNullOrEmpty(jsonValue))
        {
            return null;
        }

        var url = jsonValue;

        // Handle case where the value is stored as JSON
        if (jsonValue.StartsWith('{'))
        {
            try
            {
                using var doc = JsonDocument.Parse(jsonValue);
                url = doc.RootElement.GetProperty("src").GetString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error parsing {PropertyAlias} JSON for media {MediaId}", propertyAlias, mediaItem.Id);
                return null;
            }
        }

        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        // If the URL is a full URL, return it as-is
        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }

        // For relative URLs, prepend the base URL
        var baseUrl = GetBaseUrl();
        if (string.IsNullOrEmpty(baseUrl))
        {
            _logger.LogWarning(
                "Could not determine base URL for media {MediaId}. Set Bellenor:Qencode:CallbackBaseUrl in appsettings if running behind a proxy",
                mediaItem.Id);
            return null;
        }

        // The stored relative path is appended directly, so it is expected to begin with a slash.
        return $"{baseUrl.TrimEnd('/')}{url}";
    }

    /// <summary>
    /// The configured CallbackBaseUrl takes precedence. Otherwise the current request's scheme and
    /// host are used. Outside an HTTP request, for example in background work, there is no base URL
    /// and null is returned.
    /// </summary>
    private string? GetBaseUrl()
    {
        // Configured value wins — needed when Umbraco runs behind a TLS-terminating proxy
        // and HttpContext.Request reports http:// instead of the externally-visible https://
        if (!string.IsNullOrWhiteSpace(_settings.CallbackBaseUrl))
        {
            return _settings.CallbackBaseUrl;
        }

        var request = _httpContextAccessor.HttpContext?.Request;
        if (request == null)
        {
            return null;
        }

        return $"{request.Scheme}://{request.Host}";
    }
}
