using Bellenor.Umbraco.Qencode.Core.Models;

namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Client for Qencode's account API, used to list and fetch transcoding templates.
/// Separate from the execution API in <see cref="IQencodeApiClient"/>.
/// </summary>
public interface IQencodeAccountApiClient
{
    /// <summary>
    /// Lists the account's transcoding templates, optionally filtered by <paramref name="search"/>
    /// and paginated with <paramref name="limit"/>/<paramref name="offset"/>. Returns null if the
    /// account API is unreachable or unauthorized.
    /// </summary>
    Task<IReadOnlyList<QencodeTemplate>?> ListTemplatesAsync(
        string? search = null,
        int? limit = null,
        int? offset = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches a single transcoding template by its id. Returns null if not found
    /// (or the account API is unreachable/unauthorized).
    /// </summary>
    Task<QencodeTemplate?> GetTemplateAsync(
        string templateId,
        CancellationToken cancellationToken = default);
}
