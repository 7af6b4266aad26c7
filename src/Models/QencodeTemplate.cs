using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// A transcoding template from Qencode's account API.
/// </summary>
public class QencodeTemplate
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>The template's start_encode2 body; its "query" member is the query itself.</summary>
    [JsonPropertyName("query")]
    public JsonObject? Query { get; set; }
}
