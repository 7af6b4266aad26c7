namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// A media item's transcoding state as the back office polls it.
/// </summary>
public class QencodeMediaStatus
{
    public string? Status { get; set; }
    public string? Name { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? PrimaryUrl { get; set; }
    public string? Duration { get; set; }
    public bool HasThumbnails { get; set; }
    public bool HasSubtitles { get; set; }
    public string? SubtitlesUrl { get; set; }
    public bool? HasAudio { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>Live progress from Qencode; only set while the job is still running.</summary>
    public double? Percent { get; set; }
}
