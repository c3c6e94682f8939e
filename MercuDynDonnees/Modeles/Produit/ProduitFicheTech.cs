using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using MercuDynDonnees.Modeles.Fournisseurs;

namespace MercuDynDonnees.Modeles.Produit
{
    /// <summary>
    /// Composite key is Reference (order 0) then FournisseurId (order 1); changes are audited
    /// through TrackChanges.
    /// </summary>
    [Table("ProduitFicheTechs"), TrackChanges]
    [DebuggerDisplay("{Reference} {FournisseurId} {Chemin} {ModifieLe}")]
    public class ProduitFicheTech : IInfoFicheTech
    {
        /// <summary>
        /// Chains to the parameterless constructor so ModifieLe and VerifieLe are initialised
        /// before the key fields are set.
        /// </summary>
        public ProduitFicheTech(int fournisseurId, string reference, string chemin) : this()
        {
            this.FournisseurId = fournisseurId;
            this.Reference = reference;
            this.Chemin = chemin;
        }

        public ProduitFicheTech()
        {
            this.ModifieLe = DateTimeOffset.Now;
            // DateTimeOffset.MinValue-like marker with zero offset meaning the sheet has never
            // been checked.
            this.VerifieLe = new DateTimeOffset(1, 1, 1, 0, 0, 0, new TimeSpan());
        }

        // Propriétés clé utilisées pour la recherche d'un ProduitFT

        /// <summary>
        /// Gets or sets the fournisseur identifier. Hierarchie = 2
        /// </summary>
        [Column(Order = 1), Key]
        public int FournisseurId { get; set; }

        /// <summary>
        /// Gets or sets the reference. Hierarchie = 1
        /// </summary>
        [Column(Order = 0), StringLength(20), Key]
        public string Reference { get; set; }

        // Propriétés utilisées pour l'enregistrement des informations sur la FT.

        /// <summary>
        /// Gets or sets the chemin.
        /// </summary>
        [Required] public string Chemin { get; set; }

        /// <summary>
        /// Gets or sets the modifie le.
        /// </summary>
        public DateTimeOffset ModifieLe { get; set; }

        /// <summary>
        /// Que le programme de vérification des FTs sur le serveur des FT a performé
        /// (Idéalement mis à jour quasiement en temps réel (FichierContole) sur les FTechs Excel)
        /// </summary>
        public DateTimeOffset VerifieLe { get; set; }

        /// <summary>
        /// Les FTs sur le serveur FT est ok
        /// (Idéalement mis à jour en temps réel (FichierContole) sur les FTechs Excel)
        /// </summary>
        public bool EstOk { get; set; }

        /// <summary>
        /// Navigation property: Obtenir l'entité Fournisseur
        /// </summary>
        public virtual Fournisseur Fournisseur { get; set; }

        /// <summary>
        /// Chemin de la FT sur le serveur web
        /// </summary>
        public string CheminWeb(string baseUrl)
        {
            // Null or empty path yields null rather than a bare base URL.
            if (string.IsNullOrEmpty(this.Chemin))
            {
                return null;
            }

            return ObtenirCheminWeb(baseUrl, this.Chemin);
        }

        /// <summary>
        /// Chemin de la FT sur le serveur web
        /// </summary>
        public static string ObtenirCheminWeb(string baseUrl, string fichier)
        {
            if (string.IsNullOrEmpty(fichier))
            {
                return null;
            }

            // Absolute http or https links are returned as is, with backslashes turned into
            // forward slashes; relative paths get the base URL prefixed, e.g. "base" and "a.pdf"
            // give "base/a.pdf".
            if (fichier.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
            {
                return fichier.Replace(@"\", @"/");
            }

            return baseUrl + "/" + fichier;
        }

        /// <summary>
        /// Resets the check state to the same values as a new instance so the next check pass picks
        /// it up again.
        /// </summary>
        public void MarquerAVerifier()
        {
            this.VerifieLe = new DateTimeOffset(1, 1, 1, 0, 0, 0, new TimeSpan());
            this.EstOk = false;
        }

        /// <summary>
        /// Gets a value indicating whether est lien externe.
        /// </summary>
        public bool EstLienExterne
        {
            // Case-sensitive, unlike ObtenirCheminWeb, and throws when Chemin is null.
            get { return this.Chemin.StartsWith("http"); }
        }

        /// <summary>
        /// Code EAN du carton
        /// </summary>
        public string CodeEanCarton { get; set; }

        /// <summary>
        /// Labels éventuels identifiés sur la FT
        /// </summary>
        public string Labels { get; set; }
    }
}
