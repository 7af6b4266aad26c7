/*
 * Umbraco value converter for properties whose UI alias is the video picker alias from the
 * migration. The stored JSON string is deserialized once into the intermediate value, which is
 * then returned unchanged as the property's object and cached at element level.
 */
using System.Text.Json;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.PropertyEditors;
using Bellenor.Umbraco.Qencode.Core.Extensions;
using Bellenor.Umbraco.Qencode.Core.Migrations;

namespace Bellenor.Umbraco.Qencode.Core.ValueConverters;

/// <summary>
/// Turns the JSON stored by a Qencode Video Picker property into a <see cref="QencodeVideoPickerValue"/>;
/// an empty or unreadable value converts to null.
/// </summary>
public class QencodeVideoPickerValueConverter : PropertyValueConverterBase
{
    public override bool IsConverter(IPublishedPropertyType propertyType)
        => propertyType.EditorUiAlias == AddQencodeDataTypesMigration.VideoPickerUiAlias;

    public override Type GetPropertyValueType(IPublishedPropertyType propertyType) => typeof(QencodeVideoPickerValue);

    public override PropertyCacheLevel GetPropertyCacheLevel(IPublishedPropertyType propertyType) => PropertyCacheLevel.Element;

    public override object? ConvertSourceToIntermediate(IPublishedElement owner, IPublishedPropertyType propertyType, object? source, bool preview)
    {
        // A non-string source, an empty string or whitespace gives null without any parse attempt.
        if (source is not string json || string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Uses the serializer's default options, which match property names case-sensitively.
            // The JSON text null also gives null.
            return JsonSerializer.Deserialize<QencodeVideoPickerValue>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The intermediate value is already the final object, so nothing more is done here.
    /// </summary>
    public override object? ConvertIntermediateToObject(IPublishedElement owner, IPublishedPropertyType propertyType, PropertyCacheLevel referenceCacheLevel, object? inter, bool preview)
        => inter;
}
