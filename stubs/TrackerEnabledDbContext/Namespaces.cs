// Stand-in for the TrackerEnabledDbContext package, which no registry serves: only the members MercuDyn calls.
// MercuDyn imports these two namespaces without using anything from them; each needs one public
// type so that the `using` lines compile.
namespace TrackerEnabledDbContext.Common.Interfaces
{
    /// <summary>Anchor type: keeps this namespace declared.</summary>
    public static class TrackerInterfacesNamespace
    {
    }
}

namespace TrackerEnabledDbContext.Common.Info
{
    /// <summary>Anchor type: keeps this namespace declared.</summary>
    public static class TrackerInfoNamespace
    {
    }
}
