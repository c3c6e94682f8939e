// Stand-in for DevExpress WPF (DevExpress.Export), which no registry serves: only the members
// MercuDyn's client uses.
namespace DevExpress.Export
{
    public enum ExportType
    {
        Default,
        WYSIWYG
    }

    public static class ExportSettings
    {
        public static ExportType DefaultExportType { get; set; }
    }
}
