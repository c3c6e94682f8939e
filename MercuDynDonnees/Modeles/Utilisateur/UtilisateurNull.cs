/*
 * Null object standing in for a client user where none exists, kept out of the Entity Framework
 * model by NotMapped. It reports itself as always valid, excludes every family and supplier, has
 * no establishments and no active option. Every query it supports returns a fixed value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using IxneRo.Interface;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;

namespace MercuDynDonnees.Modeles.Utilisateur
{
    [NotMapped]
    public class UtilisateurNull : IUtilisateur, IObjetUtilisateur
    {
        public int UtilisateurId { get; set; }
        public string TauxId { get; set; }
        public string RaisonSociale { get; set; }
        public string ExcluFamille { get; set; }
        public string ExcluFournisseur { get; set; }
        public DateTime DateDebut { get; set; }
        public DateTime DateFin { get; set; }
        /// <summary>
        /// Each read returns a new empty list, so NbEtablissements is always 0; assigning a list
        /// throws NotImplementedException.
        /// </summary>
        public virtual List<Etablissement> Etablissements
        {
            get { return new List<Etablissement>(); }
            set { throw new NotImplementedException(); }
        }

        public int NbEtablissements => Etablissements.Count;
        public virtual TauxDefinition Taux { get; set; }
        /// <summary>
        /// Both parsed exclusion lists throw when read, unlike the EstExclus methods, which answer
        /// without them.
        /// </summary>
        public List<int> ListeExcluFournisseur
        {
            get { throw new NotImplementedException(); }
        }

        public List<int> ListeExcluFamille
        {
            get { throw new NotImplementedException(); }
        }

        public IReadOnlyList<OptionMercudyn> Options { get; set; }
        public List<Personne> Personnes { get; set; }
        public string AncienMotDePasse { get; set; }
        public string AncienLogin { get; set; }
        public bool EstToujoursValide()
        {
            return true;
        }

        /// <summary>
        /// Every exclusion test returns true, so anything filtered through this user is treated as
        /// excluded.
        /// </summary>
        public bool EstExclus(Famille f)
        {
            return true;
        }

        public bool EstExclus(FournisseurAbstrait f)
        {
            return true;
        }

        public bool FamilleEstExclue(int familleId)
        {
            return true;
        }
        /// <summary>
        /// All option flags are fixed at false, whatever Options holds.
        /// </summary>
        public bool AHodis => false;
        public bool AHorsMarche => false;
        public bool AFournisseursLocaux => false;
        public bool AProduitGeneriqueUniquement => false;
        public bool ASousCompteSelections => false;
        public bool AOPtionValidationCmd => false;
        public bool AOPtionCommandesAutruiInvisibles => false;
        public bool AVerrouillageApresEnvoiCommande => false;
    }
}
