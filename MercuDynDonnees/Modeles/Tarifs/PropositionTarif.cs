/*
 * Holds a supplier's price proposal for a product and moves it through a status workflow.
 * Constructors chain from the most specific to the parameterless one, so every instance gets a
 * creation timestamp, and `SetStatut` records when the proposal was sent for validation or
 * answered. `EstModifiable`, `EstSupprimable` and `EstTermine` read that status and those dates to
 * decide what callers may do. `VersTarif` turns an accepted proposal into a `Tarif`. It parses the
 * semicolon-separated per-unit split and marks the result deleted when the PCB or the price is
 * zero.
 */
namespace MercuDynDonnees.Modeles.Tarifs
{
    using IxneRo;
    using MercuDynDonnees.Modeles.Enums;
    using MercuDynDonnees.Modeles.Fournisseurs;
    using MercuDynDonnees.Modeles.Infrastructure;
    using MercuDynDonnees.Modeles.Produit;
    using Newtonsoft.Json;
    using System;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Diagnostics;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    [DebuggerDisplay("Id:{Id}|Produit:{ProduitId}|Fourn:{FournisseurId}|Ref:{Reference}|Marque:{Marque}|PCB:{PCB}|Prix:{PrixBase100}|Statut:{Statut}")]
    public class PropositionTarif : IInfoFicheTech
    {
        [Obsolete("Uniquement pour WCF et EF)")]
        public PropositionTarif()
        {
            // `DateTime.Now` is implicitly converted to a `DateTimeOffset` carrying the local
            // offset. Every other constructor reaches this line through its `this(...)` chain.
            DateCreation = DateTime.Now;
        }

        /// <summary>
        /// Créée une nouvelle PropositionTarif
        /// </summary>
        /// <param name="fournisseurId"></param>
        /// <param name="produitId"></param>
        /// <param name="statut"></param>
        public PropositionTarif(int fournisseurId, string produitId, EStatutPropositionTarif statut) : this()
        {
            FournisseurId = fournisseurId;
            ProduitId = produitId;

            // If the requested status equals the property's current default value, `SetStatut`
            // returns early and stamps nothing. The `DateCreation` set by the parameterless
            // constructor then remains the only date.
            SetStatut(statut);
            // The activation date starts at the shared default end date. `VersTarif` copies it
            // into `DateDebut`, so callers must set a real date before converting.
            DateActivationTarif = ConstantesGeneriques.DateFinParDefaut;
        }

        /// <summary>
        /// Créée une nouvelle PropositionTarif
        /// </summary>
        /// <param name="fournisseurId">ID du fournisseur ayant proposé le nouveau tarif</param>
        /// <param name="produitId"></param>
        /// <param name="reference"></param>
        /// <param name="marque"></param>
        /// <param name="pcb"></param>
        /// <param name="statut"></param>
        public PropositionTarif(int fournisseurId, string produitId, string reference, string marque, decimal pcb, EStatutPropositionTarif statut) :
            this(fournisseurId, produitId, statut)
        {
            Reference = reference;
            Marque = marque;
            PCB = pcb;
        }

        /// <summary>
        /// Créée une nouvelle PropositionTarif
        /// </summary>
        /// <param name="fournisseurId">ID du fournisseur ayant proposé le nouveau tarif</param>
        /// <param name="produitId"></param>
        /// <param name="reference"></param>
        /// <param name="marque"></param>
        /// <param name="pcb"></param>
        /// <param name="repartitionUpParUc"></param>
        /// <param name="prix"></param>
        /// <param name="statut">Statut à la création du tarif.</param>
        public PropositionTarif(int fournisseurId, string produitId, string reference, string marque, decimal pcb, string repartitionUpParUc, decimal prix, EStatutPropositionTarif statut) :
            this(fournisseurId, produitId, reference, marque, pcb, statut)
        {
            // The split is normalised so that `VersTarif` and `EstPropositionCloture` see null for
            // "no split". For example, " ;; " trims to ";;" and becomes null, and "" also becomes
            // null.
            this.RepartitionUpParUc = repartitionUpParUc?.Trim();
            if (RepartitionUpParUc == string.Empty || RepartitionUpParUc == ";;")
            {
                RepartitionUpParUc = null;
            }
            PrixBase100 = prix;
        }

        /// <summary>
        /// Créée une nouvelle PropositionTarif en création
        /// </summary>
        public PropositionTarif(int fournisseurId, string produitId, string reference, string marque, decimal pcb, string repartitionUpParUc, decimal prix) :
            this(fournisseurId, produitId, reference, marque, pcb, repartitionUpParUc, prix, EStatutPropositionTarif.EnCreation)
        {
        }

