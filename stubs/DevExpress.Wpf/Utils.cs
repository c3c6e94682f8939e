// Stand-in for DevExpress WPF (DevExpress.Utils), which no registry serves: only the members
// MercuDyn's client uses.
namespace DevExpress.Utils
{
    public enum DefaultBoolean
    {
        Default,
        True,
        False
    }
}
