/*
 * Shape of a Schema.org VideoObject for JSON-LD output: the fixed @context and @type getters are
 * always written, the other values come from setters, and only Duration is dropped when null.
 */
using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// A Schema.org VideoObject, serialized as JSON-LD for search engines.
/// </summary>
public class VideoObjectJsonLd
{
    [JsonPropertyName("@context")]
    public string Context => "https://schema.org";

    [JsonPropertyName("@type")]
    public string Type => "VideoObject";

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Always written as a JSON array, even for one URL, and as [] when nothing is set.
    /// </summary>
    [JsonPropertyName("thumbnailUrl")]
    public IReadOnlyList<string> ThumbnailUrl { get; set; } = [];

    /// <summary>
    /// A DateTime cannot be null, so an unset value is written as DateTime.MinValue rather than
    /// left out.
    /// </summary>
    [JsonPropertyName("uploadDate")]
    public DateTime UploadDate { get; set; }

    /// <summary>ISO 8601 duration; left out when unknown.</summary>
    [JsonPropertyName("duration")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Duration { get; set; }

    [JsonPropertyName("contentUrl")]
    public string? ContentUrl { get; set; }
}
