using System.Text.Json.Serialization;

namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// The reply of Qencode's create_task.
/// </summary>
public class QencodeCreateTaskResponse
{
    [JsonPropertyName("task_token")]
    public string? TaskToken { get; set; }
}
