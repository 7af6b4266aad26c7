using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Bellenor.Umbraco.Qencode.Core.Configuration;
using Bellenor.Umbraco.Qencode.Core.Models;

namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Composes the submission JSON for Qencode from the configured transcoding template plus the
/// per-asset toggles (subtitles, thumbnails).
/// </summary>
public sealed class QencodeQueryBuilder : IQencodeQueryBuilder
{
    public const string ThumbTag1x1 = "bellenor-thumb-1x1";
    public const string ThumbTag4x3 = "bellenor-thumb-4x3";
    public const string ThumbTag16x9 = "bellenor-thumb-16x9";

    private readonly QencodeSettings _settings;
    private readonly ILogger<QencodeQueryBuilder> _logger;

    public QencodeQueryBuilder(
        IOptions<QencodeSettings> settings,
        ILogger<QencodeQueryBuilder> logger)
    {
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>
    /// Builds the submission payload. <paramref name="templateQueryOverride"/> replaces the global
    /// <see cref="QencodeSettings.TranscodingQuery"/> as the base format array — the per-asset
    /// Subtitles / Thumbnails toggles still append their entries regardless.
    /// </summary>
    /// <param name="destinationFolderPath">Relative per-asset output folder (e.g. <c>"media/42"</c>).
    /// When non-null outside Local storage mode, every transcoding destination URL is rewritten into
    /// that folder, and the subtitle / thumbnail entries follow it.</param>
    public JsonObject Build(
        string sourceUrl,
        string? callbackUrl,
        QencodeProcessOptions options,
        JsonObject? templateQueryOverride = null,
        string? destinationFolderPath = null)
    {
        // The override is deep-cloned so the caller's template is never mutated. Its other
        // top-level keys carry through, while "source", "format" and "callback_url" are
        // overwritten or added below.
        var payload = templateQueryOverride?.DeepClone() as JsonObject ?? new JsonObject();
        // The format array is cloned again, separately from payload, so the edits below never
        // touch payload["format"] before it is replaced near the end.
        var format = templateQueryOverride is not null
            ? NormalizeFormatNode(payload["format"]?.DeepClone())
            : ParseBaseFormat();

        var local = _settings.StorageMode == QencodeStorageMode.Local;

        if (local)
        {
            // Local storage mode: template destinations are not used, so strip them.
            StripDestinations(format);
        }
        else
        {
            // Destinations are rewritten before subtitles and thumbnails are added, so the seeded
            // entries copy a directory that already includes the asset folder, and their own URLs
            // are not renumbered.
            RewriteDestinations(format, sourceUrl, destinationFolderPath);
        }

        if (options.GenerateSubtitles)
        {
            var subtitle = BuildSpeechToTextEntry();
            if (!local)
            {
                // An empty extension yields a URL with no file extension; if no format entry
                // carries a usable destination URL, the subtitle entry is sent with no
                // destination.
                SeedCoLocatedDestination(subtitle, format, sourceUrl, "-subtitles", string.Empty);
            }

            format.Add(subtitle);
        }

        if (options.GenerateThumbnails)
        {
            // Height is the fixed side for all three thumbnails; with the default 720 the widths
            // are 720, 960 (720·4/3) and 1280 (720·16/9, rounded).
            var thumbHeight = _settings.ThumbnailHeight > 0 ? _settings.ThumbnailHeight : 720;
            var thumbTime = ResolveThumbnailTime(options.ThumbnailPercent);
            // The extension is the configured image format as written, so "png" gives ".png"; it
            // must stay in step with image_format in BuildThumbnailEntry, which uses the same
            // fallback.
            var thumbExtension = "." + (string.IsNullOrWhiteSpace(_settings.ThumbnailImageFormat) ? "jpg" : _settings.ThumbnailImageFormat);

            var thumb1x1 = BuildThumbnailEntry(ThumbTag1x1, width: thumbHeight, height: thumbHeight, time: thumbTime);
            var thumb4x3 = BuildThumbnailEntry(ThumbTag4x3, width: (int)Math.Round(thumbHeight * 4.0 / 3.0), height: thumbHeight, time: thumbTime);
            var thumb16x9 = BuildThumbnailEntry(ThumbTag16x9, width: (int)Math.Round(thumbHeight * 16.0 / 9.0), height: thumbHeight, time: thumbTime);

            if (!local)
            {
                // The filename suffixes match the user tags, so each thumbnail file can be matched
                // to its size.
                SeedCoLocatedDestination(thumb1x1, format, sourceUrl, "-" + ThumbTag1x1, thumbExtension);
                SeedCoLocatedDestination(thumb4x3, format, sourceUrl, "-" + ThumbTag4x3, thumbExtension);
                SeedCoLocatedDestination(thumb16x9, format, sourceUrl, "-" + ThumbTag16x9, thumbExtension);
            }

            format.Add(thumb1x1);
            format.Add(thumb4x3);
            format.Add(thumb16x9);
        }

        payload["source"] = sourceUrl;
        payload["format"] = format;

        // An empty or whitespace callback leaves the key out entirely rather than sending an empty
        // string.
        if (!string.IsNullOrWhiteSpace(callbackUrl))
        {
            payload["callback_url"] = callbackUrl;
        }

        _logger.LogDebug(
            "Built Qencode query with {FormatCount} format entries (subtitles={Subs}, thumbnails={Thumbs})",
            format.Count, options.GenerateSubtitles, options.GenerateThumbnails);

        return payload;
    }

    private JsonArray ParseBaseFormat()
    {
        if (string.IsNullOrWhiteSpace(_settings.TranscodingQuery))
        {
            return new JsonArray();
        }

        try
        {
            // Accepts either an array of format entries or a single format object.
            var node = JsonNode.Parse(_settings.TranscodingQuery);
            // A single object is wrapped into a one-element array; any other JSON (a string, a
            // number, null) gives an empty array.
            return NormalizeFormatNode(node);
        }
        catch (JsonException ex)
        {
            // Invalid JSON is logged and then submitted without base formats, so only subtitle and
            // thumbnail entries are sent.
            _logger.LogError(ex, "Could not parse Bellenor:Qencode:TranscodingQuery as JSON. Using an empty format array");
            return new JsonArray();
        }
    }

    private static JsonArray NormalizeFormatNode(JsonNode? node)
    {
        return node switch
        {
            JsonArray arr => arr,
            JsonObject obj => new JsonArray(obj),
            _ => new JsonArray(),
        };
    }

    /// <summary>
    /// Removes the <c>destination</c> key from every format entry.
    /// </summary>
    internal static void StripDestinations(JsonArray format)
    {
        foreach (var entry in format.OfType<JsonObject>())
        {
            entry.Remove("destination");
        }
    }

    /// <summary>
    /// Overwrites every format entry's destination URL so the encoded output lands in the asset-scoped
    /// folder, named after the source file.
    /// </summary>
    private static void RewriteDestinations(JsonArray format, string sourceUrl, string? destinationFolderPath)
    {
        // Only entries whose destination.url is a JSON string are counted and renumbered; entries
        // with other shapes keep their destination untouched and do not shift the numbering.
        var destinationEntries = format
            .OfType<JsonObject>()
            .Where(entry => entry["destination"] is JsonObject destination
                         && destination["url"] is JsonValue urlValue
                         && urlValue.TryGetValue<string>(out _))
            .ToList();

        if (destinationEntries.Count == 0)
        {
            // Template has no destinations — nothing for us to rewrite.
            return;
        }

        var filenameStem = GetFilenameStem(sourceUrl);
        var multipleDestinations = destinationEntries.Count > 1;
        var folderSegment = string.IsNullOrEmpty(destinationFolderPath) ? string.Empty : destinationFolderPath + "/";

        for (var i = 0; i < destinationEntries.Count; i++)
        {
            var destination = (JsonObject)destinationEntries[i]["destination"]!;
            var existingUrl = destination["url"]!.GetValue<string>();

            // Keep everything before the last "/" from the template URL, then append the asset
            // folder and a file name built from the source stem and the template's extension.
            var lastSlash = existingUrl.LastIndexOf('/');
            // A URL with no "/" is left exactly as the template had it, without the asset folder
            // or the source stem.
            if (lastSlash >= 0)
            {
                var prefix = existingUrl.Substring(0, lastSlash);
                var templateSuffix = existingUrl.Substring(lastSlash + 1);

                var dotIndex = templateSuffix.LastIndexOf('.');
                var templateExtension = dotIndex >= 0 ? templateSuffix.Substring(dotIndex) : string.Empty;
                var indexSegment = multipleDestinations ? $"-{i + 1}" : string.Empty;

                destination["url"] = $"{prefix}/{folderSegment}{filenameStem}{indexSegment}{templateExtension}";
            }
        }
    }

    /// <summary>
    /// Gives the entry a destination in the same directory as the first format entry that has one,
    /// named after the source file's stem plus the given suffix and extension. Does nothing when no
    /// format entry carries a destination URL.
    /// </summary>
    private static void SeedCoLocatedDestination(JsonObject entry, JsonArray format, string sourceUrl, string suffix, string extension)
    {
        // Only the first entry whose destination has a non-empty string URL counts; since this
        // runs after RewriteDestinations, its directory already includes the asset folder, so the
        // new entry lands beside the rewritten outputs.
        var existingUrl = format
            .OfType<JsonObject>()
            .Select(e => e["destination"] is JsonObject d && d["url"] is JsonValue v && v.TryGetValue<string>(out var url) ? url : null)
            .FirstOrDefault(url => !string.IsNullOrEmpty(url));

        if (existingUrl is null)
        {
            return;
        }

        var lastSlash = existingUrl.LastIndexOf('/');
        if (lastSlash < 0)
        {
            return;
        }

        var prefix = existingUrl.Substring(0, lastSlash);
        var stem = GetFilenameStem(sourceUrl);

        entry["destination"] = new JsonObject { ["url"] = $"{prefix}/{stem}{suffix}{extension}" };
    }

    /// <summary>
    /// The URL's last path segment without query string and extension: "MyEpisode.mkv" → "MyEpisode".
    /// </summary>
    private static string GetFilenameStem(string url)
    {
        var slash = url.LastIndexOf('/');
        var leaf = slash >= 0 ? url.Substring(slash + 1) : url;

        // The query string is cut before the extension, so "a.mp4?x=1.2" gives "a" and not
        // "a.mp4?x=1".
        var query = leaf.IndexOf('?');
        if (query >= 0)
        {
            leaf = leaf.Substring(0, query);
        }

        // Only the last dot is removed: "clip.final.mov" gives "clip.final", and a name with no
        // dot is returned whole.
        var dot = leaf.LastIndexOf('.');
        return dot < 0 ? leaf : leaf.Substring(0, dot);
    }

    /// <summary>
    /// Builds the speech-to-text format entry producing a VTT subtitle file.
    /// </summary>
    private JsonObject BuildSpeechToTextEntry()
    {
        var entry = new JsonObject
        {
            ["output"] = "speech_to_text",
            ["vtt"] = 1,
            ["mode"] = string.IsNullOrWhiteSpace(_settings.SubtitleMode) ? "balanced" : _settings.SubtitleMode,
        };

        if (!string.IsNullOrWhiteSpace(_settings.SubtitleLanguage))
        {
            entry["language"] = _settings.SubtitleLanguage;
        }

        return entry;
    }

    /// <summary>
    /// Resolves the capture fraction for every thumbnail entry: an explicit per-asset <c>thumbnailPercent</c>
    /// (1–100) wins over the global <see cref="QencodeSettings.ThumbnailTime"/>, which is itself a 0.0–1.0
    /// fraction. Anything out of range on both paths lands on the middle of the asset (0.5).
    /// </summary>
    private double ResolveThumbnailTime(int thumbnailPercent)
    {
        // 0 or a negative number means no per-asset choice; values above 100 also fall back to the
        // global setting.
        if (thumbnailPercent > 0 && thumbnailPercent <= 100)
        {
            return thumbnailPercent / 100.0;
        }

        var configured = _settings.ThumbnailTime;
        // The global value 0 is treated as unset, so a capture at the very start is never possible
        // through this path.
        return configured is > 0 and <= 1 ? configured : 0.5;
    }

    /// <summary>
    /// Builds one thumbnail format entry with the given dimensions, capture time and user tag.
    /// </summary>
    private JsonObject BuildThumbnailEntry(string userTag, int width, int height, double time)
    {
        return new JsonObject
        {
            ["output"] = "thumbnail",
            ["time"] = time,
            ["width"] = width.ToString(CultureInfo.InvariantCulture),
            ["height"] = height.ToString(CultureInfo.InvariantCulture),
            ["image_format"] = string.IsNullOrWhiteSpace(_settings.ThumbnailImageFormat)
                ? "jpg"
                : _settings.ThumbnailImageFormat,
            ["quality"] = 85,

            // Each thumbnail entry gets its own tag.
            ["user_tag"] = userTag,
        };
    }
}