        /// <summary>
        /// Créée une propositionTarif depuis un tarif éxistant
        /// </summary>
        /// <param name="tarif"></param>
        public PropositionTarif(Tarif tarif, EStatutPropositionTarif statut = EStatutPropositionTarif.EnCreation) :
            this(tarif.FournisseurId, tarif.ProduitId, tarif.Reference, tarif.Marque, tarif.PCB, tarif.RepartitionUpParUc, tarif.PrixAchat, statut)
        {
        }

        #region Propriétés

        public int Id { get; set; }

        [DataMember]
        [Required(ErrorMessage = "Le produit est obligatoire")]
        public string ProduitId { get; set; }

        [DataMember]
        [Required(ErrorMessage = "Le fournisseur est obligatoire")]
        public int FournisseurId { get; set; }

        [DataMember]
        [DisplayName("Référence")]
        [StringLength(Constantes.TailleMaxReferenceTarif)]
        public string Reference { get; set; }

        [DataMember]
        [StringLength(40)]
        public string Marque { get; set; }

        [DataMember]
        [DisplayName("Désignation")]
        [StringLength(120)]
        public string Designation { get; set; }

        [DataMember]
        public decimal PCB { get; set; }

        /// <summary>
        /// "pceUp;kgUp;lUp"
        /// </summary>
        [DataMember]
        [StringLength(50)]
        [DisplayName("Répartition UP par UC")]
        public string RepartitionUpParUc { get; set; }

        [DataMember]
        [DisplayName("Date d'activation du tarif")]
        public DateTime DateActivationTarif { get; set; }

        [DataMember]
        [DisplayName("Date de création")]
        public DateTimeOffset DateCreation { get; protected set; }

        [DataMember]
        [DisplayName("Date d'envoi en validation")]
        public DateTimeOffset? DateEnvoiValidation { get; protected set; }

        [DataMember]
        [DisplayName("Date de retour")]
        public DateTimeOffset? DateRetour { get; protected set; }

        /// <summary>
        /// Prix de la base 100 du fournisseur, c'est à dire le prix HT de la totalité de la base 100
        /// </summary>
        [DataMember]
        [DisplayName("Prix Base 100")]
        public decimal PrixBase100 { get; set; }

        [DataMember]
        [DisplayName("Raison de Refus")]
        [StringLength(Constantes.TailleMaxRaisonRefus)]
        public string RaisonRefus { get; set; }

        [DataMember]
        public EStatutPropositionTarif Statut { get; set; }

        [StringLength(300)]
        [DataMember]
        public string CommentaireInterne { get; set; }

        [ForeignKey("TarifActive")]
        public string TarifActiveId { get; set; }

        /// <summary>
        /// The early return means setting the same status twice keeps the first timestamp.
        /// Assigning `Statut` directly through its public setter skips these date stamps entirely.
        /// </summary>
        public void SetStatut(EStatutPropositionTarif statut)
        {
            if (Statut == statut)
            {
                return;
            }

            Statut = statut;

            switch (Statut)
            {
                case EStatutPropositionTarif.EnCreation:
                    // Returning to `EnCreation` refreshes `DateCreation` but leaves any earlier
                    // `DateRetour` in place. `EstSupprimable` relies on that leftover date.
                    DateCreation = DateTimeOffset.Now;
                    break;

                case EStatutPropositionTarif.AValider:
                    DateEnvoiValidation = DateTimeOffset.Now;
                    break;

                // Both outcomes share one date, so `DateRetour` alone does not tell validation
                // from refusal. `EstTermine` therefore also checks `Statut`.
                case EStatutPropositionTarif.Validee:
                case EStatutPropositionTarif.Refusee:
                    DateRetour = DateTimeOffset.Now;
                    break;
            }
        }

        public bool EstLienFicheTech
        {
            get
            {
                if (string.IsNullOrWhiteSpace(FicheTech))
                {
                    return false;
                }
                return FicheTech.ToLower().StartsWith("https://") || FicheTech.ToLower().StartsWith("http://");
            }
        }

        public string Historique { get; set; }

        /// <summary>
        /// A proposal is finished only when it is `Validee` and has a return date. A status
        /// assigned directly, without `SetStatut`, leaves `DateRetour` empty and yields false.
        /// </summary>
        [NotMapped]
        public bool EstTermine => Statut == EStatutPropositionTarif.Validee && DateRetour.HasValue;

