using System.Text.Json;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Extensions;
using Bellenor.Umbraco.Qencode.Core.Models;

namespace Bellenor.Umbraco.Qencode.Core.Extensions;

public class TranscodedVideo
{
    public int Width { get; set; }
    public int Height { get; set; }
    public string? Url { get; set; }
}

/// <summary>
/// Convenience accessors so API/app code doesn't have to remember internal property alias strings.
/// </summary>
public static class MediaExtensions
{
    /// <summary>
    /// The video's transcoded renditions, or null if nothing has been transcoded yet.
    /// Only entries of kind "video" are returned, ordered by height, highest first.
    /// </summary>
    public static IReadOnlyList<TranscodedVideo>? GetQencodeVideos(this IPublishedContent media)
    {
        // This holds a JSON array of CDN entries. Null or empty means no transcode has finished
        // yet.
        var json = media.Value<string>("qencodeCdnUrls");
        if (string.IsNullOrEmpty(json))
            return null;

        try
        {
            var entries = JsonSerializer.Deserialize<List<QencodeCdnEntry>>(json);
            // The ordering is by height only. For example, renditions of 1080, 720 and 360 come
            // back in that order, and entries of equal height keep their stored order.
            return entries?
                .Where(e => string.Equals(e.Kind, "video", StringComparison.OrdinalIgnoreCase))
                .Select(e => new TranscodedVideo { Width = e.Width, Height = e.Height, Url = e.Url })
                .OrderByDescending(v => v.Height)
                .ToList();
        }
        catch (JsonException)
        {
            // A corrupt value is treated the same as nothing transcoded.
            return null;
        }
    }

    public static string? GetQencodeStatus(this IPublishedContent media)
        => media.Value<string>("qencodeStatus");

    /// <summary>
    /// This is an exact, case-sensitive comparison against "completed". Any other casing counts as
    /// not complete.
    /// </summary>
    public static bool IsTranscodingComplete(this IPublishedContent media)
        => media.GetQencodeStatus() == "completed";
}
