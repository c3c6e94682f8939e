// Stand-in for the EntityFramework.Extended package, which no registry serves. MercuDyn imports
// EntityFramework.Caching without using anything from it; this type keeps the namespace declared.
namespace EntityFramework.Caching
{
    /// <summary>Anchor type: query caching is not provided by this stand-in.</summary>
    public static class CacheNamespace
    {
    }
}
