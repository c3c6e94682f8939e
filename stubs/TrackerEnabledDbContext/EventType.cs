// Stand-in for the TrackerEnabledDbContext package, which no registry serves: only the members MercuDyn calls.
// The kind of change an audit log records; stored as an int in AuditLogs.EventType.
namespace TrackerEnabledDbContext.Common.Models
{
    public enum EventType
    {
        Added = 0,
        Deleted = 1,
        Modified = 2,
        SoftDeleted = 3,
        UnDeleted = 4
    }
}
