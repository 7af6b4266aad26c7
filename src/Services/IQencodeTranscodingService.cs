using Umbraco.Cms.Core.Models;
using Bellenor.Umbraco.Qencode.Core.Models;

namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Drives a Qencode transcode for a media item.
/// </summary>
public interface IQencodeTranscodingService
{
    /// <summary>
    /// Starts a transcode for the media item with the given per-video options.
    /// </summary>
    Task<QencodeStartResult> StartAsync(IMedia media, QencodeProcessOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current transcoding status of the media item, for polling.
    /// </summary>
    Task<QencodeMediaStatus> GetStatusAsync(IMedia media, CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks the media item's transcode as failed with the given error code and message.
    /// </summary>
    void MarkFailed(IMedia media, string errorCode, string errorMessage);
}
