/*
 * Lets an object be marked for addition, modification or deletion through three argument-free
 * calls.
 */
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Produit;

namespace MercuDynDonnees.Interfaces
{
    public interface IObjetSynchro

    {
        void MarquerAAjouter();
        void MarquerAModifier();
        void MarquerASupprimer();
    }
}
