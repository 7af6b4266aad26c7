/*
 * Reads the account's encoding templates from Qencode's account API. Both public methods build a
 * relative path and pass it to GetAsync, which gets a token, sends an authorised GET and returns
 * the parsed JSON document or null. Callers deserialize what they need before disposing that
 * document. A null result therefore means the call failed, while an empty list means the API
 * answered with no templates.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Bellenor.Umbraco.Qencode.Core.Configuration;
using Bellenor.Umbraco.Qencode.Core.Models;

namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Typed HttpClient for Qencode's account API at <see cref="QencodeSettings.AccountApiBaseUrl"/>,
/// authorised with the bearer token from <see cref="IQencodeAuthApiClient"/>.
/// </summary>
public sealed class QencodeAccountApiClient : IQencodeAccountApiClient
{
    private readonly HttpClient _httpClient;
    private readonly IQencodeAuthApiClient _authApiClient;
    private readonly ILogger<QencodeAccountApiClient> _logger;
    private readonly QencodeSettings _settings;

    public QencodeAccountApiClient(
        HttpClient httpClient,
        IQencodeAuthApiClient authApiClient,
        IOptions<QencodeSettings> settings,
        ILogger<QencodeAccountApiClient> logger)
    {
        _httpClient = httpClient;
        _authApiClient = authApiClient;
        _logger = logger;
        _settings = settings.Value;
    }

    public async Task<IReadOnlyList<QencodeTemplate>?> ListTemplatesAsync(
        string? search = null,
        int? limit = null,
        int? offset = null,
        CancellationToken cancellationToken = default)
    {
        // Only the parameters given are sent, and search is escaped. For example, search "a b"
        // with limit 10 gives "v1/templates?search=a%20b&limit=10", and no arguments give plain
        // "v1/templates".
        var query = new List<string>();
        if (!string.IsNullOrEmpty(search)) query.Add("search=" + Uri.EscapeDataString(search));
        if (limit is not null) query.Add("limit=" + limit);
        if (offset is not null) query.Add("offset=" + offset);

        using JsonDocument? reply = await GetAsync("v1/templates" + (query.Count > 0 ? "?" + string.Join('&', query) : string.Empty), cancellationToken);
        if (reply is null)
        {
            return null;
        }

        // A reply without a "templates" array, or with that property holding another JSON kind,
        // gives an empty list rather than null, so callers can tell it apart from a failed call.
        return reply.RootElement.TryGetProperty("templates", out JsonElement templates) && templates.ValueKind == JsonValueKind.Array
            ? templates.Deserialize<List<QencodeTemplate>>()
            : new List<QencodeTemplate>();
    }

    /// <summary>
    /// templateId is escaped as a single path segment, so "a/b" is sent as "a%2Fb". A 404 returns
    /// null like any other failure but is logged as a warning.
    /// </summary>
    public async Task<QencodeTemplate?> GetTemplateAsync(string templateId, CancellationToken cancellationToken = default)
    {
        using JsonDocument? reply = await GetAsync("v1/templates/" + Uri.EscapeDataString(templateId), cancellationToken);
        // Deserialization has to happen before the using disposes the document, because its
        // elements are unusable once it is disposed.
        return reply?.RootElement.Deserialize<QencodeTemplate>();
    }

    /// <summary>
    /// Null, after logging, when no token can be had, the reply is not a success, or its JSON is
    /// unreadable.
    /// </summary>
    private async Task<JsonDocument?> GetAsync(string path, CancellationToken cancellationToken)
    {
        // A token is requested on every call, and this class keeps none. With
        // QencodeAuthApiClient, that means each account call also makes one auth POST.
        string? token = await _authApiClient.GetAccessTokenAsync(cancellationToken);
        if (token is null)
        {
            return null;
        }

        // The cancellation test applies to all three exception types: they become a logged null
        // only while the caller's token is not cancelled. A timeout therefore gives null, but a
        // cancellation the caller asked for propagates.
        try
        {
            // Trimming the trailing slash means a base URL written with or without a final "/"
            // yields exactly one slash before the path.
            using var request = new HttpRequestMessage(HttpMethod.Get, _settings.AccountApiBaseUrl.TrimEnd('/') + "/" + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // A template that is not found is logged more quietly than an account failure.
                _logger.Log(
                    response.StatusCode == HttpStatusCode.NotFound ? LogLevel.Warning : LogLevel.Error,
                    "Qencode account API {Path} answered HTTP {StatusCode} (token {Token})",
                    path, (int)response.StatusCode, QencodeLogMasking.Mask(token));
                return null;
            }

            // Malformed JSON throws JsonException here, and the filter turns it into a logged
            // null.
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(ex, "Qencode account API {Path} call failed", path);
            return null;
        }
    }
}
