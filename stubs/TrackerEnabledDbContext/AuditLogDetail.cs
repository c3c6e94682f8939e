// Stand-in for the TrackerEnabledDbContext package, which no registry serves: only the members MercuDyn calls.
// One changed property of an audit log, row of table AuditLogDetails.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TrackerEnabledDbContext.Common.Models
{
    [Table("AuditLogDetails")]
    public class AuditLogDetail
    {
        [Key]
        public int Id { get; set; }

        public string PropertyName { get; set; }

        public string OriginalValue { get; set; }

        public string NewValue { get; set; }

        public int AuditLogId { get; set; }

        [ForeignKey("AuditLogId")]
        public virtual AuditLog Log { get; set; }
    }
}
