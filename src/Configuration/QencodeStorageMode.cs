namespace Bellenor.Umbraco.Qencode.Core.Configuration;

/// <summary>
/// Cdn is the first member, so it is the default value when StorageMode is not configured.
/// </summary>
public enum QencodeStorageMode
{
    /// <summary>CDN-backed storage: renditions are served from Qencode at their public URL.</summary>
    Cdn,

    /// <summary>Local storage: renditions are downloaded back into the media folder.</summary>
    Local,
}
