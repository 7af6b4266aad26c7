using System.Text.Json.Nodes;
using Bellenor.Umbraco.Qencode.Core.Models;

namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Client for the Qencode execution API.
/// </summary>
public interface IQencodeApiClient
{
    /// <summary>
    /// Exchanges the configured API key for an access token.
    /// </summary>
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a task using the access token.
    /// </summary>
    Task<QencodeCreateTaskResponse?> CreateTaskAsync(
        string accessToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts the encode with the given transcoding query.
    /// </summary>
    Task<bool> StartEncodeAsync(
        string taskToken,
        JsonObject query,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads task status.
    /// </summary>
    Task<QencodeTaskStatus?> GetStatusAsync(
        string taskToken,
        CancellationToken cancellationToken = default);
}
