/*
 * Talks to Qencode's transcoding API in the order a job needs: first an access token from the API
 * key, then a task created with that token, then the encode started on the task token, then status
 * polled by task token. Each public method only shapes its form and reads its reply. PostAsync
 * owns the URL, the HTTP call, the error check and the failure logging, so a null or false means
 * the step failed and has already been logged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Bellenor.Umbraco.Qencode.Core.Configuration;
using Bellenor.Umbraco.Qencode.Core.Models;

namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Typed HttpClient for Qencode's transcoding API at <see cref="QencodeSettings.BaseUrl"/>. Every
/// call is a form POST answered with JSON whose "error" is 0 on success; any failure is logged and
/// comes back as null or false.
/// </summary>
public sealed class QencodeApiClient : IQencodeApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<QencodeApiClient> _logger;
    private readonly QencodeSettings _settings;

    public QencodeApiClient(HttpClient httpClient, IOptions<QencodeSettings> settings, ILogger<QencodeApiClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _settings = settings.Value;
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        JsonElement? reply = await PostAsync("v1/access_token", new() { ["api_key"] = _settings.ApiKey }, cancellationToken);
        // A successful reply without "token" also gives null. The check below logs only that case,
        // because PostAsync has logged the others.
        string? token = reply is { } r && r.TryGetProperty("token", out JsonElement t) ? t.GetString() : null;
        if (reply is not null && token is null)
        {
            _logger.LogError("Qencode access_token reply for key {ApiKey} carried no token", QencodeLogMasking.Mask(_settings.ApiKey));
        }

        return token;
    }

    public async Task<QencodeCreateTaskResponse?> CreateTaskAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        JsonElement? reply = await PostAsync("v1/create_task", new() { ["token"] = accessToken }, cancellationToken);
        // Null when the call failed; otherwise the whole reply object is mapped onto
        // QencodeCreateTaskResponse.
        return reply?.Deserialize<QencodeCreateTaskResponse>();
    }

    /// <summary>
    /// The query is cloned before wrapping because a JsonNode can have only one parent. Adding the
    /// caller's node directly would reparent it, or throw if it already has a parent. A query
    /// {"source":…} is sent as the form field query={"query":{"source":…}}.
    /// </summary>
    public async Task<bool> StartEncodeAsync(string taskToken, JsonObject query, CancellationToken cancellationToken = default)
    {
        // start_encode2 takes the query wrapped in an object under "query".
        string wrapped = new JsonObject { ["query"] = query.DeepClone() }.ToJsonString();
        JsonElement? reply = await PostAsync(
            "v1/start_encode2",
            new() { ["task_token"] = taskToken, ["query"] = wrapped },
            cancellationToken);
        // Success means only that the reply had no positive "error"; nothing in it is read.
        return reply is not null;
    }

    public async Task<QencodeTaskStatus?> GetStatusAsync(string taskToken, CancellationToken cancellationToken = default)
    {
        // The reply keys its "statuses" object by task token, so the entry is looked up under the
        // same string that was sent.
        JsonElement? reply = await PostAsync("v1/status", new() { ["task_tokens"] = taskToken }, cancellationToken);
        if (reply is { } r && r.TryGetProperty("statuses", out JsonElement statuses)
            && statuses.ValueKind == JsonValueKind.Object
            && statuses.TryGetProperty(taskToken, out JsonElement status)
            && status.ValueKind == JsonValueKind.Object)
        {
            return status.Deserialize<QencodeTaskStatus>();
        }

        // Only a reply that arrived without a usable entry is logged here; a null reply was
        // already logged by PostAsync.
        if (reply is not null)
        {
            _logger.LogWarning("Qencode status reply has no entry for task {TaskToken}", QencodeLogMasking.Mask(taskToken));
        }

        return null;
    }

    /// <summary>
    /// Posts the form and returns the reply's root object, or null after logging when the host is
    /// unreachable, the status is not a success, the JSON is unreadable or "error" is above 0.
    /// </summary>
    private async Task<JsonElement?> PostAsync(string path, Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        var url = _settings.BaseUrl.TrimEnd('/') + "/" + path;
        // The cancellation test covers all three exception types, so a timeout becomes a logged
        // null while the caller's own cancellation propagates.
        try
        {
            using HttpResponseMessage response = await _httpClient.PostAsync(url, new FormUrlEncodedContent(form), cancellationToken);
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Qencode {Path} answered HTTP {StatusCode}", path, (int)response.StatusCode);
                return null;
            }

            using JsonDocument reply = JsonDocument.Parse(body);
            // Clone copies the root so that it outlives the JsonDocument the using disposes on
            // return; callers would otherwise read a disposed document.
            JsonElement root = reply.RootElement.Clone();
            // A missing or non-numeric "error" counts as 0, so {"token":"x"} succeeds. Only values
            // above 0 fail: {"error":5} fails, and {"error":-1} passes.
            int error = root.TryGetProperty("error", out JsonElement e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0;
            if (error > 0)
            {
                // ToString logs a non-string message as its raw JSON text.
                string? message = root.TryGetProperty("message", out JsonElement m) ? m.ToString() : null;
                _logger.LogError("Qencode {Path} failed with error {ErrorCode}: {Message}", path, error, message);
                return null;
            }

            return root;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(ex, "Qencode {Path} call failed", path);
            return null;
        }
    }
}
