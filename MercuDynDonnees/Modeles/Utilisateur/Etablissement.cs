using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using IxneRo.Interface;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Vues.Utilisateur;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Utilisateur
{
    /// <summary>
    /// A catering site (établissement) owned by a user: its address, its reference department and
    /// its per-supplier settings (InfoFournisseurs), supplier choices per family
    /// (ChoixFournisseurs) and assigned local suppliers (FournisseursLocaux).
    /// </summary>
    [DebuggerDisplay("{EtablissementId} {RaisonSociale} ({CodePostal})")]
    public class Etablissement : ObjetGestionErreur, IObjetUtilisateur
    {
        #region Constructeurs

        /// <summary>
        /// For EF, serialisation and id-only placeholders such as new Etablissement { EtablissementId = 3 }.
        /// </summary>
        public Etablissement()
        {
            Actif = true;
        }

        /// <summary>
        /// A new, empty site for the given owner.
        /// </summary>
        public Etablissement(int utilisateurId) : this()
        {
            UtilisateurId = utilisateurId;
        }

        /// <summary>
        /// The reference department is taken from the first two digits of the postcode, for
        /// example "33100" gives 33 and "99000" gives 99 (national site).
        /// </summary>
        public Etablissement(string raisonSociale, string codePostal) : this()
        {
            RaisonSociale = raisonSociale;
            CodePostal = codePostal;
            DepartementReference = DepartementDepuisCodePostal(codePostal);
        }

        public Etablissement(int utilisateurId, string raisonSociale, string codePostal) : this(raisonSociale, codePostal)
        {
            UtilisateurId = utilisateurId;
        }

        #endregion

        #region Propriétés persistées

        /// <summary>
        /// Identity column; the synchronisation script inserts it explicitly under
        /// IDENTITY_INSERT, as the last parameter of the INSERT template.
        /// </summary>
        [Key]
        public int EtablissementId { get; set; }

        /// <summary>
        /// Owner of the site. Other users reach it through EtablissementParUtilisateur rows.
        /// </summary>
        public int UtilisateurId { get; set; }

        [Required]
        [MaxLength(100)]
        [DisplayName("Raison sociale")]
        public string RaisonSociale { get; set; }

        public string Adresse1 { get; set; }

        public string Adresse2 { get; set; }

        public string Adresse3 { get; set; }

        [StringLength(5, MinimumLength = 5)]
        [DisplayName("Code postal")]
        public string CodePostal { get; set; }

        public string Ville { get; set; }

        /// <summary>
        /// Department used to find the depots that deliver the site; 99 marks a national site.
        /// </summary>
        [DisplayName("Département")]
        public int DepartementReference { get; set; }

        public string Tel { get; set; }

        public string Email { get; set; }

        public string Contact { get; set; }

        /// <summary>
        /// Printed on every purchase order, before the supplier-specific comment.
        /// </summary>
        public string CommentairePourToutFournisseur { get; set; }

        /// <summary>
        /// Customer code of the site, used in the names of the log files sent to support.
        /// </summary>
        public int? CodeAF { get; set; }

        [DefaultValue(true)]
        public bool Actif { get; set; }

        [Display(Name = "Données JSON")]
        public string DonneesSupplementaires { get; set; }

        #endregion

        #region Navigation

        [JsonIgnore]
        [ForeignKey("UtilisateurId")]
        public virtual Utilisateur Utilisateur { get; set; }

        /// <summary>
        /// Null when not loaded; callers test for null to know whether to read the database.
        /// </summary>
        public virtual List<EtablissementInfoFournisseur> InfoFournisseurs { get; set; }

        public virtual List<EtablissementChoixFournisseur> ChoixFournisseurs { get; set; }

        public virtual List<FournisseurLocalAffecteA> FournisseursLocaux { get; set; }

        #endregion

        #region Propriétés calculées

        /// <summary>
        /// Deserialised again on every read; changes made to the returned dictionary are not saved
        /// back to DonneesSupplementaires.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        [IgnoreDataMember]
        public Dictionary<string, string> DonneesSupplementairesJSon
        {
            get
            {
                return string.IsNullOrEmpty(DonneesSupplementaires)
                    ? new Dictionary<string, string>()
                    : JsonConvert.DeserializeObject<Dictionary<string, string>>(DonneesSupplementaires);
            }
        }

        /// <summary>
        /// Two-digit department, for example 1 gives "01", as the depots list their departments.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public string DepartementReferenceFormate => DepartementReference.ToString("00");

        [NotMapped]
        [JsonIgnore]
        public string CodePostalVille => $"{CodePostal} {Ville}".Trim();

        #endregion

        #region Méthodes

        /// <summary>
        /// Returns true when the site has business errors, which are then listed in
        /// ErreurValidationMetier. An existing site (estCreation false) must carry its id.
        /// </summary>
        public bool EffectuerValidationMetier(bool estCreation)
        {
            ErreurValidationMetier.Clear();

            if (string.IsNullOrWhiteSpace(RaisonSociale))
            {
                ErreurValidationMetier.Add("La raison sociale de l'établissement est obligatoire");
            }

            if (string.IsNullOrWhiteSpace(CodePostal) || CodePostal.Trim().Length != 5 || !CodePostal.Trim().All(char.IsDigit))
            {
                ErreurValidationMetier.Add("Le code postal de l'établissement doit comporter 5 chiffres");
            }

            if (!estCreation && EtablissementId <= 0)
            {
                ErreurValidationMetier.Add("L'établissement à modifier n'est pas identifié");
            }

            return ErreurValidationMetier.Any();
        }

        /// <summary>
        /// Replaces the existing business errors with the given list.
        /// </summary>
        public void RemplirValidationPar(List<string> listeErreur)
        {
            ErreurValidationMetier.Clear();
            ErreurValidationMetier.AddRange(listeErreur);
        }

        /// <summary>
        /// Clears the business errors (the name keeps the spelling its callers use).
        /// </summary>
        public void EfacerErreurVAlidationMetier()
        {
            ErreurValidationMetier.Clear();
        }

        /// <summary>
        /// Trims the text fields, and takes the department from the postcode when none is set.
        /// </summary>
        public void Formater()
        {
            RaisonSociale = RaisonSociale?.Trim();
            Adresse1 = Adresse1?.Trim();
            Adresse2 = Adresse2?.Trim();
            Adresse3 = Adresse3?.Trim();
            CodePostal = CodePostal?.Trim();
            Ville = Ville?.Trim();
            Tel = Tel?.Trim();
            Email = Email?.Trim();
            Contact = Contact?.Trim();

            if (DepartementReference == 0)
            {
                DepartementReference = DepartementDepuisCodePostal(CodePostal);
            }
        }

        /// <summary>
        /// Member-wise copy: the lists and the owner are shared with the source.
        /// </summary>
        public Etablissement ShallowCopy()
        {
            return (Etablissement)MemberwiseClone();
        }

        /// <summary>
        /// Copies the editable data of the source, owner included. The id and the related lists
        /// are left as they are.
        /// </summary>
        public void CopierDe(Etablissement source)
        {
            UtilisateurId = source.UtilisateurId;
            RaisonSociale = source.RaisonSociale;
            Adresse1 = source.Adresse1;
            Adresse2 = source.Adresse2;
            Adresse3 = source.Adresse3;
            CodePostal = source.CodePostal;
            Ville = source.Ville;
            DepartementReference = source.DepartementReference;
            Tel = source.Tel;
            Email = source.Email;
            Contact = source.Contact;
            CommentairePourToutFournisseur = source.CommentairePourToutFournisseur;
            CodeAF = source.CodeAF;
            Actif = source.Actif;
            DonneesSupplementaires = source.DonneesSupplementaires;
        }

        /// <summary>
        /// Fills what JSON does not carry: the owner, and on each supplier setting the site, the
        /// supplier and its depot, taken from the given suppliers.
        /// </summary>
        public void Hydrater(IUtilisateur utilisateur, List<FournisseurAbstrait> fournisseurs)
        {
            Utilisateur = utilisateur as Utilisateur;

            if (InfoFournisseurs != null)
            {
                EtablissementInfoFournisseur.HydraterInfoFournisseur(InfoFournisseurs.ToList<IInfoFournisseur>(), this, fournisseurs);
            }
        }

        /// <summary>
        /// Applies an edited supplier setting to this site's list, adding it when the supplier has
        /// no setting yet.
        /// </summary>
        public void MajInfoFournisseurs(VueModifierInfoFournisseurParEtab info)
        {
            if (InfoFournisseurs == null)
            {
                InfoFournisseurs = new List<EtablissementInfoFournisseur>();
            }

            var existant = InfoFournisseurs.FirstOrDefault(x => x.FournisseurId == info.FournisseurId);
            if (existant == null)
            {
                // A new entry takes everything from the edited one, supplier object included, and
                // belongs to this site.
                existant = new EtablissementInfoFournisseur();
                existant.RemplirPar(info, true);
                existant.EtablissementId = EtablissementId;
                existant.Etablissement = this;
                InfoFournisseurs.Add(existant);
                return;
            }

            existant.RemplirPar(info, false);
        }

        /// <summary>
        /// Among the given supplier ids, the suppliers whose setting for this site has no depot.
        /// Suppliers missing from the given list are skipped.
        /// </summary>
        public List<FournisseurAbstrait> VerifierDepotsPresentsToList(List<int> fournisseurIds, IEnumerable<FournisseurAbstrait> fournisseurs)
        {
            var retour = new List<FournisseurAbstrait>();
            if (InfoFournisseurs == null || fournisseurs == null)
            {
                return retour;
            }

            var liste = fournisseurs.ToList();
            foreach (var info in InfoFournisseurs.Where(x => fournisseurIds.Contains(x.FournisseurId) && !x.DepotFournisseurId.HasValue))
            {
                var fournisseur = liste.FirstOrDefault(x => x.FournisseurId == info.FournisseurId);
                if (fournisseur != null)
                {
                    retour.Add(fournisseur);
                }
            }

            return retour;
        }

        /// <summary>
        /// Among the given supplier ids, the settings of this site that have no e-mail address.
        /// </summary>
        public List<EtablissementInfoFournisseur> VerifierEmailsPresentsToList(List<int> fournisseurIds)
        {
            if (InfoFournisseurs == null)
            {
                return new List<EtablissementInfoFournisseur>();
            }

            return InfoFournisseurs.Where(x => fournisseurIds.Contains(x.FournisseurId) && string.IsNullOrWhiteSpace(x.Email)).ToList();
        }

        /// <summary>
        /// Ids of the suppliers chosen (active choice) for the family at this site. Needs
        /// ChoixFournisseurs loaded; otherwise the list is empty.
        /// </summary>
        public List<int> FournisseursIdAutorisePour(int familleId)
        {
            if (ChoixFournisseurs == null)
            {
                return new List<int>();
            }

            return ChoixFournisseurs.Where(x => x.FamilleId == familleId && x.Actif).Select(x => x.FournisseurId).Distinct().ToList();
        }

        public override string ToString()
        {
            return RaisonSociale;
        }

        /// <summary>
        /// "33100" gives 33; a postcode that does not start with two digits gives 0.
        /// </summary>
        private static int DepartementDepuisCodePostal(string codePostal)
        {
            var cp = codePostal?.Trim();
            if (cp == null || cp.Length < 2 || !char.IsDigit(cp[0]) || !char.IsDigit(cp[1]))
            {
                return 0;
            }

            return int.Parse(cp.Substring(0, 2));
        }

        #endregion

        #region Synchronisation

        /// <summary>
        /// Fills the INSERT template captured from EF: @0..@14 are the columns in declaration
        /// order and @15 is EtablissementId, appended by the synchronisation. Parameters are
        /// replaced from the highest number down, so "@1" never hits "@10" or a replaced value.
        /// </summary>
        public string RemplirSqlTemplateInsertion(string baseQuery)
        {
            return baseQuery
                .RemplacerParametreEntier("@15", EtablissementId)
                .RemplacerParametreChaine("@14", DonneesSupplementaires)
                .RemplacerParametreBool("@13", Actif)
                .RemplacerParametreEntier("@12", CodeAF)
                .RemplacerParametreChaine("@11", CommentairePourToutFournisseur)
                .RemplacerParametreChaine("@10", Contact)
                .RemplacerParametreChaine("@9", Email)
                .RemplacerParametreChaine("@8", Tel)
                .RemplacerParametreEntier("@7", DepartementReference)
                .RemplacerParametreChaine("@6", Ville)
                .RemplacerParametreChaine("@5", CodePostal)
                .RemplacerParametreChaine("@4", Adresse3)
                .RemplacerParametreChaine("@3", Adresse2)
                .RemplacerParametreChaine("@2", Adresse1)
                .RemplacerParametreChaine("@1", RaisonSociale)
                .RemplacerParametreEntier("@0", UtilisateurId) + Environment.NewLine;
        }

        /// <summary>
        /// One INSERT line per site owned by the user, read without tracking.
        /// </summary>
        public static string GenererRequetesInsertion(MercuDynContexte contexte, string sql, int utilisateurId)
        {
            var strb = new StringBuilder();
            var etablissements = contexte.Etablissements.AsNoTracking().Where(x => x.UtilisateurId == utilisateurId).ToList();
            foreach (var etablissement in etablissements)
            {
                strb.Append(etablissement.RemplirSqlTemplateInsertion(sql));
            }

            return strb.ToString();
        }

        #endregion
    }
}
