using IxneRo.Interface;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using System;
using System.Collections.Generic;

namespace MercuDynDonnees.Interfaces
{
    /// <summary>
    /// Supplier-side user account: identity, validity period and the suppliers it manages.
    /// </summary>
    public interface IUtilisateurFournisseur : IObjetUtilisateur
    {
        string Nom { get; set; }
        string Prenom { get; set; }
        string Fonction { get; set; }
        System.DateTime DateDebut { get; set; }
        System.DateTime DateFin { get; set; }

        /// <summary>
        /// les fournisseurs géré par le fournisseurs
        /// </summary>

        List<FournisseurGerePar> AssociationFournisseurs { get; set; }
        /// <summary>
        /// les fournisseurs géré par le fournisseurs
        /// </summary>
        List<FournisseurAbstrait> Fournisseurs { get; set; }   
        string Telephone { get; set; }
        string Telephone2 { get; set; }
        ECivilite Civilite { get; set; }
        /// <summary>
        /// Calcul si un client sur le site de mercuriale est encore toujours valide. 
        /// </summary>
        bool EstToujoursValide();
        /// <summary>
        /// Settable flag kept alongside the supplier associations.
        /// </summary>
        bool ListeAffilies { get; set; }

    }
}
