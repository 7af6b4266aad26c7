/*
 * Authenticates inbound Qencode webhook posts for one media item, checks the posted task token
 * against the one stored on that item, and then routes the event to the transcoding service.
 * Checks run in a fixed order: shared secret (401), media lookup (404), task token (400), and only
 * then event dispatch. Every request that passes all three checks gets 200, whatever its event.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Bellenor.Umbraco.Qencode.Core.Configuration;
using Bellenor.Umbraco.Qencode.Core.Models;
using Bellenor.Umbraco.Qencode.Core.Services;

namespace Bellenor.Umbraco.Qencode.Core.Controllers;

/// <summary>
/// Receives transcode-completion callbacks from Qencode and updates the corresponding media item.
/// </summary>
[ApiController]
[Route("api/qencode")]
public class QencodeCallbackController : ControllerBase
{
    private readonly IQencodeTranscodingService _transcodingService;
    private readonly IMediaService _mediaService;
    private readonly ILogger<QencodeCallbackController> _logger;
    private readonly QencodeSettings _settings;

    /// <summary>
    /// Initializes a new instance of the <see cref="QencodeCallbackController"/> class.
    /// </summary>
    /// <param name="transcodingService">Service used to update transcode status on the media item.</param>
    /// <param name="mediaService">Umbraco media service used to load the target media node.</param>
    /// <param name="settings">Server-side Qencode settings; <c>CallbackSecret</c> gates the inbound webhook.</param>
    /// <param name="logger">Logger.</param>
    public QencodeCallbackController(
        IQencodeTranscodingService transcodingService,
        IMediaService mediaService,
        IOptions<QencodeSettings> settings,
        ILogger<QencodeCallbackController> logger)
    {
        _transcodingService = transcodingService;
        _mediaService = mediaService;
        _logger = logger;
        _settings = settings.Value;
    }

    /// <summary>
    /// Handles a Qencode callback for a specific media item. Validates the task token against the stored value.
    /// </summary>
    /// <param name="mediaId">Umbraco media id (embedded in the callback URL by the transcoding service).</param>
    /// <param name="callback">Form payload posted by Qencode containing task token, file URLs, and thumbnails.</param>
    /// <param name="secret">
    /// Shared secret delivered as a <c>?secret=</c> query parameter. When <see cref="QencodeSettings.CallbackSecret"/>
    /// is configured, requests without a matching secret are rejected with 401; set it in any public deployment.
    /// </param>
    [HttpPost("callback/{mediaId:int}")]
    public async Task<IActionResult> Callback(int mediaId, [FromForm] QencodeCallbackRequest callback, [FromQuery(Name = "secret")] string? secret, CancellationToken cancellationToken)
    {
        // The secret gate only applies when a non-blank secret is configured; if it is unset,
        // empty or whitespace, every request passes after a warning is logged.
        if (!string.IsNullOrWhiteSpace(_settings.CallbackSecret))
        {
            // Ordinal comparison is exact and case-sensitive; a missing query parameter binds as
            // null, which never equals a configured non-blank secret, so it is rejected.
            if (!string.Equals(secret, _settings.CallbackSecret, StringComparison.Ordinal))
            {
                _logger.LogWarning("Qencode callback for media {MediaId} rejected: invalid or missing secret", mediaId);
                return Unauthorized();
            }
        }
        else
        {
            _logger.LogWarning(
                "Qencode callback received for media {MediaId} but CallbackSecret is not configured. " +
                "Set Bellenor:Qencode:CallbackSecret to secure this endpoint",
                mediaId);
        }

        _logger.LogInformation(
            "Received Qencode callback for media {MediaId}: event={Event}, task={TaskToken}",
            mediaId, callback.Event, callback.TaskToken);
        // The whole bound form model is serialized to JSON here for troubleshooting at debug
        // level.
        _logger.LogDebug(
            "Qencode callback raw payload for media {MediaId}: {Callback}",
            mediaId,
            JsonSerializer.Serialize(callback));

        // An id that matches no media item yields null, which this method turns into a 404.
        IMedia? media = _mediaService.GetById(mediaId);
        if (media is null)
        {
            _logger.LogWarning("Media item {MediaId} not found for Qencode callback", mediaId);
            return NotFound();
        }

        // The token check only applies once the item holds a stored token. If the stored value is
        // null or empty, any posted token is accepted. If it holds "abc", a callback posting "ABC"
        // or no token fails the ordinal comparison and gets 400.
        string? storedToken = media.GetValue<string>("qencodeTaskToken");
        if (!string.IsNullOrEmpty(storedToken) && !string.Equals(storedToken, callback.TaskToken, StringComparison.Ordinal))
        {
            _logger.LogWarning(
                "Task token mismatch for media {MediaId}. Expected {Expected}, got {Actual}",
                mediaId, storedToken, callback.TaskToken);
            return BadRequest();
        }

        // Lower-casing makes the match case-insensitive, so "Saved" and "SAVED" both take the
        // first branch; a null event skips ToLowerInvariant and falls to the default branch.
        switch (callback.Event?.ToLowerInvariant())
        {
            case "saved":
                // A saved event uses none of the payload's file URLs; the service is asked for the
                // item's status using only the media item.
                await _transcodingService.GetStatusAsync(media, cancellationToken);
                break;
            case "error":
                // Error code and message are passed through exactly as posted, including null when
                // the payload omits them.
                _transcodingService.MarkFailed(media, callback.ErrorCode, callback.ErrorMessage);
                break;
            default:
                _logger.LogDebug(
                    "Ignoring Qencode callback event '{Event}' for media {MediaId}",
                    callback.Event, mediaId);
                break;
        }

        // Ignored events also return 200, so the sender sees the same success response for every
        // event that passed validation.
        return Ok();
    }
}
