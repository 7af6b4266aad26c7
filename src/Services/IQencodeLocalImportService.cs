namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Downloads the Qencode render into local media storage and finds media items still awaiting import.
/// </summary>
public interface IQencodeLocalImportService
{
    /// <summary>
    /// Downloads the rendition for a single media key.
    /// </summary>
    Task ImportAsync(Guid mediaKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists media keys still awaiting import, for the recurring sweep to re-queue.
    /// </summary>
    IReadOnlyList<Guid> FindAwaitingImport();
}
