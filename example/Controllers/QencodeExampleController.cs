using Microsoft.AspNetCore.Mvc;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.PublishedCache;

namespace Bellenor.Umbraco.Qencode.Example.Controllers;

/// <summary>
/// The example page: /qencode-example?media={video key} renders a Video media item through the
/// package's front-end helpers; &amp;content={content key}&amp;alias={picker alias} renders the
/// video a content item's Qencode Video Picker points at.
/// </summary>
public class QencodeExampleController(IPublishedMediaCache mediaCache, IPublishedContentCache contentCache) : Controller
{
    [HttpGet("qencode-example")]
    public async Task<IActionResult> Index(Guid? media, Guid? content, string alias = "video")
    {
        IPublishedContent? video = media is { } mediaKey ? await mediaCache.GetByIdAsync(mediaKey) : null;
        IPublishedContent? page = content is { } contentKey ? await contentCache.GetByIdAsync(contentKey) : null;
        return View("~/Views/QencodeExample.cshtml", new QencodeExampleModel(video, page, alias));
    }
}

public record QencodeExampleModel(IPublishedContent? Video, IPublishedContent? Content, string PickerAlias);
