using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Takes media keys off the local import queue until the host stops and imports each in its own
/// DI scope, because the import service and Umbraco's services it uses are scoped.
/// </summary>
public sealed class QencodeLocalImportHostedService : BackgroundService
{
    private readonly IQencodeLocalImportQueue _queue;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<QencodeLocalImportHostedService> _logger;

    public QencodeLocalImportHostedService(
        IQencodeLocalImportQueue queue,
        IServiceScopeFactory scopeFactory,
        ILogger<QencodeLocalImportHostedService> logger)
    {
        _queue = queue;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            Guid mediaKey;
            try
            {
                mediaKey = await _queue.DequeueAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                await using AsyncServiceScope scope = _scopeFactory.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<IQencodeLocalImportService>().ImportAsync(mediaKey, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // One failed video must not stop the imports of the others.
                _logger.LogError(ex, "Local import of media {MediaKey} failed", mediaKey);
            }
            finally
            {
                _queue.Release(mediaKey);
            }
        }
    }
}
