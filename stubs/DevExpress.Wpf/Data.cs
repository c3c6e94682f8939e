// Stand-in for DevExpress WPF (DevExpress.Data), which no registry serves: only the members
// MercuDyn's client uses.
namespace DevExpress.Data
{
    /// <summary>Data type of an unbound grid column (XAML: UnboundType="Boolean").</summary>
    public enum UnboundColumnType
    {
        Bound,
        Boolean
    }
}
