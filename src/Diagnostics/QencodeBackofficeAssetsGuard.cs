/*
 * Runs once at application start and logs an error when no backoffice package manifest carries the
 * UI package's id. It skips the check unless the runtime level is Run, so install and upgrade
 * starts stay quiet. The manifest test and the message text are static helpers, so they work
 * without an instance or the services.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Manifest;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;

namespace Bellenor.Umbraco.Qencode.Core.Diagnostics;

/// <summary>
/// Logs a clear error when the backoffice UI package that accompanies this core library is missing.
/// </summary>
/// <remarks>
/// The property editors used by the Video media type (such as `qencodeModes` and the Qencode Video Pickers)
/// have their UI in the `Bellenor.Umbraco.Qencode` package, not in this core library. A site that references
/// only the core library still gets the media type, but its property editors render blank in the backoffice.
///
/// Because the media type still gets installed, the symptom is easy to mistake for "the migration did not
/// run". This guard points at the real cause. It logs at Error - not Warning - because blank property editors
/// are a broken editing experience, not a cosmetic one.
/// </remarks>
public class QencodeBackofficeAssetsGuard : INotificationAsyncHandler<UmbracoApplicationStartedNotification>
{
    /// <summary>The package id of the backoffice UI package.</summary>
    public const string BackofficePackageId = "Bellenor.Umbraco.Qencode";

    /// <summary>
    /// Supplies the discovered package manifests whose ids are compared against
    /// BackofficePackageId.
    /// </summary>
    private readonly IPackageManifestService _packageManifestService;
    /// <summary>
    /// Read on every start; any level other than Run ends the handler before manifests are queried.
    /// </summary>
    private readonly IRuntimeState _runtimeState;
    private readonly ILogger<QencodeBackofficeAssetsGuard> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="QencodeBackofficeAssetsGuard"/> class.
    /// </summary>
    /// <param name="packageManifestService">The service that discovers backoffice package manifests.</param>
    /// <param name="runtimeState">The current runtime level; the check only runs when Umbraco is fully running.</param>
    /// <param name="logger">The logger to write the diagnostic to.</param>
    public QencodeBackofficeAssetsGuard(
        IPackageManifestService packageManifestService,
        IRuntimeState runtimeState,
        ILogger<QencodeBackofficeAssetsGuard> logger)
    {
        _packageManifestService = packageManifestService;
        _runtimeState = runtimeState;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task HandleAsync(UmbracoApplicationStartedNotification notification, CancellationToken cancellationToken)
    {
        // Only check when Umbraco is fully running, not during install or upgrade.
        if (_runtimeState.Level != RuntimeLevel.Run)
        {
            return;
        }

        // The try block covers both the manifest query and the logging, so any exception from
        // either is logged and swallowed and never reaches Umbraco's startup handling.
        try
        {
            // All manifests are fetched and handed to the static check; a match only produces a
            // debug entry and returns.
            if (IsBackofficePackageInstalled(await _packageManifestService.GetAllPackageManifestsAsync()))
            {
                _logger.LogDebug("Qencode backoffice package {PackageId} found", BackofficePackageId);
                return;
            }

            // The text goes through a "{Message}" placeholder, so it is stored as a structured
            // property rather than used as the template.
            _logger.LogError("{Message}", BuildMissingPackageMessage());
        }
        catch (Exception ex)
        {
            // A diagnostic must never take the site down.
            _logger.LogError(ex, "Could not determine whether the Qencode backoffice package is installed");
        }
    }

    /// <summary>
    /// A null collection, or a null entry within it, counts as no match, and the final == true
    /// turns a null result into false. The id comparison ignores case: a manifest with id
    /// "bellenor.umbraco.qencode" still counts as installed.
    /// </summary>
    internal static bool IsBackofficePackageInstalled(IEnumerable<PackageManifest>? manifests)
        => manifests?.Any(manifest => string.Equals(manifest?.Id, BackofficePackageId, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// The message is rebuilt on every call; it is only requested when no matching manifest was
    /// found.
    /// </summary>
    internal static string BuildMissingPackageMessage()
        => "Bellenor.Umbraco.Qencode is NOT installed, but Bellenor.Umbraco.Qencode.Core is. No package "
         + "manifest with that id was found, so App_Plugins/Bellenor.Qencode is not being served. The "
         + "Video media type's 'Video processing' property (qencodeModes) and every Qencode Video Picker "
         + "property will render BLANK in the backoffice, because the property editor UIs they point at "
         + "(Bellenor.Qencode.VideoManager, Bellenor.Qencode.VideoPicker) ship only in Bellenor.Umbraco.Qencode. "
         + "Note that the media type schema is fine — migrations run from Core, so the properties and their "
         + "keys are correct; only the UI is missing, which is what makes this so easy to misdiagnose. "
         + "Fix: add <PackageReference Include=\"Bellenor.Umbraco.Qencode\" Version=\"...\" /> to the web "
         + "project. It is a Razor Class Library with no compile-time usage, so find-usages and "
         + "unused-package tooling will report it as removable. It is not.";
}
