/*
 * Image cache modes; with no [Flags], CacheStorePagesOnly = 3 is its own mode, even though it
 * equals CacheGlobal | CacheLocal.
 */
namespace VTA
{
    public enum ImageCacheModeFlags
    {
        None = 0,
        CacheGlobal = 1,
        CacheLocal = 2,
        CacheStorePagesOnly = 3
    }
}
