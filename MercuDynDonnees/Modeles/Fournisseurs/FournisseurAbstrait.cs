using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Fournisseurs
{
    /// <summary>
    /// Base of the three supplier kinds (Fournisseur, FournisseurLocal, Industriel), stored in one
    /// Fournisseurs table told apart by its Discriminator column (the class name). Holds the
    /// contact data, the flags, the rates per letter, the depots and the referenced families.
    /// </summary>
    [Table("Fournisseurs")]
    [DebuggerDisplay("{FournisseurId} {RaisonSociale}")]
    public abstract class FournisseurAbstrait : FournisseurMinimum
    {
        /// <summary>
        /// Department code of a depot that delivers the whole of France, and department of a
        /// national establishment.
        /// </summary>
        private const string DepartementFranceEntiere = "99";

        #region Constructeurs

        /// <summary>
        /// A new supplier is active and shown in the comparative mercuriale, without special
        /// documents (Industriel sets its own flags).
        /// </summary>
        protected FournisseurAbstrait()
        {
            Actif = true;
            AMercurialeComparative = true;
        }

        protected FournisseurAbstrait(decimal francoPort, string raisonSociale, string nomCourt) : this()
        {
            FrancoPort = francoPort;
            RaisonSociale = raisonSociale;
            NomCourt = nomCourt;
        }

        #endregion

        #region Propriétés

        /// <summary>
        /// The supplier publishes special documents (Speciaux).
        /// </summary>
        [DefaultValue(0)]
        public bool ASpeciaux { get; set; }

        /// <summary>
        /// The supplier appears in the comparative mercuriale.
        /// </summary>
        [DefaultValue(1)]
        public bool AMercurialeComparative { get; set; }

        public string Adresse1 { get; set; }

        public string Adresse2 { get; set; }

        public string Adresse3 { get; set; }

        public string CodePostal { get; set; }

        public string Ville { get; set; }

        public string Contact { get; set; }

        public string Email { get; set; }

        public string Tel { get; set; }

        /// <summary>
        /// JSON object of free keys (CODEAPE, STATUTJURIDIQUE, CONTACT-MP, EMAIL-MP, ...), read
        /// through DonneesSupplementairesJSon.
        /// </summary>
        public string DonneesSupplementaires { get; set; }

        public string Fax { get; set; }

        public string Siret { get; set; }

        /// <summary>
        /// Address of the supplier's web site, opened from its logo.
        /// </summary>
        public string LienWeb { get; set; }

        #endregion

        #region Propriétés non persistées

        /// <summary>
        /// Same value as FournisseurId.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public int Id => FournisseurId;

        /// <summary>
        /// The non-blank address lines joined by ", "; empty when there is none.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public string Adresse => string.Join(", ", new[] { Adresse1, Adresse2, Adresse3 }.Where(x => !string.IsNullOrWhiteSpace(x)));

        /// <summary>
        /// The supplementary data as a dictionary, read again on every call; changes to it are
        /// not written back to DonneesSupplementaires.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public Dictionary<string, string> DonneesSupplementairesJSon =>
            string.IsNullOrEmpty(DonneesSupplementaires)
                ? new Dictionary<string, string>()
                : JsonConvert.DeserializeObject<Dictionary<string, string>>(DonneesSupplementaires);

        /// <summary>
        /// Name of the concrete class, as in the Discriminator column: "Fournisseur",
        /// "FournisseurLocal" or "Industriel" (also for an EF proxy).
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public string TypeFournisseur => ObjectContext.GetObjectType(GetType()).Name;

        #endregion

        #region Navigation

        /// <summary>
        /// Rate value per rate letter (FournisseurTauxValeur.FournisseurId).
        /// </summary>
        [JsonIgnore]
        public virtual List<FournisseurTauxValeur> Taux { get; set; }

        /// <summary>
        /// Depots of the supplier (DepotFournisseur.FournisseurId). Sent with the supplier, as the
        /// client picks the depots delivering a site from it.
        /// </summary>
        public virtual List<DepotFournisseur> DepotFournisseurs { get; set; }

        /// <summary>
        /// Families the supplier is referenced on (FournisseurRefSurFamille.FournisseurId).
        /// </summary>
        public virtual List<FournisseurRefSurFamille> Familles { get; set; }

        [JsonIgnore]
        public virtual ICollection<Tarif> Tarifs { get; set; }

        [JsonIgnore]
        public virtual List<FournisseurImage> Images { get; set; }

        #endregion

        #region Méthodes

        /// <summary>
        /// Depots that deliver the department of the establishment (see the int overload).
        /// </summary>
        public List<DepotFournisseur> ObtenirDepotsLivrant(Etablissement etablissement)
        {
            return ObtenirDepotsLivrant(etablissement.DepartementReference);
        }

        /// <summary>
        /// Depots, active or not, whose department list holds the department (two digits) or
        /// "99" (whole of France). For department 99 (national) every depot is returned. Always a
        /// new list, empty when the depots are not loaded.
        /// </summary>
        public List<DepotFournisseur> ObtenirDepotsLivrant(int departement)
        {
            if (DepotFournisseurs == null)
            {
                return new List<DepotFournisseur>();
            }

            var code = departement.ToString("00");
            if (code == DepartementFranceEntiere)
            {
                return DepotFournisseurs.ToList();
            }

            return DepotFournisseurs
                .Where(x => x.ListeDepartements.Contains(code) || x.ListeDepartements.Contains(DepartementFranceEntiere))
                .ToList();
        }

        /// <summary>
        /// True when at least one depot delivers the establishment.
        /// </summary>
        public bool PeutLivrer(Etablissement etablissement)
        {
            return ObtenirDepotsLivrant(etablissement).Any();
        }

        #endregion

        #region Synchronisation

        /// <summary>
        /// Fills an INSERT template captured from EF for the Fournisseurs table. Values are taken by
        /// column name, so the order of the columns in the template does not matter: the
        /// Discriminator column gets the class name, every other column the property of the same
        /// name (null when this kind of supplier has no such property).
        /// </summary>
        public string RemplirSqlTemplateInsertion(string baseQuery)
        {
            int debutColonnes = baseQuery.IndexOf('(');
            int finColonnes = baseQuery.IndexOf(')', debutColonnes);
            int debutValeurs = baseQuery.IndexOf('(', finColonnes);
            int finValeurs = baseQuery.LastIndexOf(')');

            var valeurs = baseQuery.Substring(debutColonnes + 1, finColonnes - debutColonnes - 1)
                .Split(',')
                .Select(x => ValeurSqlPour(x.Trim().Trim('[', ']')));

            return baseQuery.Substring(0, debutValeurs + 1) + string.Join(",", valeurs) + baseQuery.Substring(finValeurs) + Environment.NewLine;
        }

        private string ValeurSqlPour(string colonne)
        {
            if (colonne == "Discriminator")
            {
                return TypeFournisseur.ChaineSQL();
            }

            var valeur = GetType().GetProperty(colonne)?.GetValue(this);
            switch (valeur)
            {
                case null:
                    return "null";
                case string chaine:
                    return chaine.ChaineSQL();
                case bool booleen:
                    return booleen.VersBit().ToString();
                case IFormattable nombre:
                    return nombre.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return valeur.ToString().ChaineSQL();
            }
        }

        /// <summary>
        /// One INSERT line per supplier of fournisseursId, from the template captured for
        /// Fournisseur. The local suppliers assigned to the user's establishments are left out:
        /// the caller writes them through FournisseurLocal.RemplirSqlTemplateInsertion.
        /// </summary>
        public static StringBuilder GenererRequetesInsertion(MercuDynContexte contexte, Dictionary<Type, string> insertSqlQueries, List<int> fournisseursId, int utilisateurId)
        {
            var sb = new StringBuilder(20000);
            string modele = insertSqlQueries[typeof(Fournisseur)];

            var etablissementsId = contexte.Etablissements.Where(x => x.UtilisateurId == utilisateurId).Select(x => x.EtablissementId).ToList();
            var locauxAffectes = contexte.FournisseursLocauxAffectes.Where(x => etablissementsId.Contains(x.EtablissementId)).Select(x => x.FournisseurId).ToList();

            var fournisseurs = contexte.Fournisseurs.AsNoTracking()
                .Where(x => fournisseursId.Contains(x.FournisseurId) && !locauxAffectes.Contains(x.FournisseurId))
                .ToList();
            foreach (var fournisseur in fournisseurs)
            {
                sb.Append(fournisseur.RemplirSqlTemplateInsertion(modele));
            }

            return sb;
        }

        #endregion
    }
}
