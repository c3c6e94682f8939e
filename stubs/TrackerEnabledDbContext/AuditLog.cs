// Stand-in for the TrackerEnabledDbContext package, which no registry serves: only the members MercuDyn calls.
// One audit header row of table AuditLogs (read by Dapper in DomaineGeneral, or mapped by EF).
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TrackerEnabledDbContext.Common.Models
{
    [Table("AuditLogs")]
    public class AuditLog
    {
        [Key]
        public int AuditLogId { get; set; }

        public string UserName { get; set; }

        public DateTime EventDateUTC { get; set; }

        public EventType EventType { get; set; }

        public string TypeFullName { get; set; }

        public string RecordId { get; set; }

        public virtual ICollection<AuditLogDetail> LogDetails { get; set; } = new List<AuditLogDetail>();
    }
}
