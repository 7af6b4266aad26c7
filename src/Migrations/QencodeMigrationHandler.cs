/*
 * Runs the Qencode migration plan and then the Video media type reconciliation once the Umbraco
 * application has started. HandleAsync does nothing unless the runtime level is Run. Each phase
 * has its own try/catch that logs failures and never rethrows them, so neither phase can stop
 * startup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Migrations;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Scoping;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Infrastructure.Migrations.Upgrade;

namespace Bellenor.Umbraco.Qencode.Core.Migrations;

public class QencodeMigrationHandler : INotificationAsyncHandler<UmbracoApplicationStartedNotification>
{
    private readonly ICoreScopeProvider _scopeProvider;
    private readonly IMigrationPlanExecutor _migrationPlanExecutor;
    private readonly IKeyValueService _keyValueService;
    private readonly IRuntimeState _runtimeState;
    private readonly IQencodeVideoMediaTypeReconciler _reconciler;
    private readonly ILogger<QencodeMigrationHandler> _logger;

    public QencodeMigrationHandler(
        ICoreScopeProvider scopeProvider,
        IMigrationPlanExecutor migrationPlanExecutor,
        IKeyValueService keyValueService,
        IRuntimeState runtimeState,
        IQencodeVideoMediaTypeReconciler reconciler,
        ILogger<QencodeMigrationHandler> logger)
    {
        _scopeProvider = scopeProvider;
        _migrationPlanExecutor = migrationPlanExecutor;
        _keyValueService = keyValueService;
        _runtimeState = runtimeState;
        _reconciler = reconciler;
        _logger = logger;
    }

    public async Task HandleAsync(UmbracoApplicationStartedNotification notification, CancellationToken cancellationToken)
    {
        if (_runtimeState.Level != RuntimeLevel.Run)
        {
            return;
        }

        try
        {
            // Upgrader keeps the plan's reached state through the key-value service, so steps
            // already completed are skipped and only later ones run.
            var upgrader = new Upgrader(new QencodeMigrationPlan());
            await upgrader.ExecuteAsync(_migrationPlanExecutor, _scopeProvider, _keyValueService);
            _logger.LogDebug("Qencode migration plan checked");
        }
        catch (Exception ex)
        {
            // A step that threw, such as a rejected media type save, ends up here and is only
            // logged.
            _logger.LogError(ex, "Qencode migration plan failed");
        }

        // Reconciliation runs after the migration plan, even when the plan failed.
        try
        {
            await _reconciler.ReconcileAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Qencode Video media type reconciliation failed");
        }
    }
}
