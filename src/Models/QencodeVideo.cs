using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// A video output of a Qencode task. Qencode sends some numbers as strings, so both are read.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public class QencodeVideo
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("meta")]
    public QencodeOutputMeta? Meta { get; set; }

    /// <summary>Length in seconds.</summary>
    [JsonPropertyName("duration")]
    public double Duration { get; set; }
}
