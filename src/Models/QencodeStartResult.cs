namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// Started is the first member and the default value, so an unset result reads as success.
/// </summary>
public enum QencodeStartResult
{
    /// <summary>The task was created and the encode started.</summary>
    Started,

    /// <summary>
    /// This media item already has a transcode in flight, so no new task was created.
    /// Surfaced as HTTP 409.
    /// </summary>
    AlreadyInProgress,

    /// <summary>The Qencode API key or transcoding query is not configured.</summary>
    NotConfigured,

    /// <summary>The source video file could not be resolved from the media item.</summary>
    SourceMissing,

    /// <summary>A Qencode API call failed.</summary>
    ApiError,

    /// <summary>
    /// The selected transcoding template could not be loaded (deleted, or the account
    /// API is unavailable).
    /// </summary>
    TemplateFetchFailed,
}
