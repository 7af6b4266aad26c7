using System.Text.Json.Nodes;
using Bellenor.Umbraco.Qencode.Core.Models;

namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Composes the JSON query pushed to start_encode from the source URL, the
/// callback URL, the per-video options and an optional template query.
/// </summary>
public interface IQencodeQueryBuilder
{
    /// <summary>
    /// <paramref name="destinationFolderPath"/>, when non-null, sets the output
    /// destination folder; null leaves the template's destination untouched.
    /// </summary>
    JsonObject Build(
        string sourceUrl,
        string callbackUrl,
        QencodeProcessOptions options,
        JsonObject? templateQueryOverride = null,
        string? destinationFolderPath = null);
}
