using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;

namespace Bellenor.Umbraco.Qencode.Core.Services;

/// <summary>
/// Declarative specification of one property group on the Video media type.
/// </summary>
/// <param name="Key">
/// Optional stable GUID key. When set, the group is looked up by it first and the
/// persisted group is pinned to it.
/// </param>
/// <param name="Type">
/// Whether the group is a <see cref="PropertyGroupType.Tab"/> or a
/// <see cref="PropertyGroupType.Group"/>.
/// </param>
/// <param name="SortOrder">
/// Position among <b>sibling groups</b> (tabs) — not among the groups' own properties.
/// </param>
public sealed record QencodeGroupSpec(
    string Alias,
    string Name,
    Guid? Key,
    PropertyGroupType Type,
    int SortOrder);
