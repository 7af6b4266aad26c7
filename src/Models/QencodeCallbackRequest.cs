/*
 * Binds the snake_case form fields of a Qencode callback to properties through FromForm names,
 * while the JsonPropertyName attributes give the same shape when it is read or written as JSON.
 * Any field that is not posted stays null.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// The form fields Qencode posts to the callback URL.
/// </summary>
public class QencodeCallbackRequest
{
    [FromForm(Name = "event")]
    [JsonPropertyName("event")]
    public string? Event { get; set; }

    [FromForm(Name = "task_token")]
    [JsonPropertyName("task_token")]
    public string? TaskToken { get; set; }

    [FromForm(Name = "error_code")]
    [JsonPropertyName("error_code")]
    public string? ErrorCode { get; set; }

    [FromForm(Name = "error_message")]
    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; set; }
}
