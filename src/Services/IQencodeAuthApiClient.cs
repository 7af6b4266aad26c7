namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Client for Qencode's auth endpoint, which issues access tokens.
/// </summary>
public interface IQencodeAuthApiClient
{
    /// <summary>
    /// Exchanges the configured API key for an access token.
    /// </summary>
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}
