using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;

namespace Bellenor.Umbraco.Qencode.Core.Migrations;

/// <summary>
/// Describes one property the plugin expects on the Video media type: its alias, display name,
/// fixed key, the tab or group it belongs to and the data type it uses. When CreateIfMissing is
/// false, the property is only placed into its group and never added.
/// </summary>
public sealed record QencodePropertySpec(
    string Alias,
    string Name,
    Guid? Key,
    string GroupAlias,
    string GroupName,
    QencodeDataTypeRef DataType,
    string? Description = null,
    bool CreateIfMissing = true)
{
    /// <summary>
    /// Built-in types resolved statically; VideoManager resolves to the plugin's own
    /// data type by its editor UI alias. Null when the type can't be found.
    /// "Poster" is the plugin's "Qencode Poster" image cropper, singled out by name among the
    /// Umbraco.ImageCropper data types, as the migrations do.
    /// </summary>
    public async Task<IDataType?> ResolveDataTypeAsync(IDataTypeService dataTypeService)
        => DataType switch
        {
            QencodeDataTypeRef.Textstring => await dataTypeService.GetAsync(Constants.DataTypes.Guids.TextstringGuid),
            QencodeDataTypeRef.Textarea => await dataTypeService.GetAsync(Constants.DataTypes.Guids.TextareaGuid),
            QencodeDataTypeRef.DatePicker => await dataTypeService.GetAsync(Constants.DataTypes.Guids.DatePickerGuid),
            QencodeDataTypeRef.Upload => await dataTypeService.GetAsync(Constants.DataTypes.Guids.UploadGuid),
            QencodeDataTypeRef.VideoManager => (await dataTypeService.GetByEditorUiAlias(
                "Bellenor.Qencode.VideoManager")).FirstOrDefault(),
            QencodeDataTypeRef.Poster => (await dataTypeService.GetByEditorAliasAsync(
                Constants.PropertyEditors.Aliases.ImageCropper)).FirstOrDefault(dt => dt.Name == "Qencode Poster"),
            _ => null,
        };
}
