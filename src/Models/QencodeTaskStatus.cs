using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// One task's entry in the "statuses" object of Qencode's /v1/status reply.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public class QencodeTaskStatus
{
    private QencodeVideo[] _videos = [];

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("percent")]
    public double Percent { get; set; }

    [JsonPropertyName("error")]
    public int Error { get; set; }

    [JsonPropertyName("error_description")]
    public string? ErrorDescription { get; set; }

    /// <summary>Never null: Qencode sends null or leaves the field out until outputs exist.</summary>
    [JsonPropertyName("videos")]
    public QencodeVideo[] Videos
    {
        get => _videos;
        set => _videos = value ?? [];
    }

    [JsonPropertyName("images")]
    public QencodeImage[]? Images { get; set; }

    [JsonPropertyName("texts")]
    public QencodeText[]? Texts { get; set; }

    /// <summary>The fields not modelled above, kept whole for qencodeOutputsJson.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
}
