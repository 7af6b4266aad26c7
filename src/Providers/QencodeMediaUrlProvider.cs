using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.Routing;
using Umbraco.Extensions;
using Bellenor.Umbraco.Qencode.Core.Extensions;

namespace Bellenor.Umbraco.Qencode.Core.Providers;

/// <summary>
/// Gives a transcoded video's file the URL of its primary transcoded rendition. For any other
/// media item, property or state it answers nothing, so Umbraco's own providers answer.
/// </summary>
public class QencodeMediaUrlProvider : IMediaUrlProvider
{
    public UrlInfo? GetMediaUrl(IPublishedContent content, string propertyAlias, UrlMode mode, string? culture, Uri current)
    {
        if (content.ContentType.Alias != "umbracoMediaVideo"
            || propertyAlias != Constants.Conventions.Media.File
            || !content.IsTranscodingComplete())
        {
            return null;
        }

        var primaryUrl = content.Value<string>("qencodePrimaryUrl");
        if (string.IsNullOrWhiteSpace(primaryUrl))
        {
            return null;
        }

        // A local-mode rendition is a site-relative media path; it is made absolute only when asked.
        if (mode == UrlMode.Absolute && !Uri.IsWellFormedUriString(primaryUrl, UriKind.Absolute))
        {
            primaryUrl = new Uri(current, primaryUrl).ToString();
        }

        return UrlInfo.AsUrl(primaryUrl, nameof(QencodeMediaUrlProvider), culture);
    }
}
