using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// A thumbnail output of a Qencode task; UserTag echoes the format entry's user_tag.
/// </summary>
public class QencodeImage
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("meta")]
    public QencodeOutputMeta? Meta { get; set; }

    [JsonPropertyName("user_tag")]
    public string? UserTag { get; set; }
}
