/*
 * Models a client user with validity dates, a rate, establishments, optional JSON extra data,
 * feature options and two exclusion lists stored as strings. Family and supplier exclusions are
 * kept as space-separated ids padded to four digits, e.g. " 0012 0345". The Ajouter and Remplacer
 * methods write that form, EstExclus tests it by substring, and the ListeExclu properties parse it
 * back to integers. Option flags such as AHodis look up an active option by code in Options, which
 * is not mapped to the database. GenererRequetesInsertion loads one user, detaches it and fills an
 * insert template from its columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using System.Runtime.Serialization;
using IxneRo;
using IxneRo.Interface;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Utilisateur
{
    [DataContract]
    [TrackChanges]
    [JsonObject(IsReference = true)]
    public class Utilisateur : IUtilisateur, IObjetUtilisateur, IValidatableObject
    {
        /// <summary>
        /// Padding format for exclusion ids: 12 becomes "0012", while ids of five or more digits
        /// keep all their digits.
        /// </summary>
        private const string FormatIdExclu = "0000";

        /// <summary>
        /// DateDebut starts at the local date with no time part, and DateFin at the shared default
        /// end date.
        /// </summary>
        public Utilisateur()
        {
            DateDebut = DateTimeOffset.Now.Date;
            DateFin = ConstantesGeneriques.DateFinParDefaut;
        }

        public Utilisateur(int utilisateurId) : this()
        {
            UtilisateurId = utilisateurId;
        }

        /// <summary>
        /// The id is assigned by the caller, not generated by the database.
        /// </summary>
        [DataMember]
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int UtilisateurId { get; set; }

        [JsonIgnore]
        public string TauxId { get; set; }

        [DataMember]
        [Required]
        [MaxLength(100)]
        public string RaisonSociale { get; set; }

        [DataMember]
        [MaxLength(100)]
        public string ExcluFamille { get; set; }

        [DataMember]
        [MaxLength(300)]
        public string ExcluFournisseur { get; set; }

        [DataMember]
        public DateTime DateDebut { get; set; }

        [DataMember]
        public DateTime DateFin { get; set; }

        [DataMember]
        [StringLength(50)]
        public string AncienLogin { get; set; }

        [DataMember]
        [StringLength(50)]
        public string AncienMotDePasse { get; set; }

        [Display(Name = "Données JSON")]
        public string DonneesSupplementaires { get; set; }

        [NotMapped]
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        [IgnoreDataMember]
        public Dictionary<string, string> DonneesSupplementairesJSon
        {
            // Parsed on each read into a new dictionary, so changes made to the returned
            // dictionary are not written back to DonneesSupplementaires; null or empty gives an
            // empty dictionary.
            get
            {
                return string.IsNullOrEmpty(this.DonneesSupplementaires)
                    ? new Dictionary<string, string>()
                    : JsonConvert.DeserializeObject<Dictionary<string, string>>(this.DonneesSupplementaires);
            }
        }

        public bool EstToujoursValide()
        {
            // Both bounds are inclusive and compared to today's date, so a user whose DateFin is
            // today is still valid.
            return (DateDebut <= DateTimeOffset.Now.Date) && (DateFin >= DateTimeOffset.Now.Date);
        }

        [DataMember]
        public virtual List<Etablissement> Etablissements { get; set; }

        public virtual List<EtablissementParUtilisateur> EtablissementsParUtilisateur { get; set; }

        [DataMember]
        [NotMapped]
        public virtual List<ProduitLocal> ProduitsLocaux { get; set; }

        [DataMember]
        [NotMapped]
        public virtual List<ProduitClient> ProduitsClients { get; set; }

        [DataMember]
        [NotMapped]
        public List<Personne> Personnes { get; set; }

        [DataMember]
        [NotMapped]
        public IReadOnlyList<OptionMercudyn> Options { get; set; }

        [JsonIgnore]
        public int NbEtablissements
        {
            get
            {
                // Counts distinct ids across direct establishments and
                // EtablissementsParUtilisateur, so an establishment present in both is counted
                // once; a null EtablissementsParUtilisateur is skipped.
                var tous = new List<int>(Etablissements.Select(x => x.EtablissementId));
                if (EtablissementsParUtilisateur != null)
                {
                    tous.AddRange(EtablissementsParUtilisateur.Select(x => x.EtablissementId));
                }

                return tous.Distinct().Count();
            }
        }

        public virtual TauxDefinition Taux { get; set; }

        [JsonIgnore]
        public List<int> ListeExcluFournisseur
        {
            get
            {
                // Trimming first removes the leading space left by AjouterExcluFournisseur, so "
                // 0012 0345" parses to [12, 345].
                return string.IsNullOrEmpty(ExcluFournisseur)
                    ? new List<int>()
                    : ExcluFournisseur.Trim(' ')
                        .Split(' ')
                        .Select(x => Convert.ToInt32(x)).ToList();
            }
        }

        [JsonIgnore]
        public List<int> ListeExcluFamille
        {
            get
            {
                // Same parsing as ListeExcluFournisseur, e.g. " 0007" gives [7].
                return string.IsNullOrEmpty(ExcluFamille)
                    ? new List<int>()
                    : ExcluFamille.Trim(' ')
                        .Split(' ')
                        .Select(x => Convert.ToInt32(x)).ToList();
            }
        }

        [NotMapped]
        [JsonIgnore]
        public string TiersApplicatifId => OptionTiersDans(Options);

        public static string OptionTiersDans(IReadOnlyList<OptionMercudyn> options)
        {
            if (options == null)
            {
                return null;
            }

            // Only the code HODIS counts as a third-party option here. Unlike AHodis, the Actif
            // flag is not checked, and SingleOrDefault throws if more than one matching option
            // exists; null options give null.
            var optionsTiers = new List<string>() { "HODIS" };
            return options.SingleOrDefault(x => optionsTiers.Contains(x.Id))?.Id;
        }

        public bool EstExclus(Famille f)
        {
            return EstExclus(ExcluFamille, f.FamilleId);
        }

        public bool FamilleEstExclue(int familleId)
        {
            return EstExclus(ExcluFamille, familleId);
        }

        public bool EstExclus(FournisseurAbstrait f)
        {
            return EstFournisseurExclus(f.FournisseurId);
        }

        public static bool EstExclus(string chaineExclus, int id)
        {
            if (string.IsNullOrEmpty(chaineExclus))
            {
                return false;
            }

            // Matches by substring on the padded form: id 12 looks for "0012" anywhere in the
            // string. A null or empty string means nothing is excluded.
            var chaineId = id.ToString(FormatIdExclu);
            return chaineExclus.Contains(chaineId);
        }

        public void AjouterExcluFournisseur(int fournisseurId)
        {
            // The check avoids duplicates; appending to a null string yields " 0012", and the list
            // parsers trim that leading space away.
            if (!EstExclus(ExcluFournisseur, fournisseurId))
            {
                ExcluFournisseur += (" " + fournisseurId.ToString(FormatIdExclu));
            }
        }

        public void AjouterExcluFamille(int familleId)
        {
            if (!EstExclus(ExcluFamille, familleId))
            {
                ExcluFamille += " " + familleId.ToString(FormatIdExclu);
            }
        }

        public List<Famille> ObtenirFamillesNonExclues(List<Famille> familles)
        {
            // Parsed once before filtering, and compared as integers rather than by substring.
            var exclu = ListeExcluFamille;
            return familles.Where(x => !exclu.Contains(x.FamilleId)).ToList();
        }

        public void RemplacerExcluFournisseur(string exclusions)
        {
            ExcluFournisseur = GenererListeExclusion(exclusions);
        }

        private string GenererListeExclusion(string exclusions)
        {
            // A null input clears the exclusions by storing null.
            if (exclusions == null)
            {
                return null;
            }

            // Input is comma-separated ids, e.g. "12,345" becomes "0012 0345" with no leading
            // space; a non-numeric part makes Convert.ToInt32 throw.
            var ids = exclusions.Split(',');
            var exclu = string.Join(" ", ids.Select(x => Convert.ToInt32(x).ToString(FormatIdExclu)));
            return exclu;
        }

        public void RemplacerExcluFamille(string exclusions)
        {
            ExcluFamille = GenererListeExclusion(exclusions);
        }

        public bool EstFournisseurExclus(int id)
        {
            return EstExclus(ExcluFournisseur, id);
        }

        public void HydraterEtablissements(List<FournisseurAbstrait> fournisseurs)
        {
            // Each establishment is hydrated with this user and the supplier list, so
            // Etablissements must be loaded before the call.
            foreach (Etablissement etablissement in Etablissements)
            {
                etablissement.Hydrater(this, fournisseurs);
            }
        }

        public string RemplirSqlTemplateInsertion(string baseQuery)
        {
            // Ten placeholders, @0 to @9, take the columns in declaration order; both dates pass
            // the same false flag to the date helper.
            return baseQuery
                .RemplacerParametreEntier("@0", UtilisateurId)
                .RemplacerParametreChaine("@1", TauxId)
                .RemplacerParametreChaine("@2", RaisonSociale)
                .RemplacerParametreChaine("@3", ExcluFamille)
                .RemplacerParametreChaine("@4", ExcluFournisseur)
                .RemplacerParametreDate("@5", DateDebut, false)
                .RemplacerParametreDate("@6", DateFin, false)
                .RemplacerParametreChaine("@7", AncienLogin)
                .RemplacerParametreChaine("@8", AncienMotDePasse)
                .RemplacerParametreChaine("@9", DonneesSupplementaires);
        }

        public static string GenererRequetesInsertion(MercuDynContexte contexte, string sql, int utilisateurId)
        {
            // Single throws unless exactly one user has the id. Detaching afterwards stops the
            // context from tracking this instance, so later SaveChanges calls on that context
            // ignore it.
            var user = contexte.Utilisateurs.Single(x => x.UtilisateurId == utilisateurId);
            contexte.Entry(user).State = EntityState.Detached;
            return user.RemplirSqlTemplateInsertion(sql);
        }

        public override string ToString()
        {
            return $"{UtilisateurId} {RaisonSociale}";
        }

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            var list = new List<ValidationResult>();
            // Empty extra data is accepted; only a non-empty value that fails the JSON check
            // yields an error, and that error is attached to the DonneesSupplementaires member.
            if (!string.IsNullOrEmpty(DonneesSupplementaires) && !Utils.IsValidJson(DonneesSupplementaires))
            {
                list.Add(new ValidationResult("Les données supplémentaires ne sont pas au format JSON", new[] { nameof(DonneesSupplementaires) }));
            }

            return list;
        }

        /// <summary>
        /// Each flag below is true only when Options holds an active option with the given code; a
        /// null Options gives false.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public bool AHodis => Options != null && Options.Any(x => x.Actif && x.Id == "HODIS");
        [NotMapped]
        [JsonIgnore]
        public bool AOPtionValidationCmd => Options?.Any(x => x.Actif && x.Id == "ValCmdF") == true;
        [NotMapped]
        [JsonIgnore]
        public bool AOPtionIgnoreExclusionsParent => Options?.Any(x => x.Actif && x.Id == "IgnExlPrt") == true;
        [NotMapped]
        [JsonIgnore]
        public bool AHorsMarche => Options != null && Options.Any(x => x.Actif && x.Id == "HorsMarche");

        [NotMapped]
        [JsonIgnore]
        public bool AFournisseursLocaux => Options != null && Options.Any(x => x.Actif && x.Id == "FourLoc");

        [NotMapped]
        [JsonIgnore]
        public bool AProduitGeneriqueUniquement => Options != null && Options.Any(x => x.Actif && x.Id == "GenOnly");

        [NotMapped]
        [JsonIgnore]
        public bool AOPtionCommandesAutruiInvisibles => Options?.Any(x => x.Actif && x.Id == "CmdAutInv") == true;

        [NotMapped]
        [JsonIgnore]
        public bool ASousCompteSelections => Options != null && Options.Any(x => x.Actif && x.Id == "SelSsCpt");

        [NotMapped]
        [JsonIgnore]
        public bool AVerrouillageApresEnvoiCommande => Options != null && Options.Any(x => x.Actif && x.Id == "VerCmdEnv");
    }
}
