/*
 * Exposes back-office management endpoints in the Qencode OpenAPI document: a template list for
 * the picker, a status read for polling, and a transcode start for a media item. Each endpoint
 * loads its data through the injected services and turns the outcome into an HTTP result, using
 * problem details for failures. Template listing drops entries without an id and narrows the rest
 * by the configured TemplatePrefix, falling back to the full list when nothing matches.
 */
using Asp.Versioning;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Api.Common.Attributes;
using Umbraco.Cms.Api.Management.Controllers;
using Umbraco.Cms.Api.Management.Routing;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.Qencode.Core.Configuration;
using Bellenor.Umbraco.Qencode.Core.Models;
using Bellenor.Umbraco.Qencode.Core.Services;
using Umbraco.Cms.Api.Common.OpenApi;
using Microsoft.Extensions.Options;
namespace Bellenor.Umbraco.Qencode.Core.Controllers;

[ApiVersion("1.0")]
[VersionedApiBackOfficeRoute($"bellenor/{QencodeApiConstants.ApiName}")]
[MapToApi(QencodeApiConstants.ApiName)]
public class QencodeProcessController(
    IQencodeTranscodingService transcodingService,
    IQencodeAccountApiClient accountApiClient,
    IMediaService mediaService,
    IOptions<QencodeSettings> settings,
    ILogger<QencodeProcessController> logger) : ManagementApiControllerBase
{
    /// <summary>
    /// Lists the Qencode transcoding templates available to the account, for the
    /// template picker.
    /// </summary>
    [HttpGet("templates")]
    [ProducesResponseType<IReadOnlyList<QencodeTemplateSummary>>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status502BadGateway)]
    public async Task<IActionResult> GetTemplates([FromQuery] string? search, CancellationToken cancellationToken)
    {
        // Requests up to 1000 templates in one call and passes the search text through unchanged.
        var templates = await accountApiClient.ListTemplatesAsync(search, limit: 1000, cancellationToken: cancellationToken);
        // A null list is reported as 502, unlike an empty list, which returns 200 with no entries.
        if (templates is null)
        {
            return Problem(
                detail: "Could not load transcoding templates. See the application logs for details.",
                statusCode: StatusCodes.Status502BadGateway,
                title: "Qencode account API error");
        }

        // Optional common prefix to narrow the templates shown in the picker.
        var prefix = settings.Value.TemplatePrefix?.Trim();
        // Templates with a null or empty Id are dropped so the non-null Id can be assigned; Name
        // and Description are copied as they are.
        var filtered = templates
            .Where(t => !string.IsNullOrEmpty(t.Id))
            .Select(t => new QencodeTemplateSummary
            {
                Id = t.Id!,
                Name = t.Name,
                Description = t.Description,
            })
            .ToList();

        var candidates = filtered;
        // A null, empty or whitespace-only prefix trims to empty or null and skips filtering
        // entirely.
        if (!string.IsNullOrEmpty(prefix))
        {
            // Leading whitespace on a name is ignored and a null name never matches; e.g. prefix
            // "web" matches "  Web 1080p" but not "Mobile web".
            var matching = filtered
                .Where(t => t.Name?.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true)
                .ToList();

            // Falling back to the full list keeps a mistyped prefix from leaving the picker empty;
            // the warning makes the mismatch visible.
            if (matching.Count > 0)
            {
                candidates = matching;
            }
            else
            {
                logger.LogWarning(
                    "Qencode TemplatePrefix '{Prefix}' matched none of the {Count} template(s); showing all templates. Check the setting for a typo.",
                    prefix, filtered.Count);
            }
        }

        return Ok(candidates);
    }

    /// <summary>
    /// Returns the transcoding/thumbnail status for a media item, for polling.
    /// </summary>
    [HttpGet("status/{key:guid}")]
    [ProducesResponseType<QencodeMediaStatus>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetStatus(Guid key, CancellationToken cancellationToken)
    {
        // An unknown key gives 404 before any Qencode call is made.
        var media = mediaService.GetById(key);
        if (media is null)
        {
            return NotFound();
        }

        var status = await transcodingService.GetStatusAsync(media, cancellationToken);
        return Ok(status);
    }

    /// <summary>
    /// Starts a Qencode transcode for the media item with the picked template and
    /// per-video options.
    /// </summary>
    [HttpPost("process/{key:guid}")]
    [ProducesResponseType(StatusCodes.Status202Accepted)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    [ProducesResponseType(StatusCodes.Status422UnprocessableEntity)]
    [ProducesResponseType(StatusCodes.Status502BadGateway)]
    public async Task<IActionResult> Process(Guid key, [FromBody] QencodeProcessOptions options, CancellationToken cancellationToken)
    {
        var media = mediaService.GetById(key);
        if (media is null)
        {
            logger.LogWarning("Process requested for unknown media {MediaKey}", key);
            return NotFound();
        }

        // Only the two option flags are logged, not the whole request body.
        logger.LogInformation(
            "Process requested for media {MediaId} (subtitles={Subs}, thumbnails={Thumbs})",
            media.Id, options.GenerateSubtitles, options.GenerateThumbnails);

        var result = await transcodingService.StartAsync(media, options, cancellationToken);
        // Each start result maps to its own status code and message; any enum value not listed
        // here falls through to a bare 500.
        return result switch
        {
            QencodeStartResult.Started => Accepted(),
            QencodeStartResult.AlreadyInProgress => Problem(
                detail: "This video is already being processed. Wait for it to complete before re-processing.",
                statusCode: StatusCodes.Status409Conflict,
                title: "Already transcoding"),
            QencodeStartResult.SourceMissing => Problem(
                detail: "The source video file could not be resolved from this media item.",
                statusCode: StatusCodes.Status422UnprocessableEntity,
                title: "Source video unavailable"),
            QencodeStartResult.NotConfigured => Problem(
                detail: "The Qencode API key or transcoding query is not configured.",
                statusCode: StatusCodes.Status400BadRequest,
                title: "Qencode not configured"),
            QencodeStartResult.ApiError => Problem(
                detail: "A Qencode API call failed. See the application logs for details.",
                statusCode: StatusCodes.Status502BadGateway,
                title: "Qencode API error"),
            QencodeStartResult.TemplateFetchFailed => Problem(
                detail: "The selected transcoding template could not be loaded. It may have been deleted, or the Qencode account API is unavailable.",
                statusCode: StatusCodes.Status502BadGateway,
                title: "Template unavailable"),
            _ => StatusCode(StatusCodes.Status500InternalServerError),
        };
    }
}
