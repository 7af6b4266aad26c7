using System.ComponentModel;

namespace Bellenor.Umbraco.Qencode.Core.Configuration;

/// <summary>
/// Bound from the "Bellenor:Qencode" configuration section; every property has a default, so an
/// empty section still binds.
/// </summary>
public class QencodeSettings
{
    /// <summary>
    /// How transcoded renditions get back into the media folder: served from the CDN, or
    /// downloaded into local media storage.
    /// </summary>
    [DefaultValue(QencodeStorageMode.Cdn)]
    public QencodeStorageMode StorageMode { get; set; }

    /// <summary>Qencode API key used to obtain an access token.</summary>
    [DefaultValue("")]
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Qencode transcoding query, a JSON array of transcoding directives.
    /// </summary>
    [DefaultValue("[{\"output\":\"mp4\",\"size\":\"1920x1080\",\"video_codec\":\"libx264\"}]")]
    public string TranscodingQuery { get; set; } = "[{\"output\":\"mp4\",\"size\":\"1920x1080\",\"video_codec\":\"libx264\"}]";

    /// <summary>Base URL for the Qencode API.</summary>
    [DefaultValue("https://api.qencode.com")]
    public string BaseUrl { get; set; } = "https://api.qencode.com";

    /// <summary>
    /// Base URL for Qencode's auth endpoint, which issues access tokens.
    /// </summary>
    [DefaultValue("https://auth.qencode.com")]
    public string AuthApiBaseUrl { get; set; } = "https://auth.qencode.com";

    /// <summary>
    /// Base URL for the Qencode account API, used to list and fetch transcoding templates.
    /// </summary>
    [DefaultValue("https://account-api.qencode.com")]
    public string AccountApiBaseUrl { get; set; } = "https://account-api.qencode.com";

    /// <summary>
    /// Optional common prefix used to identify templates shown in the picker. When set
    /// (non-empty) only templates whose name starts with this value are offered, matched
    /// case-insensitively; if none match, every template is offered. Leave empty to offer
    /// every template on the account.
    /// </summary>
    [DefaultValue("")]
    public string TemplatePrefix { get; set; } = string.Empty;

    /// <summary>
    /// Public CDN domain (no scheme or trailing slash) that Qencode serves the processed
    /// renditions from. Only applies when the source is CDN-hosted.
    /// </summary>
    [DefaultValue("")]
    public string PrivateCdnDomain { get; set; } = string.Empty;

    /// <summary>
    /// Media type aliases (case-insensitive, comma-separated) whose Qencode pickers should be backfilled with VideoManager/Poster on install/Reset. Empty = skip backfill.
    /// </summary>
    [DefaultValue("")]
    public string MediaTypeAliases { get; set; } = string.Empty;

    /// <summary>
    /// Source-file extension allow-list (comma-separated, leading dots optional, case-insensitive) applied by the <see cref="Bellenor.Umbraco.Qencode.Core.Services.IQencodeLocalImportService"/> sweep.
    /// </summary>
    [DefaultValue("")]
    public string FileExtensions { get; set; } = string.Empty;

    /// <summary>
    /// Absolute base URL Qencode calls back on to notify of job completion. Leave empty to
    /// build it from the current request; set it when behind a proxy or tunnel that doesn't
    /// forward the host. Qencode needs a publicly reachable host.
    /// </summary>
    [DefaultValue("")]
    public string CallbackBaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Shared secret added to the callback URL so webhooks from other senders are rejected.
    /// </summary>
    [DefaultValue("")]
    public string CallbackSecret { get; set; } = string.Empty;

    /// <summary>
    /// Language for generated subtitles, ISO 639 (e.g. "en", "de"). Leave empty to
    /// auto-detect. Only applies when subtitle generation is requested.
    /// </summary>
    [DefaultValue("")]
    public string SubtitleLanguage { get; set; } = string.Empty;

    /// <summary>
    /// Accuracy vs. speed for subtitle generation: accurate, balanced, or fast.
    /// </summary>
    [DefaultValue("balanced")]
    public string SubtitleMode { get; set; } = "balanced";

    /// <summary>
    /// Thumbnail image format when thumbnail generation is requested: jpg or png.
    /// </summary>
    [DefaultValue("jpg")]
    public string ThumbnailImageFormat { get; set; } = "jpg";

    /// <summary>
    /// Height in pixels (width scales proportionally) when thumbnail generation is requested.
    /// </summary>
    [DefaultValue(720)]
    public int ThumbnailHeight { get; set; } = 720;

    /// <summary>
    /// Capture position within the video when thumbnail generation is requested, as
    /// a 0–1 fraction of total runtime.
    /// </summary>
    [DefaultValue(0.5)]
    public double ThumbnailTime { get; set; } = 0.5;

    /// <summary>
    /// Minute budget for one local-storage rendition download (the HttpClient timeout).
    /// Values of zero or less fall back to 10.
    /// </summary>
    [DefaultValue(10)]
    public int LocalDownloadTimeoutMinutes { get; set; } = 10;

    /// <summary>
    /// How often (minutes) the abandoned-queue sweep re-runs.
    /// </summary>
    [DefaultValue(5)]
    public int LocalImportSweepMinutes { get; set; } = 5;

    /// <summary>
    /// Failed local imports are re-queued only while the attempt counter stays below this
    /// cap, so a persistently broken download can't loop forever.
    /// </summary>
    [DefaultValue(3)]
    public int LocalImportMaxAttempts { get; set; } = 3;
}
