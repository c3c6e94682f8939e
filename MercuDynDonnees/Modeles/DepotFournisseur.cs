using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Text;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Fournisseurs;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles
{
    /// <summary>
    /// Dépôt (agence) d'un fournisseur, avec ses coordonnées et les départements qu'il livre
    /// (codes séparés par des virgules, "99" pour la France entière).
    /// </summary>
    [DebuggerDisplay("{DepotFournisseurId} {RaisonSociale} F:{FournisseurId} D:{Departements}")]
    public class DepotFournisseur
    {
        #region Constructeurs

        /// <summary>
        /// A new depot is active.
        /// </summary>
        public DepotFournisseur()
        {
            Actif = true;
        }

        public DepotFournisseur(string departements, string raisonSociale, int fournisseurId) : this()
        {
            Departements = departements;
            RaisonSociale = raisonSociale;
            FournisseurId = fournisseurId;
        }

        #endregion

        #region Propriétés

        [Key]
        public int DepotFournisseurId { get; set; }

        public int FournisseurId { get; set; }

        public string RaisonSociale { get; set; }

        [DefaultValue(1)]
        public bool Actif { get; set; }

        /// <summary>
        /// Dépôt relié à un ERP (références produits propres au dépôt).
        /// </summary>
        [DefaultValue(0)]
        public bool ActifERP { get; set; }

        /// <summary>
        /// Départements livrés, codes à deux chiffres séparés par des virgules ("75,92,93"), "99"
        /// pour la France entière.
        /// </summary>
        public string Departements { get; set; }

        public string Adresse1 { get; set; }

        public string Adresse2 { get; set; }

        public string Adresse3 { get; set; }

        public string CodePostal { get; set; }

        public string Ville { get; set; }

        public string Contact { get; set; }

        public string Email { get; set; }

        public string Tel { get; set; }

        public string Siret { get; set; }

        public string Agrements { get; set; }

        /// <summary>
        /// Code du dépôt chez Easilys, null tant qu'il n'est pas connu.
        /// </summary>
        public string IdExterneEasilys { get; set; }

        #endregion

        #region Propriétés non persistées

        /// <summary>
        /// The non-blank address lines joined by ", "; empty when there is none.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public string Adresse => string.Join(", ", new[] { Adresse1, Adresse2, Adresse3 }.Where(x => !string.IsNullOrWhiteSpace(x)));

        /// <summary>
        /// The department codes, trimmed, without empty entries (commas, semicolons and spaces
        /// separate them).
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public List<string> ListeDepartements =>
            (Departements ?? string.Empty)
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();

        #endregion

        #region Navigation (JSON ignore)

        [JsonIgnore]
        [ForeignKey("FournisseurId")]
        public virtual FournisseurAbstrait Fournisseur { get; set; }

        #endregion

        #region Méthodes

        /// <summary>
        /// Rewrites Departements as upper-case codes joined by commas without spaces, one-digit
        /// codes padded to two ("1 ; 75,75" gives "01,75"); an empty list gives "".
        /// </summary>
        public void NettoyerDepartements()
        {
            Departements = string.Join(",", ListeDepartements
                .Select(x => x.Length == 1 && char.IsDigit(x[0]) ? "0" + x : x.ToUpperInvariant())
                .Distinct());
        }

        #endregion

        #region Synchronisation

        /// <summary>
        /// INSERT lines for the depots of the given suppliers, keeping their ids (the block turns
        /// IDENTITY_INSERT on and off itself). Empty string when there is no depot.
        /// </summary>
        public static string GenererRequetesInsertion(MercuDynContexte contexte, List<int> fournisseursId)
        {
            var depots = contexte.DepotFournisseurs.AsNoTracking()
                .Where(x => fournisseursId.Contains(x.FournisseurId))
                .ToList();
            if (!depots.Any())
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.AppendLine("SET IDENTITY_INSERT DepotFournisseurs ON;");
            foreach (var d in depots)
            {
                sb.AppendLine("INSERT INTO [dbo].[DepotFournisseurs]([DepotFournisseurId],[FournisseurId],[RaisonSociale],[Actif],[ActifERP],[Departements],"
                              + "[Adresse1],[Adresse2],[Adresse3],[CodePostal],[Ville],[Contact],[Email],[Tel],[Siret],[Agrements],[IdExterneEasilys]) VALUES("
                              + d.DepotFournisseurId + "," + d.FournisseurId + "," + d.RaisonSociale.ChaineSQL() + ","
                              + d.Actif.VersBit() + "," + d.ActifERP.VersBit() + "," + d.Departements.ChaineSQL() + ","
                              + d.Adresse1.ChaineSQL() + "," + d.Adresse2.ChaineSQL() + "," + d.Adresse3.ChaineSQL() + ","
                              + d.CodePostal.ChaineSQL() + "," + d.Ville.ChaineSQL() + "," + d.Contact.ChaineSQL() + ","
                              + d.Email.ChaineSQL() + "," + d.Tel.ChaineSQL() + "," + d.Siret.ChaineSQL() + ","
                              + d.Agrements.ChaineSQL() + "," + d.IdExterneEasilys.ChaineSQL() + ");");
            }
            sb.AppendLine("SET IDENTITY_INSERT DepotFournisseurs OFF;");

            return sb.ToString();
        }

        #endregion
    }
}
