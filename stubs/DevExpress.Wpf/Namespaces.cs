// Stand-in for DevExpress WPF, which no registry serves: only the members MercuDyn's client uses.
// The client imports these namespaces without using anything from them; each needs one public
// type so that the `using` lines compile.
namespace DevExpress.Mvvm.DataAnnotations
{
    /// <summary>Anchor type: keeps this namespace declared.</summary>
    public static class DataAnnotationsNamespace
    {
    }
}

namespace DevExpress.Xpf.Printing
{
    /// <summary>Anchor type: keeps this namespace declared.</summary>
    public static class PrintingNamespace
    {
    }
}

namespace DevExpress.Xpf.Grid.HitInfo
{
    /// <summary>Anchor type: keeps this namespace declared.</summary>
    public static class HitInfoNamespace
    {
    }
}
