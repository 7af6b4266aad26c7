using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Infrastructure.Migrations;

namespace Bellenor.Umbraco.Qencode.Core.Migrations;

/// <summary>
/// Brings the three Qencode data types onto the canonical keys defined in
/// <see cref="AddQencodeDataTypesMigration"/>.
///
/// Only the key is rewritten; editor aliases, names and configuration stay as they are.
/// On a site where the keys already match this is a no-op.
/// </summary>
public class AlignQencodeDataTypeKeysMigration : AsyncMigrationBase
{
    private readonly IDataTypeService _dataTypeService;
    private readonly AppCaches _appCaches;
    private readonly ILogger<AlignQencodeDataTypeKeysMigration> _logger;

    public AlignQencodeDataTypeKeysMigration(
        IMigrationContext context,
        IDataTypeService dataTypeService,
        AppCaches appCaches,
        ILogger<AlignQencodeDataTypeKeysMigration> logger)
        : base(context)
    {
        _dataTypeService = dataTypeService;
        _appCaches = appCaches;
        _logger = logger;
    }

    protected override async Task MigrateAsync()
    {
        var realigned = 0;

        // Each step returns 1 or 0, so the sum counts how many keys were changed and decides
        // whether the cache needs clearing.
        realigned += await AlignByUiAliasAsync("Bellenor.Qencode.VideoManager", AddQencodeDataTypesMigration.VideoManagerDataTypeKey);
        realigned += await AlignByUiAliasAsync("Bellenor.Qencode.VideoPicker", AddQencodeDataTypesMigration.VideoPickerDataTypeKey);
        realigned += await AlignPosterAsync();

        if (realigned == 0)
        {
            return;
        }

        // The keys were changed directly in the database, so drop the cached data types.
        _appCaches.IsolatedCaches.ClearCache<IDataType>();

        _logger.LogInformation("Re-keyed {Count} Qencode data type(s) onto their canonical keys", realigned);
    }

    private async Task<int> AlignByUiAliasAsync(string editorUiAlias, Guid canonicalKey)
    {
        IDataType? dataType = (await _dataTypeService.GetByEditorUiAlias(editorUiAlias)).FirstOrDefault();
        // A data type that is missing is skipped quietly. The media type migration is the one that
        // warns about it.
        return dataType is null ? 0 : await RealignAsync(dataType, canonicalKey);
    }

    private async Task<int> AlignPosterAsync()
    {
        // The poster is the shared Umbraco.ImageCropper data type; it is only singled out by name.
        IDataType? dataType = (await _dataTypeService.GetByEditorAliasAsync("Umbraco.ImageCropper"))
            .FirstOrDefault(dt => dt.Name == "Qencode Poster");

        return dataType is null ? 0 : await RealignAsync(dataType, AddQencodeDataTypesMigration.PosterDataTypeKey);
    }

    /// <summary>
    /// Re-keys a data type in place, keeping its id, name and configuration intact.
    /// Returns 1 when the key was changed, otherwise 0.
    /// </summary>
    private async Task<int> RealignAsync(IDataType dataType, Guid canonicalKey)
    {
        if (dataType.Key == canonicalKey)
        {
            return 0;
        }

        // If more than one data type is found, only the first is re-keyed. Any others keep their
        // keys.
        IDataType? occupant = await _dataTypeService.GetAsync(canonicalKey);
        if (occupant is not null && occupant.Id != dataType.Id)
        {
            _logger.LogWarning(
                "Cannot re-key Qencode data type '{Name}' ({OldKey}) to {CanonicalKey}: that key is already held by '{Occupant}'. "
                + "Content types depending on it will not deploy until this is resolved manually",
                dataType.Name, dataType.Key, canonicalKey, occupant.Name);
            return 0;
        }

        Guid oldKey = dataType.Key;

        // The key lives in umbracoNode.uniqueId.
        Database.Execute(
            "UPDATE umbracoNode SET uniqueId = @0 WHERE id = @1",
            canonicalKey,
            dataType.Id);

        _logger.LogInformation(
            "Re-keyed Qencode data type '{Name}' from {OldKey} to canonical {CanonicalKey}",
            dataType.Name, oldKey, canonicalKey);

        return 1;
    }
}
