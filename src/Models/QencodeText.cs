using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// A text output (speech to text) of a Qencode task: Url is the folder, Storage.Names.Vtt the
/// WebVTT file's name in it.
/// </summary>
public class QencodeText
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("storage")]
    public TextStorage? Storage { get; set; }

    public class TextStorage
    {
        [JsonPropertyName("names")]
        public TextNames? Names { get; set; }
    }

    public class TextNames
    {
        [JsonPropertyName("vtt")]
        public string? Vtt { get; set; }
    }
}
