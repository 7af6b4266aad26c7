using Asp.Versioning;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Umbraco.Cms.Api.Common.Attributes;
using Umbraco.Cms.Api.Management.Controllers;
using Umbraco.Cms.Api.Management.Routing;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.Qencode.Core.Models;

namespace Bellenor.Umbraco.Qencode.Core.Controllers;

/// <summary>
/// Backoffice API controller exposing Qencode-related media type information.
/// Routes are served under the versioned management root, e.g. <c>/umbraco/management/api/v1/bellenor/qencode/...</c>.
/// </summary>
[ApiVersion("1.0")]
[VersionedApiBackOfficeRoute($"bellenor/{QencodeApiConstants.ApiName}")]
[MapToApi(QencodeApiConstants.ApiName)]
public class QencodeMediaTypeController : ManagementApiControllerBase
{
    private readonly IMediaTypeService _mediaTypeService;

    /// <summary>
    /// Initializes a new instance of the <see cref="QencodeMediaTypeController"/> class.
    /// </summary>
    /// <param name="mediaTypeService">Umbraco media type service.</param>
    public QencodeMediaTypeController(IMediaTypeService mediaTypeService)
    {
        _mediaTypeService = mediaTypeService;
    }

    /// <summary>
    /// Returns metadata about the <c>umbracoMediaVideo</c> media type used for video transcoding.
    /// </summary>
    /// <returns>200 with the media type key, or 404 when the media type is missing.</returns>
    [HttpGet("media-types/video")]
    [ProducesResponseType<QencodeMediaTypeInfo>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public IActionResult GetVideoMediaType()
    {
        IMediaType? mediaType = _mediaTypeService.Get("umbracoMediaVideo");
        return mediaType != null
            ? Ok(new QencodeMediaTypeInfo { Id = mediaType.Key })
            : NotFound();
    }
}
