/*
 * Gets the bearer token that QencodeAccountApiClient sends before each of its requests. Every call
 * makes one JSON POST of the configured API key and keeps nothing between calls. It returns the
 * access_token string, or null after logging.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Bellenor.Umbraco.Qencode.Core.Configuration;

namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Typed HttpClient for Qencode's auth API at <see cref="QencodeSettings.AuthApiBaseUrl"/>, which
/// exchanges the API key for the bearer token the account API takes.
/// </summary>
public sealed class QencodeAuthApiClient : IQencodeAuthApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<QencodeAuthApiClient> _logger;
    private readonly QencodeSettings _settings;

    public QencodeAuthApiClient(HttpClient httpClient, IOptions<QencodeSettings> settings, ILogger<QencodeAuthApiClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _settings = settings.Value;
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // Unlike the transcoding API's form field, the key goes in a JSON body as {"api_key": …},
        // posted to a fixed path under the trimmed base URL.
        var url = _settings.AuthApiBaseUrl.TrimEnd('/') + "/v1/auth/access-token";
        // The cancellation test covers all three exception types, so a timeout becomes a logged
        // null while the caller's own cancellation propagates.
        try
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                url, new Dictionary<string, string> { ["api_key"] = _settings.ApiKey }, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError(
                    "Qencode auth API refused key {ApiKey}: HTTP {StatusCode}",
                    QencodeLogMasking.Mask(_settings.ApiKey), (int)response.StatusCode);
                return null;
            }

            using JsonDocument reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // A missing property and a JSON null both give null, and an empty string is rejected
            // by the test that follows.
            string? token = reply.RootElement.TryGetProperty("access_token", out JsonElement t) ? t.GetString() : null;
            if (string.IsNullOrEmpty(token))
            {
                _logger.LogError("Qencode auth API reply carried no access_token");
                return null;
            }

            return token;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(ex, "Qencode auth API call failed for key {ApiKey}", QencodeLogMasking.Mask(_settings.ApiKey));
            return null;
        }
    }
}
