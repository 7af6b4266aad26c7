namespace Bellenor.Umbraco.Qencode.Core.Models;

/// <summary>
/// Identifies the Video media type for the back office.
/// </summary>
public class QencodeMediaTypeInfo
{
    public Guid Id { get; set; }
}
