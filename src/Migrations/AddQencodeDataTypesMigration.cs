/*
 * Umbraco migration whose MigrateAsync looks up each of the three data types separately and calls
 * CreateAsync only for the ones it cannot find. This means it can run on a site that already has
 * some or all of them without making duplicates. CreateAsync finds the named property editor in
 * the injected collection, builds a DataType on the given fixed key, and saves it through
 * IDataTypeService.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.PropertyEditors;
using Umbraco.Cms.Core.Serialization;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Infrastructure.Migrations;

namespace Bellenor.Umbraco.Qencode.Core.Migrations;

/// <summary>
/// Creates the three Qencode data types on their canonical keys: the video manager and the video
/// picker (JSON values, UIs from the back-office package) and the "Qencode Poster" image cropper.
/// A data type that already exists, on its key or under its alias or name, is left alone.
/// </summary>
public class AddQencodeDataTypesMigration : AsyncMigrationBase
{
    internal const string VideoManagerUiAlias = "Bellenor.Qencode.VideoManager";
    /// <summary>
    /// QencodeVideoPickerValueConverter matches properties by comparing their EditorUiAlias with
    /// this value, so changing it leaves data types saved under the old value without that
    /// converter.
    /// </summary>
    internal const string VideoPickerUiAlias = "Bellenor.Qencode.VideoPicker";
    /// <summary>
    /// All image cropper data types share one UI alias, so when the fixed key is absent the poster
    /// is found by this name among them.
    /// </summary>
    internal const string PosterName = "Qencode Poster";

    // Fixed keys, so the data types are identical on every site.
    internal static readonly Guid VideoManagerDataTypeKey = new("ae01bf8c-fb06-43d0-a738-f57f79efd562");
    internal static readonly Guid VideoPickerDataTypeKey = new("69caddbb-7ddf-4d69-a48d-95913a773494");
    internal static readonly Guid PosterDataTypeKey = new("2cdd8802-8b05-49f7-ab63-23f5a994be16");

    private readonly IDataTypeService _dataTypeService;
    private readonly PropertyEditorCollection _propertyEditors;
    private readonly IConfigurationEditorJsonSerializer _serializer;
    private readonly ILogger<AddQencodeDataTypesMigration> _logger;

    public AddQencodeDataTypesMigration(
        IMigrationContext context,
        IDataTypeService dataTypeService,
        PropertyEditorCollection propertyEditors,
        IConfigurationEditorJsonSerializer serializer,
        ILogger<AddQencodeDataTypesMigration> logger)
        : base(context)
    {
        _dataTypeService = dataTypeService;
        _propertyEditors = propertyEditors;
        _serializer = serializer;
        _logger = logger;
    }

    protected override async Task MigrateAsync()
    {
        // The fixed key finds a data type this migration made earlier, and the UI alias search
        // finds one created on another key; a match on either skips creation.
        if (await _dataTypeService.GetAsync(VideoManagerDataTypeKey) is null
            && !(await _dataTypeService.GetByEditorUiAlias(VideoManagerUiAlias)).Any())
        {
            await CreateAsync("Qencode Video Manager", VideoManagerDataTypeKey, Constants.PropertyEditors.Aliases.PlainJson, VideoManagerUiAlias);
        }

        // Each data type is tested on its own, so a site that already has the manager still gets a
        // missing picker or poster.
        if (await _dataTypeService.GetAsync(VideoPickerDataTypeKey) is null
            && !(await _dataTypeService.GetByEditorUiAlias(VideoPickerUiAlias)).Any())
        {
            await CreateAsync("Qencode Video Picker", VideoPickerDataTypeKey, Constants.PropertyEditors.Aliases.PlainJson, VideoPickerUiAlias);
        }

        // Only croppers named exactly "Qencode Poster" count here, so a renamed poster on another
        // key does not stop a second one from being made.
        if (await _dataTypeService.GetAsync(PosterDataTypeKey) is null
            && !(await _dataTypeService.GetByEditorAliasAsync(Constants.PropertyEditors.Aliases.ImageCropper)).Any(dt => dt.Name == PosterName))
        {
            // The crop aliases are the ones VideoSeoExtensions asks for.
            await CreateAsync(PosterName, PosterDataTypeKey, Constants.PropertyEditors.Aliases.ImageCropper, "Umb.PropertyEditorUi.ImageCropper",
                new Dictionary<string, object>
                {
                    ["crops"] = new object[]
                    {
                        new { alias = "16x9", width = 1600, height = 900 },
                        new { alias = "4x3", width = 1200, height = 900 },
                        new { alias = "1x1", width = 900, height = 900 },
                    },
                });
        }
    }

    /// <summary>
    /// Every failure is logged and the method returns normally, so MigrateAsync goes on to the
    /// remaining data types. A null configuration becomes an empty dictionary.
    /// </summary>
    private async Task CreateAsync(string name, Guid key, string editorAlias, string editorUiAlias, Dictionary<string, object>? configuration = null)
    {
        // editorAlias must name a registered data editor (PlainJson or ImageCropper here);
        // otherwise nothing is saved.
        if (!_propertyEditors.TryGet(editorAlias, out IDataEditor? editor))
        {
            _logger.LogError("Property editor {EditorAlias} not found; cannot create data type '{Name}'", editorAlias, name);
            return;
        }

        var dataType = new DataType(editor, _serializer)
        {
            Name = name,
            Key = key,
            EditorUiAlias = editorUiAlias,
            ConfigurationData = configuration ?? new Dictionary<string, object>(),
        };

        // The save is attributed to the super user key. A refused save comes back as an
        // unsuccessful result carrying a status, and that status is logged.
        var result = await _dataTypeService.CreateAsync(dataType, Constants.Security.SuperUserKey);
        if (!result.Success)
        {
            _logger.LogError("Could not create data type '{Name}': {Status}", name, result.Status);
            return;
        }

        _logger.LogInformation("Created data type '{Name}' ({Key})", name, key);
    }
}
