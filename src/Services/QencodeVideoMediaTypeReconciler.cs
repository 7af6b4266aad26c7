using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.PropertyEditors;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Extensions;
using Bellenor.Umbraco.Qencode.Core.Migrations;

namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Declarative reconciler for the Qencode Video media type.
///
/// Every group and property the plugin depends on is described declaratively in
/// <see cref="QencodeVideoMediaTypeSchema"/>. On startup this compares the persisted
/// <see cref="IMediaType"/> against that schema, repairs any drift, then saves via
/// the service.
/// </summary>
public class QencodeVideoMediaTypeReconciler : IQencodeVideoMediaTypeReconciler
{
    private readonly IDataTypeService _dataTypeService;
    private readonly IMediaTypeService _mediaTypeService;
    private readonly IShortStringHelper _shortStringHelper;
    private readonly ILogger<QencodeVideoMediaTypeReconciler> _logger;

    public QencodeVideoMediaTypeReconciler(
        IDataTypeService dataTypeService,
        IMediaTypeService mediaTypeService,
        IShortStringHelper shortStringHelper,
        ILogger<QencodeVideoMediaTypeReconciler> logger)
    {
        _dataTypeService = dataTypeService;
        _mediaTypeService = mediaTypeService;
        _shortStringHelper = shortStringHelper;
        _logger = logger;
    }