        [DataMember]
        [DisplayName("Lien vers la fiche technique")]
        public string FicheTech { get; set; }

        /// <summary>
        /// Indique si la proposition peut être modifiée
        /// </summary>
        public bool EstModifiable => Statut == EStatutPropositionTarif.EnCreation || Statut == EStatutPropositionTarif.Refusee;

        /// <summary>
        /// Indique si la proposition peut être supprimer
        /// </summary>
        public bool EstSupprimable => Statut == EStatutPropositionTarif.EnCreation ? !DateRetour.HasValue : false;

        /// <summary>
        /// Le produit associé à la proposition de tarif
        /// </summary>
        [IgnoreDataMember]
        [XmlIgnore]
        [JsonIgnore]
        public virtual ProduitAbstrait Produit { get; set; }

        /// <summary>
        /// Le fournisseur associé à la proposition de tarif
        /// </summary>
        [IgnoreDataMember]
        [XmlIgnore]
        [JsonIgnore]
        public virtual FournisseurAbstrait Fournisseur { get; set; }

        /// <summary>
        /// This navigation and `TarifActiveId` name each other in their `ForeignKey` attributes, so
        /// Entity Framework treats them as one relationship.
        /// </summary>
        [IgnoreDataMember]
        [XmlIgnore]
        [JsonIgnore]
        [ForeignKey("TarifActiveId")]
        public virtual Tarif TarifActive { get; set; }


        #endregion

        /// <summary>
        /// Converti un prix "PropositionTarif" en "Tarif",
        /// La propriété "Prix" ne sera pas défini
        /// </summary>
        /// <returns></returns>
        public Tarif VersTarif()
        {
            // Designation, Reference and Marque are trimmed when present; a null in any of them
            // stays null.
            var result = new Tarif(FournisseurId, ProduitId)
            {
                Designation = Designation?.Trim(),
                Reference = Reference?.Trim(),
                Marque = Marque?.Trim(),
                PCB = PCB,
                PrixAchat = PrixBase100,
                DateDebut = DateActivationTarif,
                DateFin = ConstantesGeneriques.DateFinParDefaut
            };

            // The ";;" check mirrors the constructor's normalisation, for values assigned directly
            // through the setter.
            if (!string.IsNullOrWhiteSpace(RepartitionUpParUc) && RepartitionUpParUc != ";;")
            {
                // Commas become dots so both decimal styles parse with the dot-only format below.
                // For example, "1,5;0.25;0" gives `UPenPCE` 1.5, `UPenKG` 0.25 and `UPenL` 0.
                // Fewer than three segments throw `IndexOutOfRangeException`, and non-numeric text
                // throws `FormatException`.
                string[] upParUc = RepartitionUpParUc.Replace(",", ".").Split(';');
                var ci = new System.Globalization.NumberFormatInfo() { NumberDecimalSeparator = "." };
                result.UPenPCE = decimal.Parse(upParUc[0], ci);
                result.UPenKG = decimal.Parse(upParUc[1], ci);
                result.UPenL = decimal.Parse(upParUc[2], ci);
                result.RepartitionUpParUc = RepartitionUpParUc;
            }

            // A zero PCB or a zero price still produces a `Tarif`, but it is flagged `Deleted`
            // rather than omitted. Callers must therefore check that flag.
            if (PCB == 0 || PrixBase100 == 0)
            {
                result.Deleted = true;
            }

            return result;
        }

        /// <summary>
        /// Only a null or empty `FicheTech` returns null here. Unlike `EstLienFicheTech`, a
        /// whitespace-only value is passed on to `ObtenirCheminWeb`.
        /// </summary>
        public string CheminWeb(string cheminStockageFTPourPropal)
        {
            if (string.IsNullOrEmpty(FicheTech))
            {
                return null;
            }
            return MercuDynDonnees.Modeles.Produit.ProduitFicheTech.ObtenirCheminWeb(cheminStockageFTPourPropal, FicheTech);
        }

        /// <summary>
        /// True only when every content field is empty: the text fields are null and the numbers
        /// are zero. An empty string in `Designation`, `Marque`, `Reference` or `FicheTech`
        /// therefore makes it false. `RepartitionUpParUc` is null here after the constructor has
        /// normalised "" or ";;".
        /// </summary>
        public bool EstPropositionCloture
            => Designation == null
            && Marque == null
            && Reference == null
            && PCB == 0
            && PrixBase100 == 0
            && FicheTech == null
            && RepartitionUpParUc == null;
    }
}
