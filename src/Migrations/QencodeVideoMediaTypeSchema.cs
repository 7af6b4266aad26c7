/*
 * Declares the target shape of the Video media type as static data: its tabs and group, each
 * property with its group, data type and fixed key, the child media types it allows, and old group
 * aliases to drop. Property keys and the keys of the Qencode tab and SEO group are read from
 * AddQencodeVideoMediaTypeMigration, so both share one set of keys. Each property names a
 * QencodeDataTypeRef, which ResolveDataTypeAsync turns into an actual data type later.
 */
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Bellenor.Umbraco.Qencode.Core.Services;

namespace Bellenor.Umbraco.Qencode.Core.Migrations;

public static class QencodeVideoMediaTypeSchema
{
    /// <summary>
    /// Also the prefix of SeoGroupAlias and of two of the obsolete group aliases.
    /// </summary>
    public const string VideoTabAlias = "video";
    public const string VideoTabName = "Video";

    /// <summary>
    /// Video SEO metadata, as its own group inside the Video tab.
    /// </summary>
    public const string SeoGroupAlias = "video/seo";
    public const string SeoGroupName = "SEO Metadata";

    /// <summary>
    /// Runs while Properties is built during static initialisation, so every alias passed here
    /// needs an entry in the migration's key map.
    /// </summary>
    private static Guid PropertyKey(string alias)
        => AddQencodeVideoMediaTypeMigration.PropertyKeysByAlias[alias];

    /// <summary>
    /// The first three entries are Umbraco's standard media file, extension and size properties.
    /// They have no fixed key, use QencodeDataTypeRef.None and are the only entries with
    /// CreateIfMissing false. Every later entry is flagged for creation when missing. Processing
    /// state, URLs and JSON payloads go in the "qencode" tab, with duration and has-audio stored as
    /// plain text strings. The SEO fields go in the nested SEO group.
    /// </summary>
    private static QencodePropertySpec[] BuildProperties() =>
    [
        new(Constants.Conventions.Media.File, "Video", null, VideoTabAlias, VideoTabName,
            QencodeDataTypeRef.None, CreateIfMissing: false),
        new(Constants.Conventions.Media.Extension, "File extension", null, VideoTabAlias, VideoTabName, QencodeDataTypeRef.None, CreateIfMissing: false),
        new(Constants.Conventions.Media.Bytes, "File size", null, VideoTabAlias, VideoTabName, QencodeDataTypeRef.None, CreateIfMissing: false),

        new("qencodePoster", "Qencode thumbnail", PropertyKey("qencodePoster"), VideoTabAlias, VideoTabName, QencodeDataTypeRef.Poster,
            "Optional. When set, this image is used as the poster and auto thumbnail generation is skipped.",
            CreateIfMissing: true),
        new("qencodeModes", "Qencode video processor", PropertyKey("qencodeModes"), VideoTabAlias, VideoTabName, QencodeDataTypeRef.VideoManager, null, true),
        new("qencodeStatus", "Status", PropertyKey("qencodeStatus"), "qencode", "Qencode", QencodeDataTypeRef.Textstring, null, true),
        new("qencodeTaskToken", "Task token", PropertyKey("qencodeTaskToken"), "qencode", "Qencode", QencodeDataTypeRef.Textstring, null, true),
        new("qencodePrimaryUrl", "Primary CDN URL", PropertyKey("qencodePrimaryUrl"), "qencode", "Qencode", QencodeDataTypeRef.Textstring, null, true),
        new("qencodeDuration", "Duration (seconds)", PropertyKey("qencodeDuration"), "qencode", "Qencode", QencodeDataTypeRef.Textstring, null, true),
        new("qencodeCdnUrls", "Transcoded CDN URLs (JSON)", PropertyKey("qencodeCdnUrls"), "qencode", "Qencode", QencodeDataTypeRef.Textarea, null, true),
        new("qencodeSubtitlesUrl", "Subtitles URL (VTT)", PropertyKey("qencodeSubtitlesUrl"), "qencode", "Qencode", QencodeDataTypeRef.Textstring, null, true),
        new("qencodeHasAudio", "Has audio", PropertyKey("qencodeHasAudio"), "qencode", "Qencode", QencodeDataTypeRef.Textstring, null, true),
        new("qencodeErrorMessage", "Error message", PropertyKey("qencodeErrorMessage"), "qencode", "Qencode", QencodeDataTypeRef.Textstring, null, true),
        new("qencodeOutputsJson", "Auxiliary outputs (JSON)", PropertyKey("qencodeOutputsJson"), "qencode", "Qencode", QencodeDataTypeRef.Textarea, null, true),
        new("qencodeLocalRenditions", "Local renditions (JSON)", PropertyKey("qencodeLocalRenditions"), "qencode", "Qencode", QencodeDataTypeRef.Textarea, "Local storage mode only. Tracks which media items hold this video's transcoded renditions, and any still to be downloaded. Maintained by the plugin.", CreateIfMissing: true),

        new("videoName", "Video name", PropertyKey("videoName"), SeoGroupAlias, SeoGroupName, QencodeDataTypeRef.Textstring, "For structured data (SEO) — not the file name.", true),
        new("videoDescription", "Video description", PropertyKey("videoDescription"), SeoGroupAlias, SeoGroupName, QencodeDataTypeRef.Textarea, "For structured data (SEO).", true),
        new("videoUploadDate", "Upload date", PropertyKey("videoUploadDate"), SeoGroupAlias, SeoGroupName, QencodeDataTypeRef.DatePicker, "When the video was first published, for structured data.", true),
        new("captionsFile", "Captions file (.vtt override)", PropertyKey("captionsFile"), SeoGroupAlias, SeoGroupName, QencodeDataTypeRef.Upload, "Optional manual override of the generated subtitles file.", CreateIfMissing: true),
    ];

    /// <summary>
    /// Two tabs and one group. The SEO group's alias places it under the video tab. The video tab
    /// has no fixed key, like the built-in properties on it.
    /// </summary>
    public static readonly IReadOnlyList<QencodeGroupSpec> Groups =
    [
        new(VideoTabAlias, VideoTabName, null, PropertyGroupType.Tab, 0),
        new("qencode", "Qencode", AddQencodeVideoMediaTypeMigration.QencodeTabKey, PropertyGroupType.Tab, 1),
        new(SeoGroupAlias, SeoGroupName, AddQencodeVideoMediaTypeMigration.SeoGroupKey, PropertyGroupType.Group, 0),
    ];

    /// <summary>
    /// Built once during static initialisation, after Groups, because field initialisers run in
    /// textual order.
    /// </summary>
    public static readonly IReadOnlyList<QencodePropertySpec> Properties = BuildProperties();

    /// <summary>
    /// Only the standard File and Image media types, by alias.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedChildMediaTypeAliases = [
        "File",
        "Image",
    ];

    /// <summary>
    /// Group aliases left on a Video media type by earlier plugin releases and no longer used.
    /// </summary>
    public static readonly IReadOnlySet<string> ObsoleteGroupAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "video/qencode",
        "video/sEOMetadata",
        "video/seoMetadata",
    };
}
