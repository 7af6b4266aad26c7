using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// A finished Qencode output waiting to be downloaded into the media library.
/// </summary>
public class QencodeLocalOutput
{
    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    /// <summary>"video", "subtitles", or a thumbnail's user tag.</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;
}
