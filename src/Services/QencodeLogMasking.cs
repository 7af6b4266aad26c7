/*
 * Masks log values: first and last four characters, "***", or "(empty)".
 */
namespace Bellenor.Umbraco.Qencode.Core.Services;

internal static class QencodeLogMasking
{
    public static string Mask(string value)
        => string.IsNullOrEmpty(value) ? "(empty)" : value.Length > 8 ? value[..4] + "..." + value[^4..] : "***";
}
