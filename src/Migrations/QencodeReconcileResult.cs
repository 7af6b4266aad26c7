/*
 * Reports how correcting drift in a content type turned out: whether correction applied, which
 * repairs were made, and, when it did not apply, why.
 */
namespace Bellenor.Umbraco.Qencode.Core.Migrations;

/// <summary>
/// Outcome of content-type drift correction.
/// </summary>
public sealed record QencodeReconcileResult(bool Applicable, IReadOnlyList<string> Repairs, string? Reason = null)
{
    /// <summary>
    /// False for AlreadyCorrect and NotApplicable, since both pass an empty list.
    /// </summary>
    public bool WasRepaired => Repairs.Count > 0;

    public static QencodeReconcileResult AlreadyCorrect()
        => new(Applicable: true, Repairs: Array.Empty<string>());

    public static QencodeReconcileResult Repaired(IReadOnlyList<string> repairs)
        => new(Applicable: true, Repairs: repairs);

    public static QencodeReconcileResult NotApplicable(string reason)
        => new(Applicable: false, Repairs: Array.Empty<string>(), Reason: reason);
}
