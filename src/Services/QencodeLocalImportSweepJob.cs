/*
 * Recurring background job that, only in local storage mode, finds videos with outputs awaiting
 * import and puts their keys on the import queue; it does no importing itself.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Umbraco.Cms.Infrastructure.BackgroundJobs;
using Bellenor.Umbraco.Qencode.Core.Configuration;

namespace Bellenor.Umbraco.Qencode.Core.Services;

public sealed class QencodeLocalImportSweepJob : IRecurringBackgroundJob
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IQencodeLocalImportQueue _queue;
    private readonly ILogger<QencodeLocalImportSweepJob> _logger;
    private readonly QencodeSettings _settings;

    public QencodeLocalImportSweepJob(
        IServiceScopeFactory scopeFactory,
        IQencodeLocalImportQueue queue,
        IOptions<QencodeSettings> settings,
        ILogger<QencodeLocalImportSweepJob> logger)
    {
        _scopeFactory = scopeFactory;
        _queue = queue;
        _logger = logger;
        _settings = settings.Value;
    }

    /// <summary>
    /// A non-positive setting falls back to every 5 minutes.
    /// </summary>
    public TimeSpan Period =>
        TimeSpan.FromMinutes(_settings.LocalImportSweepMinutes > 0 ? _settings.LocalImportSweepMinutes : 5);

    /// <summary>
    /// The first run starts one minute after startup.
    /// </summary>
    public TimeSpan Delay => TimeSpan.FromMinutes(1);

    // Fixed delay from configuration; no run-time reconfiguration, so this never raises.
#pragma warning disable CS0067

    public event EventHandler? PeriodChanged;

#pragma warning restore CS0067

    public Task RunJobAsync()
    {
        if (_settings.StorageMode != QencodeStorageMode.Local)
        {
            return Task.CompletedTask;
        }

        using IServiceScope scope = _scopeFactory.CreateScope();
        // Resolved from a scope created for each run and disposed when the run ends.
        IQencodeLocalImportService importService = scope.ServiceProvider.GetRequiredService<IQencodeLocalImportService>();

        IReadOnlyList<Guid> pendingKeys = importService.FindAwaitingImport();

        if (pendingKeys.Count == 0)
        {
            return Task.CompletedTask;
        }

        _logger.LogInformation(
            "Found {Count} video(s) with Qencode outputs awaiting local import",
            pendingKeys.Count);

        // A video still pending is enqueued again on every sweep; ImportAsync returns early once
        // its state is no longer awaiting import or is already "importing".
        foreach (Guid key in pendingKeys)
        {
            _queue.Enqueue(key);
        }

        return Task.CompletedTask;
    }
}
