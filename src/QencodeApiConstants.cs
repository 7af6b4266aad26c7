namespace Bellenor.Umbraco.Qencode.Core;

/// <summary>
/// Shared identifiers for the back-office Qencode API surface.
/// </summary>
public static class QencodeApiConstants
{
    /// <summary>API name, used as the OpenAPI document name and via [MapToApi].</summary>
    public const string ApiName = "qencode";

    /// <summary>Display title shown in Swagger UI.</summary>
    public const string ApiTitle = "Bellenor Qencode API";
}
