using System;
using System.Diagnostics;
using MercuDynDonnees.Modeles.Fournisseurs;

namespace MercuDynDonnees.Vues
{
    /// <summary>
    /// A special document (offer, catalogue, video) of a supplier as the consumers see it; mapped
    /// from <see cref="Modeles.Speciaux"/> by AutoMapper (Infrastructure/MappingProfile).
    /// </summary>
    [DebuggerDisplay("{SpeciauxId} {Nom} Fournisseur:{FournisseurId} {Section}")]
    public class VueSpeciaux
    {
        /// <summary>
        /// A document whose diffusion started less than this many days ago is shown as new.
        /// </summary>
        public const int NbJoursNouveaute = 7;

        public int SpeciauxId { get; set; }

        /// <summary> Nom du document, qui est aussi son nom de fichier sous l'adresse des spéciaux </summary>
        public string Nom { get; set; }

        public int FournisseurId { get; set; }

        public FournisseurAbstrait Fournisseur { get; set; }

        /// <summary> Section du fournisseur où le document est rangé </summary>
        public string Section { get; set; }

        /// <summary> Lien de la vidéo, pour un document vidéo </summary>
        public string LienVideo { get; set; }

        /// <summary> Début de diffusion </summary>
        public DateTime DateDebut { get; set; }

        /// <summary> Le document est une vidéo (il a un lien vidéo) </summary>
        public bool Video => !string.IsNullOrWhiteSpace(LienVideo);

        /// <summary> Diffusé depuis moins de <see cref="NbJoursNouveaute"/> jours </summary>
        public bool EstNouveau => DateDebut >= DateTime.Today.AddDays(-NbJoursNouveaute);

        /// <summary>
        /// Web address of the document file: the documents' base address followed by its name.
        /// </summary>
        public string ObtenirChemin(string urlSpeciaux)
        {
            return (urlSpeciaux ?? string.Empty).TrimEnd('/') + "/" + Nom;
        }
    }
}
