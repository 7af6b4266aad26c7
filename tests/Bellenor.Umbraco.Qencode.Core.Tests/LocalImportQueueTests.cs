/*
 * Tests the import queue's deduplication and the hosted service that drains it, which must import
 * each key in its own DI scope and release the key whether or not the import succeeds.
 */
using Microsoft.Extensions.DependencyInjection;
using Bellenor.Umbraco.Qencode.Core.Services;

namespace Bellenor.Umbraco.Qencode.Core.Tests;

public class LocalImportQueueTests
{
    [Fact]
    public async Task Queue_HoldsAKeyOnceUntilItIsReleased()
    {
        var queue = new QencodeLocalImportQueue();
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();

        queue.Enqueue(first);
        // The second Enqueue of the same key is ignored, so first comes out once and then second.
        queue.Enqueue(first);
        queue.Enqueue(second);
        Assert.Equal(first, await queue.DequeueAsync(CancellationToken.None));
        queue.Enqueue(first); // in flight: not queued again
        Assert.Equal(second, await queue.DequeueAsync(CancellationToken.None));

        // Release lets the key be accepted again, and it is queued once more.
        queue.Release(first);
        queue.Enqueue(first);
        Assert.Equal(first, await queue.DequeueAsync(CancellationToken.None));
        // With the queue empty, DequeueAsync waits until the 50 ms token cancels it.
        using var empty = new CancellationTokenSource(50);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queue.DequeueAsync(empty.Token).AsTask());
    }

    [Fact]
    public async Task HostedService_ImportsEachKeyInAScopeAndReleasesItAlsoWhenTheImportThrows()
    {
        Guid failing = Guid.NewGuid(), working = Guid.NewGuid();
        var imported = new List<Guid>();
        var importService = Substitute.For<IQencodeLocalImportService>();
        importService.ImportAsync(default, default).ReturnsForAnyArgs(ci =>
        {
            lock (imported) imported.Add(ci.Arg<Guid>());
            return ci.Arg<Guid>() == failing ? Task.FromException(new IOException("disk full")) : Task.CompletedTask;
        });
        var queue = new QencodeLocalImportQueue();
        // The import service is registered as scoped, so the hosted service must create a scope to
        // resolve it.
        var provider = new ServiceCollection().AddScoped(_ => importService).BuildServiceProvider();
        var service = new QencodeLocalImportHostedService(queue, provider.GetRequiredService<IServiceScopeFactory>(), Fakes.Log<QencodeLocalImportHostedService>());

        await service.StartAsync(CancellationToken.None);
        queue.Enqueue(failing);
        queue.Enqueue(working);
        // Polls up to 100 times at 20 ms, about two seconds, for both imports; the extra wait lets
        // the service release the second key after its import returns.
        for (int i = 0; i < 100 && imported.Count < 2; i++) await Task.Delay(20);
        await Task.Delay(50);

        // Both were released, so both can be queued and imported again.
        queue.Enqueue(failing);
        queue.Enqueue(working);
        for (int i = 0; i < 100 && imported.Count < 4; i++) await Task.Delay(20);
        await service.StopAsync(CancellationToken.None);

        // Order is kept, and the IOException from the first key neither stopped the loop nor left
        // that key held.
        Assert.Equal([failing, working, failing, working], imported);
    }
}
