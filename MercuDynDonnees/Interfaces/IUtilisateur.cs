/*
 * Describes a customer account by extending IxneRo's IObjetUtilisateur. It adds a rate, validity
 * dates, establishments, exclusions, contacts and option flags.
 */
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Modeles.Familles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using IxneRo.Interface;

namespace MercuDynDonnees.Interfaces

{
    public interface IUtilisateur : IObjetUtilisateur
    {
        [DisplayName("Merc.")]
        string TauxId { get; set; }

        [DisplayName("Raison sociale")]
        string RaisonSociale { get; set; }
        /// <summary>
        /// Exclusions appear twice: as strings here and as int lists in ListeExcluFournisseur and
        /// ListeExcluFamille below.
        /// </summary>
        string ExcluFamille { get; set; }
        string ExcluFournisseur { get; set; }

        System.DateTime DateDebut { get; set; }
        System.DateTime DateFin { get; set; }

        List<Modeles.Utilisateur.Etablissement> Etablissements { get; set; }
        /// <summary>
        /// NbEtablissements, the exclusion lists and the A-prefixed flags have no setter in this
        /// interface, so callers can only read them.
        /// </summary>
        int NbEtablissements { get; }
        TauxDefinition Taux { get; set; }
        /// <summary>
        /// EstExclus has two overloads, one testing a Famille and one a FournisseurAbstrait.
        /// FamilleEstExclue tests by family id alone.
        /// </summary>
        bool EstExclus(Famille f);
        bool FamilleEstExclue(int familleId);
        bool EstExclus(FournisseurAbstrait f);
        List<int> ListeExcluFournisseur { get; }
        List<int> ListeExcluFamille { get; }
        List<Personne> Personnes { get; set; }
        IReadOnlyList<OptionMercudyn> Options { get; set; }
        string AncienMotDePasse { get; set; }
        string AncienLogin { get; set; }
        bool AHodis { get; }
        bool AHorsMarche { get; }
        bool AFournisseursLocaux { get; }
        bool AProduitGeneriqueUniquement { get; }
        bool ASousCompteSelections { get; }
        bool AOPtionValidationCmd { get; }
        bool AOPtionCommandesAutruiInvisibles { get; }
        bool AVerrouillageApresEnvoiCommande { get; }

        /// <summary>
        /// Calcul si un client sur le site de mercuriale est encore toujours valide. 
        /// </summary>
        bool EstToujoursValide();


        
    }
}
