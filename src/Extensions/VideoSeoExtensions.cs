using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Html;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Extensions;
using Bellenor.Umbraco.Qencode.Core.Models;

namespace Bellenor.Umbraco.Qencode.Core.Extensions;

/// <summary>
/// Provides helpers for exposing a Qencode-transcoded video as structured data in Umbraco front-end rendering:
/// a <see cref="VideoObjectJsonLd"/> projection and a <c>&lt;script type="application/ld+json"&gt;</c> tag.
/// </summary>
public static class VideoSeoExtensions
{
    private const string PosterPropertyAlias = "qencodePoster";

    /// <summary>
    /// Projects the transcoded video held by this media item into a Schema.org <c>VideoObject</c>, or returns
    /// <c>null</c> when there is nothing renderable yet (not transcoded, or a required field is blank).
    /// </summary>
    /// <param name="media">The video media item produced by the Qencode media type.</param>
    /// <param name="baseUri">
    /// When a property value is a server-relative path (<c>/media/…</c>) - which is how the media url and transcode
    /// metadata are usually stored - it is absolutised against this URI. <c>null</c> leaves values unchanged.
    /// A missing <i>thumbnail</i> is deliberately <i>not</i> filled in from <paramref name="baseUri"/>: doing so
    /// would emit a plausible-looking but nonexistent image URL and break the rich-result validity guarantee.
    /// </param>
    public static VideoObjectJsonLd? GetVideoObjectJsonLd(this IPublishedContent media, Uri? baseUri = null)
    {
        if (!media.IsTranscodingComplete())
        {
            return null;
        }

        if (media.GetMissingVideoObjectFields().Count > 0)
        {
            return null;
        }

        return new VideoObjectJsonLd
        {
            Name = media.Value<string>("videoName"),
            Description = media.Value<string>("videoDescription"),
            ThumbnailUrl = GetThumbnailUrls(media).Select(url => Absolutise(url, baseUri)).ToList(),
            UploadDate = media.Value<DateTime>("videoUploadDate"),
            Duration = GetIso8601Duration(media),
            ContentUrl = Absolutise(media.Value<string>("qencodePrimaryUrl"), baseUri),
        };
    }

    /// <summary>
    /// Lists the <c>videoObject</c> fields that are currently blank or unusable, so a front-end developer can
    /// see exactly why <see cref="GetVideoObjectJsonLd"/> returned <c>null</c>. Returns an empty list when the
    /// projection would succeed.
    /// </summary>
    /// <remarks>
    /// There are deliberately no generated defaults: a missing thumbnail fails Google rich-result validation
    /// outright, and an upload date that silently defaults to "now" mislabels every video as newly published.
    /// The reason is surfaced here instead of being inferred from a broken page.
    /// </remarks>
    public static IReadOnlyList<string> GetMissingVideoObjectFields(this IPublishedContent media)
    {
        var missing = new List<string>();

        if (string.IsNullOrWhiteSpace(media.Value<string>("videoName")))
        {
            missing.Add("videoName");
        }

        if (string.IsNullOrWhiteSpace(media.Value<string>("videoDescription")))
        {
            missing.Add("videoDescription");
        }

        // Intentionally no upload-date "today" fallback - see the method remarks.
        if (media.Value<DateTime?>("videoUploadDate") == null)
        {
            missing.Add("videoUploadDate");
        }

        if (GetThumbnailUrls(media).Count == 0)
        {
            missing.Add("thumbnailUrl (set a " + PosterPropertyAlias + " or generate thumbnails)");
        }

        return missing;
    }

    /// <summary>
    /// Builds the <c>VideoObject</c>, serialises it, and wraps it as a <c>&lt;script type="application/ld+json"&gt;</c>
    /// tag ready to drop into a Razor view or Content Delivery template. Returns <c>null</c> when the video cannot be
    /// projected (see <see cref="GetVideoObjectJsonLd"/>).
    /// </summary>
    /// <remarks>
    /// The result is an unescaped <see cref="HtmlString"/>. The JSON is produced by <see cref="JsonSerializer"/> with its
    /// default encoder, which escapes markup characters such as <c>&lt;</c>, <c>&gt;</c> and <c>&amp;</c> inside string
    /// values, so a stray markup character in a title cannot break the surrounding tag.
    /// </remarks>
    public static IHtmlContent? GetVideoObjectJsonLdScript(this IPublishedContent media, Uri? baseUri = null)
    {
        var video = media.GetVideoObjectJsonLd(baseUri);
        if (video == null)
        {
            return null;
        }

        string json = JsonSerializer.Serialize(video);
        return new HtmlString("<script type=\"application/ld+json\">" + json + "</script>");
    }

