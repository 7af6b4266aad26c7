using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// One entry of the JSON array stored in qencodeCdnUrls: a rendition ("video") or a thumbnail
/// (its user tag).
/// </summary>
public class QencodeCdnEntry
{
    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("kind")]
    public string? Kind { get; set; }
}
