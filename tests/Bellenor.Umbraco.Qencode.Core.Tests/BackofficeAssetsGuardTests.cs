/*
 * Checks that the backoffice assets guard, run once when the application starts, logs an error
 * when no installed package manifest has the UI package's id and only a debug message when one
 * does.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Manifest;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.Qencode.Core.Diagnostics;

namespace Bellenor.Umbraco.Qencode.Core.Tests;

public class BackofficeAssetsGuardTests
{
    /// <summary>
    /// Runs the guard over substitutes that return the given manifests and report the Run level,
    /// with IsEnabled true so no level check drops a message, and returns the level of every call
    /// the logger received, in order.
    /// </summary>
    private static async Task<List<LogLevel>> Levels(params PackageManifest[] manifests)
    {
        var manifestService = Substitute.For<IPackageManifestService>();
        manifestService.GetAllPackageManifestsAsync().Returns(manifests);
        var runtime = Substitute.For<IRuntimeState>();
        runtime.Level.Returns(RuntimeLevel.Run);
        var logger = Substitute.For<ILogger<QencodeBackofficeAssetsGuard>>();
        logger.IsEnabled(default).ReturnsForAnyArgs(true);

        await new QencodeBackofficeAssetsGuard(manifestService, runtime, logger)
            .HandleAsync(new UmbracoApplicationStartedNotification(false), CancellationToken.None);
        // The logging extension methods all end in ILogger.Log, whose first argument is the
        // LogLevel, so filtering on that method name catches every message.
        return logger.ReceivedCalls().Where(c => c.GetMethodInfo().Name == "Log").Select(c => (LogLevel)c.GetArguments()[0]!).ToList();
    }

    [Fact]
    public async Task Guard_LogsAnErrorOnlyWithoutTheUiPackage()
    {
        Assert.Equal([LogLevel.Error], await Levels(new PackageManifest { Id = "Other.Package", Name = "Other", Extensions = [] }));
        Assert.Equal([LogLevel.Debug], await Levels(new PackageManifest { Id = "bellenor.umbraco.qencode", Name = "Qencode", Extensions = [] }));
    }
}
