namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Singleton queue of media keys awaiting a local rendition download.
/// </summary>
public interface IQencodeLocalImportQueue
{
    /// <summary>
    /// Adds a media key awaiting a local rendition download.
    /// </summary>
    void Enqueue(Guid mediaKey);

    /// <summary>
    /// Waits until a key is available or the token is cancelled.
    /// </summary>
    ValueTask<Guid> DequeueAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Lets a finished key be queued again.
    /// </summary>
    void Release(Guid mediaKey);
}
