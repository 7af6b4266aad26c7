using System.Text.Json;
using System.Text.Json.Serialization;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Extensions;

namespace Bellenor.Umbraco.Qencode.Core.Extensions;

/// <summary>
/// This is the JSON shape the video picker editor stores. The property names must match the
/// editor's keys exactly.
/// </summary>
public sealed class QencodeVideoPickerValue
{
    [JsonPropertyName("mediaKey")]
    public string? MediaKey { get; set; }

    // Nullable so a value saved without one of these options deserializes as null
    // rather than a wrong default.
    [JsonPropertyName("autoplay")]
    public bool? Autoplay { get; set; }

    [JsonPropertyName("loop")]
    public bool? Loop { get; set; }

    [JsonPropertyName("muted")]
    public bool? Muted { get; set; }

    /// <summary>
    /// When "showControls" is missing, the controls are shown. Unlike the other options, this is
    /// never null.
    /// </summary>
    [JsonPropertyName("showControls")]
    public bool ShowControls { get; set; } = true;

    [JsonPropertyName("showSubtitles")]
    public bool? ShowSubtitles { get; set; }
}

/// <summary>
/// Convenience accessors for content using the Qencode video picker property editor
/// or block editor.
/// </summary>
public static class ContentExtensions
{
    public static QencodeVideoPickerValue? GetQencodeVideoPicker(this IPublishedContent content, string propertyAlias)
    {
        // The value may arrive already converted or as raw JSON, depending on the value converter
        // in use. Each form is handled below.
        var raw = content.Value(propertyAlias);

        if (raw is QencodeVideoPickerValue typed)
            return typed;

        var json = raw switch
        {
            string s => s,
            JsonDocument doc => doc.RootElement.GetRawText(),
            JsonElement el => el.GetRawText(),
            System.Text.Json.Nodes.JsonNode node => node.ToJsonString(),
            _ => null,
        };

        // An unrecognised value type or an empty string is treated as no picker value.
        if (string.IsNullOrEmpty(json))
            return null;

        try
        {
            return JsonSerializer.Deserialize<QencodeVideoPickerValue>(json);
        }
        catch (JsonException)
        {
            // Malformed stored JSON yields null instead of throwing into the rendering code.
            return null;
        }
    }
}
