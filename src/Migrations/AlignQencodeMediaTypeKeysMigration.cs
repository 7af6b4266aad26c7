/*
 * Moves the Qencode groups and properties of an existing Video media type onto the fixed keys held
 * by AddQencodeVideoMediaTypeMigration, writing each key straight into the database. MigrateAsync
 * loads the type by alias, runs three groups through AlignGroup and each entry of
 * PropertyKeysByAlias through AlignProperty, and adds up their 0 or 1 results. Each helper skips a
 * part that is missing, already has its key, or whose target key another row holds, so running it
 * a second time changes nothing. The media type cache is cleared only when at least one row was
 * updated.
 */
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
/// Brings the Qencode groups and properties on the Video media type onto the canonical keys
/// defined in <see cref="AddQencodeVideoMediaTypeMigration"/>.
///
/// Touches the three groups (video/qencode, video/seo, qencode) and the properties listed in
/// <see cref="AddQencodeVideoMediaTypeMigration.PropertyKeysByAlias"/>. `umbracoFile` is left
/// on the key core gave it.
/// </summary>
public class AlignQencodeMediaTypeKeysMigration : AsyncMigrationBase
{
    private readonly IMediaTypeService _mediaTypeService;
    private readonly AppCaches _appCaches;
    private readonly ILogger<AlignQencodeMediaTypeKeysMigration> _logger;

    public AlignQencodeMediaTypeKeysMigration(
        IMigrationContext context,
        IMediaTypeService mediaTypeService,
        AppCaches appCaches,
        ILogger<AlignQencodeMediaTypeKeysMigration> logger)
        : base(context)
    {
        _mediaTypeService = mediaTypeService;
        _appCaches = appCaches;
        _logger = logger;
    }

    /// <summary>
    /// Contains no awaits: every step is an in-memory lookup or a direct SQL call, so a completed
    /// task is returned on each path.
    /// </summary>
    protected override Task MigrateAsync()
    {
        IMediaType? mediaType = _mediaTypeService.Get("umbracoMediaVideo");
        // A missing Video type ends the step with a warning and no change, rather than a failure.
        if (mediaType is null)
        {
            _logger.LogWarning("Video media type not found; cannot align Qencode keys");
            return Task.CompletedTask;
        }

        var realigned = 0;

        realigned += AlignGroup(mediaType, AddQencodeVideoMediaTypeMigration.VideoQencodeGroupAlias, AddQencodeVideoMediaTypeMigration.VideoQencodeGroupName, AddQencodeVideoMediaTypeMigration.VideoQencodeGroupKey);
        realigned += AlignGroup(mediaType, AddQencodeVideoMediaTypeMigration.SeoGroupAlias, AddQencodeVideoMediaTypeMigration.SeoGroupName, AddQencodeVideoMediaTypeMigration.SeoGroupKey);
        realigned += AlignGroup(mediaType, AddQencodeVideoMediaTypeMigration.QencodeTabAlias, AddQencodeVideoMediaTypeMigration.QencodeTabName, AddQencodeVideoMediaTypeMigration.QencodeTabKey);
        // Entries with no matching property on the type count as 0, and umbracoFile, which is
        // absent from the table, is never visited.
        foreach ((string alias, Guid canonicalKey) in AddQencodeVideoMediaTypeMigration.PropertyKeysByAlias)
        {
            realigned += AlignProperty(mediaType, alias, canonicalKey);
        }

        // Example: if only the SEO group and videoName differ, realigned is 2 and the cache is
        // cleared once.
        if (realigned == 0)
        {
            return Task.CompletedTask;
        }

        // The keys were changed beneath the media type service, so this clears cached media types
        // that could still carry the old keys.
        _appCaches.IsolatedCaches.ClearCache<IMediaType>();

        _logger.LogInformation("Re-keyed {Count} Qencode media type part(s) onto their canonical keys", realigned);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses the same name-and-parent rule as the creating migration, and returns 1 only when the
    /// group's row was rewritten.
    /// </summary>
    private int AlignGroup(IMediaType mediaType, string alias, string name, Guid canonicalKey)
    {
        PropertyGroup? group = AddQencodeVideoMediaTypeMigration.FindGroup(mediaType, alias, name);
        if (group is null)
        {
            _logger.LogWarning("Property group '{Name}' ({Alias}) not found on the Video media type; skipping key alignment", name, alias);
            return 0;
        }

        if (group.Key == canonicalKey)
        {
            return 0;
        }

        // Another row already owning the canonical key would make the UPDATE below fail.
        if (Database.ExecuteScalar<int>("SELECT COUNT(*) FROM cmsPropertyTypeGroup WHERE uniqueID = @0 AND id <> @1",
                canonicalKey, group.Id) > 0)
        {
            // The count excludes this group's own id, so only a different row holding the key
            // blocks the change; the group then keeps its old key and 0 is returned.
            _logger.LogWarning(
                "Cannot re-key property group '{Name}' ({OldKey}) to {CanonicalKey}: that key is already in use. "
                + "The Video media type will not deploy until this is resolved manually",
                name, group.Key, canonicalKey);
            return 0;
        }

        Guid oldKey = group.Key;

        // Rewrites only the uniqueID column of this one row, found by the group's id.
        Database.Execute("UPDATE cmsPropertyTypeGroup SET uniqueID = @0 WHERE id = @1", canonicalKey, group.Id);

        _logger.LogInformation("Re-keyed property group '{Name}' from {OldKey} to canonical {CanonicalKey}",
            name, oldKey, canonicalKey);

        return 1;
    }

    /// <summary>
    /// Matches by exact alias on the type's PropertyTypes. Unlike AlignGroup, it returns 0 without
    /// a warning when the property is absent.
    /// </summary>
    private int AlignProperty(IMediaType mediaType, string alias, Guid canonicalKey)
    {
        IPropertyType? propertyType = mediaType.PropertyTypes.FirstOrDefault(pt => pt.Alias == alias);
        if (propertyType is null)
        {
            return 0;
        }

        if (propertyType.Key == canonicalKey)
        {
            return 0;
        }

        // Skip when another property type already holds the canonical key.
        if (Database.ExecuteScalar<int>("SELECT COUNT(*) FROM cmsPropertyType WHERE UniqueId = @0 AND id <> @1",
                canonicalKey, propertyType.Id) > 0)
        {
            _logger.LogWarning(
                "Cannot re-key property '{Alias}' ({OldKey}) to {CanonicalKey}: that key is already in use. "
                + "The Video media type will not deploy until this is resolved manually",
                alias, propertyType.Key, canonicalKey);
            return 0;
        }

        Guid oldKey = propertyType.Key;

        // Rewrites only the UniqueId column of this one row, found by the property type's id.
        Database.Execute("UPDATE cmsPropertyType SET UniqueId = @0 WHERE id = @1", canonicalKey, propertyType.Id);

        _logger.LogInformation("Re-keyed property '{Alias}' from {OldKey} to canonical {CanonicalKey}", alias, oldKey, canonicalKey);

        return 1;
    }
}
