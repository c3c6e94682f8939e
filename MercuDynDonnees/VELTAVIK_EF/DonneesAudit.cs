/*
 * Holds one audit entry waiting to be written: key, entity type and event are fixed when it is
 * built, while its changed fields are added to the list afterwards.
 */
using System.Collections.Generic;
using TrackerEnabledDbContext.Common.Models;

namespace VELTAVIK_EF.Audit
{
    /// <summary>
    /// Une entrée d'audit (AuditLogs) et ses champs modifiés (AuditLogDetails)
    /// </summary>
    public class DonneesAudit
    {
        public DonneesAudit(string recordId, string typeFullName, EventType eventType)
        {
            RecordId = recordId;
            TypeFullName = typeFullName;
            EventType = eventType;
        }

        /// <summary>
        /// Null for an inserted entity until its key is known.
        /// </summary>
        public string RecordId { get; }
        public string TypeFullName { get; }
        public EventType EventType { get; }
        public List<ChampModifie> ModificationsChamps { get; } = new List<ChampModifie>();
    }
}
