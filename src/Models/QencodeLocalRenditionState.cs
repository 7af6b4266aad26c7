using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// The JSON stored in qencodeLocalRenditions: the outputs still to import, the media items that
/// hold the imported ones, and the import's progress.
/// </summary>
public class QencodeLocalRenditionState
{
    /// <summary>"pending", "importing", or null once imported.</summary>
    [JsonPropertyName("state")]
    public string? State { get; set; }

    [JsonPropertyName("firstSeenUtc")]
    public DateTime? FirstSeenUtc { get; set; }

    [JsonPropertyName("outputs")]
    public List<QencodeLocalOutput> Outputs { get; set; } = new();

    [JsonPropertyName("mediaKeys")]
    public List<Guid> MediaKeys { get; set; } = new();

    [JsonPropertyName("attempts")]
    public int Attempts { get; set; }

    [JsonIgnore]
    public bool IsAwaitingImport => State is "pending" or "importing";

    /// <summary>Null for an empty or unreadable value.</summary>
    public static QencodeLocalRenditionState? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<QencodeLocalRenditionState>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public string Serialize() => JsonSerializer.Serialize(this);
}
