using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// In-memory queue of media keys awaiting a local import. A key stays claimed from Enqueue until
/// Release, so the sweep and the status poll can enqueue freely without importing a video twice.
/// </summary>
public sealed class QencodeLocalImportQueue : IQencodeLocalImportQueue
{
    private readonly Channel<Guid> _channel = Channel.CreateUnbounded<Guid>();
    private readonly ConcurrentDictionary<Guid, byte> _claimed = new();

    public void Enqueue(Guid mediaKey)
    {
        if (_claimed.TryAdd(mediaKey, 0))
        {
            _channel.Writer.TryWrite(mediaKey);
        }
    }

    public ValueTask<Guid> DequeueAsync(CancellationToken cancellationToken)
        => _channel.Reader.ReadAsync(cancellationToken);

    public void Release(Guid mediaKey) => _claimed.TryRemove(mediaKey, out _);
}
