// Stand-in for the TrackerEnabledDbContext package, which no registry serves: only the members MercuDyn calls.
// The global switch that turns audit tracking on and off.
namespace TrackerEnabledDbContext.Common.Configuration
{
    public static class GlobalTrackingConfig
    {
        /// <summary>True (the default) while changes are tracked.</summary>
        public static bool Enabled { get; set; } = true;
    }
}
