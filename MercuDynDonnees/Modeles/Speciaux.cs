using System;
using System.Collections.Generic;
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
    /// Document spécial (offre, catalogue, vidéo) d'un fournisseur, rangé par section, affiché
    /// aux utilisateurs des mercuriales (taux) auxquelles il est affecté.
    /// </summary>
    [Table("Speciaux")]
    [DebuggerDisplay("{SpeciauxId} {Nom} Fournisseur:{FournisseurId} {DateDebut} {DateFin}")]
    public class Speciaux
    {
        public Speciaux()
        {
        }

        public Speciaux(string nom, int fournisseurId) : this()
        {
            Nom = nom;
            FournisseurId = fournisseurId;
        }

        [Key]
        public int SpeciauxId { get; set; }

        /// <summary>
        /// Nom du document (nom de fichier, préfixé par la raison sociale du fournisseur à
        /// l'enregistrement)
        /// </summary>
        [Required]
        public string Nom { get; set; }

        /// <summary>
        /// FK
        /// </summary>
        [Required]
        [ForeignKey("Fournisseur")]
        public int FournisseurId { get; set; }

        [JsonIgnore]
        [ForeignKey("FournisseurId")]
        public virtual FournisseurAbstrait Fournisseur { get; set; }

        /// <summary>
        /// Début de diffusion (colonne "date")
        /// </summary>
        public DateTime DateDebut { get; set; }

        /// <summary>
        /// Fin de diffusion (colonne "date")
        /// </summary>
        public DateTime DateFin { get; set; }

        /// <summary>
        /// Le document attend une modération avant d'être visible des consommateurs
        /// </summary>
        public bool AModerer { get; set; }

        public string Commentaire { get; set; }

        /// <summary>
        /// Lien de la vidéo, pour un document vidéo
        /// </summary>
        public string LienVideo { get; set; }

        /// <summary>
        /// Section du fournisseur où le document est rangé
        /// </summary>
        public string Section { get; set; }

        public DateTimeOffset DateCreation { get; set; }

        public DateTimeOffset DateDerniereModif { get; set; }

        /// <summary>
        /// Nombre de consultations du document
        /// </summary>
        public int NombreDeVues { get; set; }

        /// <summary>
        /// Les mercuriales (taux) auxquelles le document est affecté
        /// </summary>
        [JsonIgnore]
        public virtual List<SpeciauxMercuriale> MercurialesAffectees { get; set; }

        private string GenererRequeteInsertion()
        {
            return "INSERT INTO [dbo].[Speciaux]([SpeciauxId],[Nom],[FournisseurId],[DateDebut],[DateFin],[AModerer],[Commentaire],[LienVideo],[Section],[DateCreation],[DateDerniereModif],[NombreDeVues]) VALUES ("
                   + SpeciauxId + ","
                   + Nom.ChaineSQL() + ","
                   + FournisseurId + ","
                   + ExtensionsSynchro.ValeurFormateePour(DateDebut, false) + ","
                   + ExtensionsSynchro.ValeurFormateePour(DateFin, false) + ","
                   + AModerer.VersBit() + ","
                   + Commentaire.ChaineSQL() + ","
                   + LienVideo.ChaineSQL() + ","
                   + Section.ChaineSQL() + ","
                   + ExtensionsSynchro.ValeurFormateePour(DateCreation, true) + ","
                   + ExtensionsSynchro.ValeurFormateePour(DateDerniereModif, true) + ","
                   + NombreDeVues + ");";
        }

        /// <summary>
        /// One INSERT per document of the active suppliers that have special documents (the
        /// suppliers whose images FournisseurImage exports), keeping SpeciauxId: the caller wraps
        /// the script in IDENTITY_INSERT.
        /// </summary>
        public static string GenererRequetesInsertion(MercuDynContexte contexte)
        {
            var sb = new StringBuilder();

            foreach (var speciaux in ObtenirSpeciauxASynchroniser(contexte))
            {
                sb.AppendLine(speciaux.GenererRequeteInsertion());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Documents of the active suppliers that have special documents.
        /// </summary>
        internal static List<Speciaux> ObtenirSpeciauxASynchroniser(MercuDynContexte contexte)
        {
            var fIds = contexte.Fournisseurs.OfType<Fournisseur>().AsNoTracking()
                            .Where(x => x.Actif && x.ASpeciaux)
                            .Select(x => x.FournisseurId)
                            .ToList();

            return contexte.Speciaux.AsNoTracking()
                            .Where(x => fIds.Contains(x.FournisseurId))
                            .ToList();
        }
    }
}