    /// <summary>
    /// Returns an absolute poster image URL for the video, or <c>null</c> when none is available.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Selection logic, in priority order:
    /// </para>
    /// <list type="number">
    /// <item>
    /// <description>
    /// If the <c>qencodePoster</c> Image Cropper property holds a value and yields a crop URL for <c>cropAlias</c>
    /// (default <c>16x9</c>), that URL wins.
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// Otherwise, the <c>qencodeCdnUrls</c> array is parsed and the entry whose <c>kind</c> matches
    /// <c>bellenor-thumb-{cropAlias}</c> is preferred. If no entry matches that pattern, the first non-video
    /// entry in the array is returned as a final fallback.
    /// </description>
    /// </item>
    /// </list>
    /// </remarks>
    public static string? GetQencodePosterUrl(this IPublishedContent media, string cropAlias = "16x9")
    {
        if (!string.IsNullOrWhiteSpace(media.Value<string>(PosterPropertyAlias)))
        {
            string posterUrl = media.GetCropUrl(PosterPropertyAlias, cropAlias, UrlMode.Absolute);
            if (!string.IsNullOrEmpty(posterUrl))
            {
                return posterUrl;
            }
        }

        string thumbnailTag = $"bellenor-thumb-{cropAlias}";
        IReadOnlyList<QencodeCdnEntry> thumbnails = GetAutoThumbnailEntries(media);

        string? kindMatch = thumbnails.FirstOrDefault(e => string.Equals(e.Kind, thumbnailTag, StringComparison.OrdinalIgnoreCase))?.Url;
        if (kindMatch != null)
        {
            return kindMatch;
        }

        return thumbnails.FirstOrDefault()?.Url;
    }

    /// <summary>
    /// Returns the WebVTT subtitles URL for the video, or <c>null</c> when no subtitles are available.
    /// </summary>
    /// <remarks>
    /// The uploaded <c>captionsFile</c> wins over the transcode-generated <c>qencodeSubtitlesUrl</c>, so an
    /// editor's captions always out-prioritise automatic ones. If <c>captionsFile</c> is missing or yields no
    /// URL, falls back to <c>qencodeSubtitlesUrl</c> from the transcode result.
    /// </remarks>
    public static string? GetQencodeSubtitlesUrl(this IPublishedContent media)
    {
        string? uploaded = GetUploadedFileUrl(media, "captionsFile");
        if (string.IsNullOrEmpty(uploaded))
        {
            return media.Value<string>("qencodeSubtitlesUrl");
        }
        return uploaded;
    }

    /// <summary>
    /// Extracts the file URL from a stored Umbraco.File value. Handles the shapes the value can take depending
    /// on how the property was converted:
    /// <list type="bullet">
    /// <item>A plain string, returned as is.</item>
    /// <item>A <c>JsonDocument</c> whose root object carries a <c>src</c> field.</item>
    /// <item>A <c>JsonElement</c> / <c>JsonNode</c> object carrying a <c>src</c> field.</item>
    /// </list>
    /// </summary>
    private static string? GetUploadedFileUrl(IPublishedContent media, string propertyAlias)
    {
        object? raw = media.Value(propertyAlias);
        return raw switch
        {
            null => null,
            string str => str,
            JsonDocument doc => ExtractSrc(doc.RootElement),
            JsonElement element => ExtractSrc(element),
            JsonNode node => ExtractSrc(node),
            _ => null,
        };
    }

    internal static string? ExtractSrc(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return el.TryGetProperty("src", out JsonElement src)
            ? src.GetString()
            : null;
    }

    internal static string? ExtractSrc(JsonNode node)
    {
        if (node is not JsonObject jo || !jo.TryGetPropertyValue("src", out JsonNode? src))
        {
            return null;
        }

        return src?.GetValue<string>();
    }

    internal static string Absolutise(string? url, Uri? baseUri)
    {
        if (baseUri is null || string.IsNullOrWhiteSpace(url))
        {
            return url!;
        }

        return Uri.TryCreate(baseUri, url, out Uri? absolute) ? absolute.ToString() : url!;
    }

    private static string? GetIso8601Duration(IPublishedContent media)
    {
        if (!int.TryParse(media.Value<string>("qencodeDuration"), out int seconds) || seconds <= 0)
        {
            return null;
        }

        return System.Xml.XmlConvert.ToString(TimeSpan.FromSeconds(seconds));
    }

    private static IReadOnlyList<string> GetThumbnailUrls(IPublishedContent media)
    {
        if (!string.IsNullOrWhiteSpace(media.Value<string>(PosterPropertyAlias)))
        {
            List<string> posterUrls = PosterCropAliases
                .Select(cropAlias => media.GetCropUrl(PosterPropertyAlias, cropAlias, UrlMode.Absolute))
                .Where(url => !string.IsNullOrEmpty(url))
                .ToList();

            if (posterUrls.Count > 0)
            {
                return posterUrls;
            }
        }

        return GetAutoThumbnailEntries(media)
            .Select(e => e.Url)
            .Where(url => !string.IsNullOrEmpty(url))
            .ToList();
    }

    private static IReadOnlyList<QencodeCdnEntry> GetAutoThumbnailEntries(IPublishedContent media)
    {
        string? cdnUrlsJson = media.Value<string>("qencodeCdnUrls");
        if (string.IsNullOrEmpty(cdnUrlsJson))
        {
            return Array.Empty<QencodeCdnEntry>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<QencodeCdnEntry>>(cdnUrlsJson)?
                    .Where(e => !string.Equals(e.Kind, "video", StringComparison.OrdinalIgnoreCase))
                    .ToList()
                ?? new List<QencodeCdnEntry>();
        }
        catch (JsonException)
        {
            return Array.Empty<QencodeCdnEntry>();
        }
    }

    // Poster crop aliases collected, in order, as thumbnail URLs.
    private static readonly string[] PosterCropAliases = { "16x9", "4x3", "1x1" };
}
