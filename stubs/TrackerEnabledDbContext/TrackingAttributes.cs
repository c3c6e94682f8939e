// Stand-in for the TrackerEnabledDbContext package, which no registry serves: only the members MercuDyn calls.
// The two marker attributes; the callers expect them in System.ComponentModel.DataAnnotations.
using System;

namespace System.ComponentModel.DataAnnotations
{
    /// <summary>Marks an entity class whose changes are audited.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class TrackChangesAttribute : Attribute
    {
    }

    /// <summary>Marks a property left out of the audit of a tracked entity.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class SkipTrackingAttribute : Attribute
    {
    }
}
