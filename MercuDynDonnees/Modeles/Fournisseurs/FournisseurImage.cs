using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Infrastructure;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Fournisseurs
{
    /// <summary>
    /// Image de fournisseurs utilisées par le logiciel pour personnaliser les éditions, et peut-être un jour le catalogue en ligne des fournisseurs
    /// Les noms des fichiers doivent être avec l'extension pour que les DLL puissent le trouver sous le dossier Image/Logo du services (via wcf)
    /// </summary>
    [DebuggerDisplay("Typeimage:{TypeImage};Fournisseur:{FournisseurId}-{Fournisseur.RaisonSociale};DerniereModif:{DerniereModif}")]
    public class FournisseurImage
    {
        /// <summary>
        /// A new image is stamped with the current local time so replication picks it up.
        /// </summary>
        public FournisseurImage()
        {
            DerniereModif = DateTimeOffset.Now;
        }

        public FournisseurImage(ETypeImage typeImage, string nomFichier, int fournisseurId) : this()
        {
            TypeImage = typeImage;
            NomFichier = nomFichier;
            FournisseurId = fournisseurId;
        }

        [Key]
        public int Id { get; set; }

        public ETypeImage TypeImage { get; set; }

        /// <summary>
        /// Doit contenir l'extension
        /// </summary>
        [Required]
        public string NomFichier { get; set; }

        [NotMapped]
        public string NomFichierHorsCache => NomFichier + "?" + DateTimeOffset.Now.ToString("yyyyMMddhhmmss");

        [ForeignKey("FournisseurId")]
        public virtual FournisseurAbstrait Fournisseur { get; set; }

        /// <summary>
        /// FK
        /// </summary>
        [Required]
        [ForeignKey("Fournisseur")]
        public int FournisseurId { get; set; }

        /// <summary>
        /// Cela permet la réplication ponctuelle des images du site central vers les sites clients (par réplication CSV)
        /// </summary>
        [Required]
        public DateTimeOffset DerniereModif { get; set; }


        /// <summary>
        /// Builds one INSERT per image of active suppliers with special products, for replication
        /// to client sites.
        /// </summary>
        public static string GenererRequetesInsertion(MercuDynContexte contexte)
        {
            var sb = new StringBuilder(5 * 1000);
            // No column list: values must match the table column order, with Id left to identity.
            // There is no space before VALUES.
            var requeteFournisseurImage = "INSERT INTO" + "[dbo]."+"[FournisseurImages]" + "VALUES(@2,@3,@4,@5);";

            // Materialising ids first keeps the image query a simple IN list.
            var fIds = contexte.Fournisseurs.OfType<Fournisseur>().AsNoTracking()
                            .Where(x => x.Actif && x.ASpeciaux)
                            .Select(x => x.FournisseurId)
                            .ToList();

            var listImages = contexte.FournisseursImages.AsNoTracking()
                            .Where(x => fIds.Contains(x.FournisseurId))
                            .ToList();

            foreach (var item in listImages)
            {
                var requeteTemp = requeteFournisseurImage.Replace("@2", ((int)item.TypeImage).ToString());
                // ChaineSQL handles quoting of the file name.
                requeteTemp = requeteTemp.Replace("@3", item.NomFichier.ChaineSQL());
                requeteTemp = requeteTemp.Replace("@4", item.FournisseurId.ToString());
                requeteTemp = requeteTemp.RemplacerParametreDate("@5", item.DerniereModif, true);
                sb.AppendLine(requeteTemp);
            }

            return sb.ToString();
        }
    }
}
