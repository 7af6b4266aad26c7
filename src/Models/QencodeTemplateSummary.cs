namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// A template as the back-office template picker lists it.
/// </summary>
public class QencodeTemplateSummary
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Description { get; set; }
}