    /// <summary>
    /// Pre-rename group aliases that may still exist on an environment, keyed by the
    /// alias the group should have now. Used by <see cref="FindGroup"/>'s fallback.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string[]> LegacyGroupAliases =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["video/seo"] = ["video/sEOMetadata", "video/seoMetadata"],
            ["video"] = Array.Empty<string>(),
            ["qencode"] = Array.Empty<string>()
        };

    public async Task<QencodeReconcileResult> ReconcileAsync()
    {
        var mediaType = _mediaTypeService.Get("umbracoMediaVideo");
        if (mediaType is null)
            return QencodeReconcileResult.NotApplicable("Video media type not found");

        var repairs = new List<string>();

        // Groups are reconciled before properties so that properties are added or moved into
        // groups that already exist. Obsolete groups are removed after properties, so a group
        // emptied by a move can be deleted in this same pass.
        foreach (var groupSpec in QencodeVideoMediaTypeSchema.Groups)
            ReconcileGroup(mediaType, groupSpec, repairs);

        foreach (var propertySpec in QencodeVideoMediaTypeSchema.Properties)
            await ReconcilePropertyAsync(mediaType, propertySpec, repairs);

        RemoveObsoleteGroups(mediaType, repairs);
        ReconcileAllowedChildren(mediaType, repairs);

        // Only listed repairs decide whether anything is saved. A change made without adding a
        // repair, such as group sort order alone, is not saved unless another repair also fires.
        if (repairs.Count == 0)
            return QencodeReconcileResult.AlreadyCorrect();

        var saved = await _mediaTypeService.UpdateAsync(mediaType, Constants.Security.SuperUserKey);
        if (!saved.Success)
            throw new InvalidOperationException($"Could not save the Video media type: {saved.Result}");

        // LogWarning, not Information: under normal operation the reconciler is
        // idempotent, so a repair firing on a fresh boot is a deviation worth seeing.
        _logger.LogWarning(
            "Repaired the Video media type ({Count} change(s)): {Repairs}. This should not " +
            "recur on every startup — if it does, something else is reverting the schema " +
            "(Umbraco Deploy applying a stale .uda, or a backoffice edit).",
            repairs.Count, string.Join("; ", repairs));
        return QencodeReconcileResult.Repaired(repairs);
    }

    /// <summary>
    /// Ensures a property group exists with the expected alias, name, GUID key, type and
    /// sort order.
    ///
    /// Existence is checked by key first, then alias, then legacy alias, then name.
    /// A group found by any of these is repaired in place rather than removed and re-added.
    /// </summary>
    private void ReconcileGroup(IMediaType mediaType, QencodeGroupSpec spec, List<string> repairs)
    {
        var group = FindGroup(mediaType, spec);

        if (group is null)
        {
            // The new group is read back by alias below because AddPropertyGroup does not return
            // it here. If it cannot be found, the error is logged and the rest of this spec is
            // skipped.
            mediaType.AddPropertyGroup(spec.Alias, spec.Name);
            group = mediaType.PropertyGroups.FirstOrDefault(g => string.Equals(g.Alias, spec.Alias, StringComparison.Ordinal));

            if (group is null)
            {
                _logger.LogError("Could not create property group '{Alias}' on the Video media type", spec.Alias);
                return;
            }

            repairs.Add($"created group '{spec.Alias}'");
        }

        if (!string.Equals(group.Alias, spec.Alias, StringComparison.Ordinal))
        {
            repairs.Add($"renamed group '{group.Alias}' -> '{spec.Alias}'");
            group.Alias = spec.Alias;
        }

        if (!string.Equals(group.Name, spec.Name, StringComparison.Ordinal))
        {
            repairs.Add($"renamed group '{spec.Alias}' to '{spec.Name}'");
            group.Name = spec.Name;
        }

        // A null Key in the spec leaves whatever key the group already has. Only a declared key is
        // pinned.
        if (spec.Key is { } expectedKey && group.Key != expectedKey)
        {
            repairs.Add($"pinned key of group '{spec.Alias}' ({group.Key} -> {expectedKey})");
            group.Key = expectedKey;
        }

        if (group.Type != spec.Type)
        {
            repairs.Add($"set group '{spec.Alias}' to {spec.Type}");
            group.Type = spec.Type;
        }

        // Sort order is corrected without adding a repair entry, so a change to it alone does not
        // trigger a save or a warning.
        if (group.SortOrder != spec.SortOrder)
            group.SortOrder = spec.SortOrder;
    }

    private async Task ReconcilePropertyAsync(IMediaType mediaType, QencodePropertySpec spec, List<string> repairs)
    {
        var actual = mediaType.PropertyTypes.FirstOrDefault(p => string.Equals(p.Alias, spec.Alias, StringComparison.Ordinal));

        if (actual is null)
        {
            if (!spec.CreateIfMissing) return;

            // The data type is resolved only when the property must be created. Existing
            // properties are never checked against their data type here.
            var dataType = await spec.ResolveDataTypeAsync(_dataTypeService);
            if (dataType is null)
            {
                _logger.LogError("Cannot add Qencode property '{Alias}': its data type could not be resolved. Has AddQencodeDataTypesMigration run?", spec.Alias);
                return;
            }

            var propertyType = new PropertyType(_shortStringHelper, dataType, spec.Alias)
            {
                Name = spec.Name,
                Description = spec.Description
            };

            // Pin the key before the property type is added to the media type.
            if (spec.Key is { } propKey)
                propertyType.Key = propKey;

            mediaType.AddPropertyType(propertyType, spec.GroupAlias, spec.GroupName);
            repairs.Add($"added property '{spec.Alias}' to '{spec.GroupAlias}'");

            // The checks below run on the new property too: AddPropertyType puts it last in its
            // group, and its sort order is set here rather than on the next start.
            actual = propertyType;
        }

        if (spec.Key is { } expectedKey && actual.Key != expectedKey)
        {
            repairs.Add($"pinned key of property '{spec.Alias}' ({actual.Key} -> {expectedKey})");
            actual.Key = expectedKey;
        }

        if (!string.Equals(actual.Name, spec.Name, StringComparison.Ordinal))
        {
            repairs.Add($"renamed property '{spec.Alias}' '{actual.Name}' -> '{spec.Name}'");
            actual.Name = spec.Name;
        }

        // Only repair SortOrder for properties the plugin may create itself. For
        // everything else the persisted order wins.
        if (spec.CreateIfMissing)
        {
            // The expected sort order is the spec's zero-based position among the schema
            // properties of the same group. For example, a spec listed third within "video/seo"
            // gets 2. Properties with CreateIfMissing false still count toward that position.
            var expected = QencodeVideoMediaTypeSchema.Properties
                .Where(p => p.GroupAlias == spec.GroupAlias)
                .ToList()
                .IndexOf(spec);

            if (actual.SortOrder != expected)
            {
                repairs.Add($"set sort order of property '{spec.Alias}' ({actual.SortOrder} -> {expected})");
                actual.SortOrder = expected;
            }
        }

        // Move the property into its expected group rather than removing and re-adding it.
        var currentGroup = mediaType.PropertyGroups.FirstOrDefault(g =>
            g.PropertyTypes is not null && g.PropertyTypes.Any(p => string.Equals(p.Alias, spec.Alias, StringComparison.Ordinal)));

        // A property that no group holds has a null currentGroup and is left where it is.
        if (currentGroup is not null && !string.Equals(currentGroup.Alias, spec.GroupAlias, StringComparison.Ordinal))
        {
            mediaType.MovePropertyType(spec.Alias, spec.GroupAlias);
            repairs.Add($"moved property '{spec.Alias}' from '{currentGroup.Alias}' to '{spec.GroupAlias}'");
        }
    }

    /// <summary>
    /// Declares which media types may sit under the Video node in the media tree.
    ///
    /// Missing entries are appended at the end; existing entries and their sort order
    /// are left as they are.
    /// </summary>
    private void ReconcileAllowedChildren(IMediaType mediaType, List<string> repairs)
    {
        // A null AllowedContentTypes counts as an empty list. The property is assigned back only
        // if something was added.
        var existing = mediaType.AllowedContentTypes?.ToList() ?? [];
        var changed = false;

        foreach (var alias in QencodeVideoMediaTypeSchema.AllowedChildMediaTypeAliases)
        {
            if (existing.Any(a => string.Equals(a.Alias, alias, StringComparison.Ordinal)))
                continue;

            // A child type that is missing is skipped with a warning and no repair entry, so its
            // absence alone never triggers a save.
            var childType = _mediaTypeService.Get(alias);
            if (childType is null)
            {
                _logger.LogWarning(
                    "Media type '{Alias}' was not found, so it could not be allowed as a child of " +
                    "Video. Local storage mode cannot import renditions of this kind until it exists.",
                    alias);
                continue;
            }

            // The new entry's sort order equals the current list count, so each appended child
            // sorts after every existing one. For example, with two existing entries it gets 2.
            existing.Add(new ContentTypeSort(childType.Key, existing.Count, childType.Alias));
            repairs.Add($"allowed media type '{alias}' as a child of Video");
            changed = true;
        }

        if (changed)
            mediaType.AllowedContentTypes = existing;
    }

    /// <summary>
    /// Removes property groups the plugin no longer owns, but ONLY if they are empty.
    ///
    /// An empty group has nothing to lose. A group that still holds properties is left
    /// alone and reported — deleting it would destroy that data.
    /// </summary>
    private void RemoveObsoleteGroups(IMediaType mediaType, List<string> repairs)
    {
        // The matches are copied to a list first because groups are removed from PropertyGroups
        // inside the loop below.
        var obsolete = mediaType.PropertyGroups
            .Where(g => g.Alias is not null && QencodeVideoMediaTypeSchema.ObsoleteGroupAliases.Contains(g.Alias))
            .ToList();

        foreach (var group in obsolete)
        {
            // A null PropertyTypes counts as zero, so such a group is treated as empty and
            // removed.
            var propertyCount = group.PropertyTypes?.Count ?? 0;

            if (propertyCount > 0)
            {
                _logger.LogWarning(
                    "Obsolete property group '{Alias}' still holds {Count} propert(ies) and was left in place. " +
                    "Removing it would destroy their stored content.",
                    group.Alias, propertyCount);
                continue;
            }

            mediaType.PropertyGroups.Remove(group);
            repairs.Add($"removed empty obsolete group '{group.Alias}'");
        }
    }

    /// <summary>
    /// Finds a group by, in order: stable GUID key, exact alias, any legacy alias
    /// (covers the pre-rename <c>video/sEOMetadata</c> alias), then exact name with a
    /// matching parent. Any of these is treated as the same group and will
    /// be repaired by alias/name/type to match <paramref name="spec"/>.
    /// </summary>
    private static PropertyGroup? FindGroup(IMediaType mediaType, QencodeGroupSpec spec)
    {
        var groups = mediaType.PropertyGroups.ToList();

        // 1. Stable identity — survives any rename.
        var byKey = groups.FirstOrDefault(g => spec.Key is { } key && g.Key == key);
        if (byKey is not null) return byKey;

        // 2. Exact alias match (existing, correctly-named group).
        var byAlias = groups.FirstOrDefault(g => string.Equals(g.Alias, spec.Alias, StringComparison.Ordinal));
        if (byAlias is not null) return byAlias;

        // 3. Known pre-rename alias.
        if (LegacyGroupAliases.TryGetValue(spec.Alias, out var legacyAliases))
        {
            // Legacy aliases are compared case-insensitively, unlike the ordinal match on the
            // current alias above.
            var byLegacyAlias = groups.FirstOrDefault(g => legacyAliases.Contains(g.Alias, StringComparer.OrdinalIgnoreCase));
            if (byLegacyAlias is not null) return byLegacyAlias;
        }

        // 4. Matching name at the same parent path. Looser than alias but catches drift
        //    where someone hand-edited the alias while leaving the name.
        return groups.FirstOrDefault(g =>
            string.Equals(g.Name, spec.Name, StringComparison.Ordinal)
            && HasSameParent(g.Alias, spec.Alias));
    }

    private static bool HasSameParent(string? actualAlias, string expectedAlias)
    {
        // Compare the parent segments, i.e. everything before the last "/".
        static string Parent(string alias)
        {
            var lastSlash = alias.LastIndexOf('/');
            // An alias without "/" has the empty string as its parent, so two top-level aliases
            // always count as siblings.
            return lastSlash < 0 ? string.Empty : alias[..lastSlash];
        }

        return actualAlias is not null && string.Equals(Parent(actualAlias), Parent(expectedAlias), StringComparison.Ordinal);
    }
}
