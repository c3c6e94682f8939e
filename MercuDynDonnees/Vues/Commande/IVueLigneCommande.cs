/*
 * Combines ILigneCommande with IAvecIndice for order-line views, and redeclares
 * ChampSupplementaire1 as a String with the new modifier.
 */
using IxneRo.Interface;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Vues.Mercuriale;
using System;

namespace MercuDynDonnees.Vues.Commande
{
    public interface IVueLigneCommande : ILigneCommande, IAvecIndice
    {
        #region Interface
        new String ChampSupplementaire1 { get; set; }

        #endregion
    }
}
