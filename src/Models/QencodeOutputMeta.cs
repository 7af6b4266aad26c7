using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// The measured dimensions Qencode reports for an output.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public class QencodeOutputMeta
{
    [JsonPropertyName("width")]
    public int? Width { get; set; }

    [JsonPropertyName("height")]
    public int? Height { get; set; }
}
