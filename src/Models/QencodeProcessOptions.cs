using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// Per-video processing options: the body of the process request, and the JSON stored in the
/// video's qencodeModes property.
/// </summary>
public class QencodeProcessOptions
{
    /// <summary>Id of the account template to encode with; empty uses the configured query.</summary>
    [JsonPropertyName("templateId")]
    public string? TemplateId { get; set; }

    [JsonPropertyName("generateSubtitles")]
    public bool GenerateSubtitles { get; set; }

    [JsonPropertyName("generateThumbnails")]
    public bool GenerateThumbnails { get; set; }

    /// <summary>Thumbnail capture point, 1–100 percent of the runtime; 0 uses the configured time.</summary>
    [JsonPropertyName("thumbnailPercent")]
    public int ThumbnailPercent { get; set; }
}
