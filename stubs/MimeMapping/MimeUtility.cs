// Stand-in for the MimeMapping package, which no registry serves: only the member MercuDyn calls.
// Hands the lookup on to the framework's System.Web.MimeMapping table.
namespace MimeMapping
{
    public static class MimeUtility
    {
        /// <summary>The MIME type for the file's extension; "application/octet-stream" when unknown.</summary>
        public static string GetMimeMapping(string file)
        {
            return global::System.Web.MimeMapping.GetMimeMapping(file);
        }
    }
}
