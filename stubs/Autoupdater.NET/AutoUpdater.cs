// Stand-in for Autoupdater.NET (Autoupdater.NET.Official), which no registry serves: only the
// members MercuDyn's client uses. Start checks for nothing: no update is looked up or installed.
namespace AutoUpdaterDotNET
{
    public enum RemindLaterFormat
    {
        Minutes
    }

    public static class AutoUpdater
    {
        public static bool ShowSkipButton { get; set; }
        public static bool LetUserSelectRemindLater { get; set; }
        public static RemindLaterFormat RemindLaterTimeSpan { get; set; }
        public static int RemindLaterAt { get; set; }

        /// <summary>Would read the update description at the address; the stand-in checks for nothing.</summary>
        public static void Start(string appCast)
        {
        }
    }
}
