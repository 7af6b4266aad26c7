/*
 * Makes sure the media type with alias umbracoMediaVideo exists and carries the Qencode groups,
 * tab and properties, as one step of a migration plan. MigrateAsync first resolves every data type
 * it needs. It then either builds a new media type or loads the existing one, and adds each
 * missing group and property through AddGroup and AddProperty. It saves once at the end, with
 * create or update depending on which path was taken. Groups and properties get fixed keys from
 * the static tables, and AlignQencodeMediaTypeKeysMigration reads those tables and FindGroup to
 * re-key sites whose parts were created with other keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Services.OperationStatus;
using Umbraco.Cms.Core.Strings;
using Umbraco.Cms.Infrastructure.Migrations;

namespace Bellenor.Umbraco.Qencode.Core.Migrations;

/// <summary>
/// When the type already has every property, a re-run adds nothing, but it still reapplies the
/// group keys and the tab settings and still calls UpdateAsync.
/// </summary>
public class AddQencodeVideoMediaTypeMigration : AsyncMigrationBase
{
    // Fixed keys for the seeded media type, groups and tab, so they are identical on every site.
    internal static readonly Guid SeededVideoMediaTypeKey = new("f6c515bb-653c-4bdc-821c-987729ebe327");
    internal static readonly Guid VideoQencodeGroupKey = new("f25a97bf-46e9-4018-bde0-0c2b312dab4f");
    internal static readonly Guid SeoGroupKey = new("2bbd5cd9-1496-4297-a09b-14d0536cadf1");
    internal static readonly Guid QencodeTabKey = new("9196f195-ac28-4499-a115-ce5b36db6eac");

    // Fixed keys for the properties the seeded Video media type carries.
    // "umbracoFile" is not keyed here: it belongs to the core Video media type.
    internal static readonly IReadOnlyDictionary<string, Guid> PropertyKeysByAlias = new Dictionary<string, Guid>
    {
        ["qencodeModes"] = new("134457fe-9b8b-4f7a-b12e-063a01ebffef"),
        ["qencodePoster"] = new("dc6073bc-dad1-4217-99d9-a308a225649a"),
        ["videoName"] = new("8f049004-5121-4c8f-bc29-83c7d5f41926"),
        ["videoDescription"] = new("a356dbed-3f2e-4589-ab8a-77109c93ace7"),
        ["videoUploadDate"] = new("8d770862-4189-4ccc-a9c5-78e6b752df49"),
        ["captionsFile"] = new("a35731aa-b8db-4ef1-b1d2-b4f39a58386c"),
        ["qencodeStatus"] = new("8797f099-91d1-47a8-8245-42eba893842b"),
        ["qencodeTaskToken"] = new("1deb2de9-a16d-4249-91d1-bba3233884e8"),
        ["qencodePrimaryUrl"] = new("2442239e-ec50-439c-8173-f5d1001b8634"),
        ["qencodeDuration"] = new("81fb9f19-c199-41fc-8800-669286993ac5"),
        ["qencodeCdnUrls"] = new("788717e9-be0e-4b52-8555-9e28dbe8531b"),
        ["qencodeSubtitlesUrl"] = new("2df4fd6f-8f79-4bdb-b386-5d9ffd80318a"),
        ["qencodeHasAudio"] = new("a654cc6f-827e-4dfd-9a66-0a967ce622a7"),
        ["qencodeErrorMessage"] = new("7e698d29-468f-44c8-b0fb-e9acf03ed2e8"),
        ["qencodeOutputsJson"] = new("99a7b017-feba-49cb-9c75-4dcbd8f95138"),
        ["qencodeLocalRenditions"] = new("b4fd2a5b-2dce-49f8-a389-422cd7f92a60"),
    };

    // The file picker is core's, left on the key core gave it.
    internal static readonly IReadOnlySet<string> PropertiesWithoutCanonicalKeys =
        new HashSet<string>(new[] { "umbracoFile" }, StringComparer.Ordinal);

    private readonly IDataTypeService _dataTypeService;
    private readonly IMediaTypeService _mediaTypeService;
    private readonly IShortStringHelper _shortStringHelper;
    private readonly ILogger<AddQencodeVideoMediaTypeMigration> _logger;

    public AddQencodeVideoMediaTypeMigration(
        IMigrationContext context,
        IDataTypeService dataTypeService,
        IMediaTypeService mediaTypeService,
        IShortStringHelper shortStringHelper,
        ILogger<AddQencodeVideoMediaTypeMigration> logger)
        : base(context)
    {
        _dataTypeService = dataTypeService;
        _mediaTypeService = mediaTypeService;
        _shortStringHelper = shortStringHelper;
        _logger = logger;
    }

    /// <summary>
    /// Group aliases are parent-qualified paths: the two 'video/' groups share the parent part
    /// 'video', while 'qencode' has no '/' and is turned into a tab further down. The Qencode group
    /// and the Qencode tab share the name 'Qencode', which is why FindGroup also checks the alias
    /// prefix.
    /// </summary>
    internal const string VideoQencodeGroupAlias = "video/qencode";
    internal const string VideoQencodeGroupName = "Qencode";
    internal const string SeoGroupAlias = "video/seo";
    internal const string SeoGroupName = "SEO Metadata";
    internal const string QencodeTabAlias = "qencode";
    internal const string QencodeTabName = "Qencode";

    /// <summary>
    /// Order matters here. All data types are resolved before any change, so a missing one leaves
    /// the media type untouched. Each group is added before the properties placed in it, so the
    /// group already carries its fixed key.
    /// </summary>
    protected override async Task MigrateAsync()
    {
        // The video manager and poster data types are found by UI alias and by name rather than by
        // key, and each lookup logs its own warning when nothing matches.
        IDataType? videoManager = await GetRequiredDataTypeByUiAliasAsync("Bellenor.Qencode.VideoManager");
        IDataType? poster = await GetRequiredPosterDataTypeAsync();
        // The four core data types are fetched by their well-known Umbraco keys.
        IDataType? textstring = await _dataTypeService.GetAsync(Constants.DataTypes.Guids.TextstringGuid);
        IDataType? textarea = await _dataTypeService.GetAsync(Constants.DataTypes.Guids.TextareaGuid);
        IDataType? datePicker = await _dataTypeService.GetAsync(Constants.DataTypes.Guids.DatePickerGuid);
        IDataType? upload = await _dataTypeService.GetAsync(Constants.DataTypes.Guids.UploadGuid);

        // Any null here ends the step normally: nothing is created or saved and no exception is
        // thrown, unlike a rejected save further down.
        if (videoManager is null || poster is null || textstring is null || textarea is null ||
            datePicker is null || upload is null)
        {
            _logger.LogWarning("One or more required data types were not found; skipping Video media type setup");
            return;
        }

        // Looked up by alias, so a site that already has a Video media type gets the Qencode parts
        // added to that type rather than getting a second type.
        IMediaType? mediaType = _mediaTypeService.Get("umbracoMediaVideo");
        var isNew = false;

        if (mediaType is null)
        {
            // The fixed key is set here only, because an existing type keeps its own key.
            mediaType = new MediaType(_shortStringHelper, Constants.System.Root)
            {
                Key = SeededVideoMediaTypeKey,
                Alias = "umbracoMediaVideo",
                Name = "Video",
                Icon = "icon-video",
                AllowedAsRoot = true
            };

            // The file picker property is only added to a type created here, and only when the
            // core UploadVideo data type exists; an existing type keeps its own umbracoFile
            // property untouched.
            if (await _dataTypeService.GetAsync(Constants.DataTypes.Guids.UploadVideoGuid) is { } uploadVideo)
            {
                AddProperty(mediaType, "umbracoFile", "Upload video file", uploadVideo, "media", "Media");
            }

            // isNew decides between CreateAsync and UpdateAsync at save time.
            isNew = true;
            _logger.LogInformation("Video media type not found; creating it");
        }

        // Each group is given its fixed key, whether it is new or already existed.
        AddGroup(mediaType, VideoQencodeGroupAlias, VideoQencodeGroupName, VideoQencodeGroupKey);
        // Only properties missing from the type are added, so on an existing type these calls may
        // add none, some or all of them.
        AddProperty(mediaType, "qencodeModes", "Video processing",
            videoManager, VideoQencodeGroupAlias, VideoQencodeGroupName);
        AddProperty(mediaType, "qencodePoster", "Poster image (manual override)",
            poster, VideoQencodeGroupAlias, VideoQencodeGroupName,
            "Optional. When set, this image is used as the poster and auto thumbnail generation is skipped.");

        AddGroup(mediaType, SeoGroupAlias, SeoGroupName, SeoGroupKey);
        AddProperty(mediaType, "videoName", "Video name",
            textstring, SeoGroupAlias, SeoGroupName, "For structured data (SEO) — not the file name.");
        AddProperty(mediaType, "videoDescription", "Video description",
            textarea, SeoGroupAlias, SeoGroupName, "For structured data (SEO).");
        AddProperty(mediaType, "videoUploadDate", "Upload date",
            datePicker, SeoGroupAlias, SeoGroupName,
            "When the video was first published, for structured data.");
        AddProperty(mediaType, "captionsFile", "Captions file (.vtt override)",
            upload, SeoGroupAlias, SeoGroupName,
            "Optional manual override of the generated subtitles file.");

        AddGroup(mediaType, QencodeTabAlias, QencodeTabName, QencodeTabKey);

        // The Qencode group is shown as a tab.
        if (mediaType.PropertyGroups.TryGetValue(QencodeTabAlias, out PropertyGroup? tab))
        {
            // TryGetValue finds the group by its alias 'qencode'. Type and SortOrder are set each
            // time the step runs, so any later change an editor makes to them is overwritten on
            // that run.
            tab.Type = PropertyGroupType.Tab;
            tab.SortOrder = 1;
        }

        // The JSON-bearing properties use the textarea data type and the rest use textstring,
        // including qencodeDuration and qencodeHasAudio.
        AddProperty(mediaType, "qencodeStatus", "Status", textstring, QencodeTabAlias, QencodeTabName);
        AddProperty(mediaType, "qencodeTaskToken", "Task token", textstring, QencodeTabAlias, QencodeTabName);
        AddProperty(mediaType, "qencodePrimaryUrl", "Primary CDN URL", textstring, QencodeTabAlias, QencodeTabName);
        AddProperty(mediaType, "qencodeDuration", "Duration (seconds)", textstring, QencodeTabAlias, QencodeTabName);
        AddProperty(mediaType, "qencodeCdnUrls", "Transcoded CDN URLs (JSON)", textarea, QencodeTabAlias, QencodeTabName);
        AddProperty(mediaType, "qencodeSubtitlesUrl", "Subtitles URL (VTT)", textstring, QencodeTabAlias, QencodeTabName);
        AddProperty(mediaType, "qencodeHasAudio", "Has audio", textstring, QencodeTabAlias, QencodeTabName);
        AddProperty(mediaType, "qencodeErrorMessage", "Error message", textstring, QencodeTabAlias, QencodeTabName);
        AddProperty(mediaType, "qencodeOutputsJson", "Auxiliary outputs (JSON)", textarea, QencodeTabAlias, QencodeTabName);
        AddProperty(mediaType, "qencodeLocalRenditions", "Local renditions (JSON)", textarea, QencodeTabAlias, QencodeTabName);

        // All additions from this run go through a single save call, made as the super user.
        Attempt<ContentTypeOperationStatus> saved = isNew
            ? await _mediaTypeService.CreateAsync(mediaType, Constants.Security.SuperUserKey)
            : await _mediaTypeService.UpdateAsync(mediaType, Constants.Security.SuperUserKey);

        // A rejected save fails the plan at this step, so it runs again on the next start.
        if (!saved.Success)
        {
            throw new InvalidOperationException($"Could not save media type '{mediaType.Alias}': {saved.Result}");
        }

        _logger.LogInformation("Ensured Qencode properties on media type '{Alias}' (newly created: {IsNew})", mediaType.Alias, isNew);
    }

    /// <summary>
    /// Takes the first data type whose editor UI alias matches, so if several match, the service's
    /// return order decides which one is used. It returns null with a warning rather than throwing,
    /// leaving MigrateAsync to skip the step.
    /// </summary>
    private async Task<IDataType?> GetRequiredDataTypeByUiAliasAsync(string editorUiAlias)
    {
        IDataType? dataType = (await _dataTypeService.GetByEditorUiAlias(editorUiAlias)).FirstOrDefault();
        if (dataType is null)
        {
            _logger.LogWarning("Data type with UI alias '{Alias}' not found; has AddQencodeDataTypesMigration run?", editorUiAlias);
        }

        return dataType;
    }

    /// <summary>
    /// Only an image cropper data type named exactly 'Qencode Poster' matches; under any other name
    /// it is not found and MigrateAsync skips the whole step.
    /// </summary>
    private async Task<IDataType?> GetRequiredPosterDataTypeAsync()
    {
        // Poster data type is shared (Umbraco.ImageCropper) and only distinguishable by name.
        IDataType? dataType = (await _dataTypeService.GetByEditorAliasAsync("Umbraco.ImageCropper"))
            .FirstOrDefault(dt => dt.Name == "Qencode Poster");

        if (dataType is null)
        {
            _logger.LogWarning("Data type '{Name}' not found; has AddQencodeDataTypesMigration run?", "Qencode Poster");
        }

        return dataType;
    }

    /// <summary>
    /// Adds one property type to the given group unless a property with that alias already exists
    /// on the type. An existing property is neither moved to this group nor renamed, and its key is
    /// not changed here.
    /// </summary>
    private void AddProperty(
        IMediaType mediaType,
        string alias,
        string name,
        IDataType dataType,
        string groupAlias,
        string groupName,
        string? description = null)
    {
        // Idempotent: existing property types are left alone, so the migration is safe to re-run
        // and values already stored on videos are not disturbed.
        if (mediaType.PropertyTypeExists(alias))
        {
            return;
        }

        var propertyType = new PropertyType(_shortStringHelper, dataType, alias)
        {
            Name = name,
            Description = description
        };

        // Pin the canonical key; an alias without one would get a random key.
        if (PropertyKeysByAlias.TryGetValue(alias, out Guid canonicalKey))
        {
            propertyType.Key = canonicalKey;
        }
        else if (!PropertiesWithoutCanonicalKeys.Contains(alias))
        {
            // The error does not stop the add: the property is still added, with whatever key it
            // was created with. umbracoFile alone is exempt from this error.
            _logger.LogError(
                "Qencode property '{Alias}' has no canonical key in PropertyKeysByAlias and will get a random one, which " +
                "will stop the Video media type deploying. Add a key for it and a new AlignQencodeMediaTypeKeysMigration step.", alias);
        }

        // groupAlias and groupName match the AddGroup call made just before, so the property lands
        // in the group whose key was already set.
        mediaType.AddPropertyType(propertyType, groupAlias, groupName);
    }

    /// <summary>
    /// Applies the fixed key on every run, whether the group was just added or already existed. If
    /// no group with this exact name exists under the same parent, for example because it was
    /// renamed, FindGroup returns null and the key is left as it was.
    /// </summary>
    private static void AddGroup(IMediaType mediaType, string alias, string name, Guid canonicalKey)
    {
        // `alias` is the parent-qualified path ("video/qencode").
        mediaType.AddPropertyGroup(alias, name);

        // The seeded key is imposed after the group has been added or found.
        PropertyGroup? group = FindGroup(mediaType, alias, name);
        if (group is not null)
        {
            group.Key = canonicalKey;
        }
    }

    // Finds the group by name and by the parent part of its alias, so a same-named group
    // elsewhere on the type is not matched.
    internal static PropertyGroup? FindGroup(IMediaType mediaType, string alias, string name)
    {
        // Example: for 'video/qencode' the last '/' is at index 5, so parentPrefix is 'video/' and
        // only groups whose alias starts with 'video/' qualify. For 'qencode' there is no '/',
        // parentPrefix is empty, and only groups with no '/' in their alias qualify. This keeps
        // the 'Qencode' group and the 'Qencode' tab apart.
        var separator = alias.LastIndexOf('/');
        var parentPrefix = separator >= 0 ? alias[..(separator + 1)] : string.Empty;

        // Returns the first match in PropertyGroups order. A null alias is treated as empty, so it
        // can only match in the top-level case.
        return mediaType.PropertyGroups.FirstOrDefault(g =>
            g.Name == name &&
            (parentPrefix.Length > 0
                ? (g.Alias ?? string.Empty).StartsWith(parentPrefix, StringComparison.Ordinal)
                : !(g.Alias ?? string.Empty).Contains('/', StringComparison.Ordinal)));
    }
}
