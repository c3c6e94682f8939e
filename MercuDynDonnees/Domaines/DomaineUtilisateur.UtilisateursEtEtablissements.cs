/*
 * Manages user accounts and their establishments through the Entity Framework context ContexteDb.
 * It reads, counts, updates and deletes users, and creates, assigns, updates and deletes
 * establishments. Most public methods first require EstAutorisePourAdminOuProprietaire or
 * IdentiteService.PeutGererUserSurMercu and throw UnauthorizedAccessException otherwise; the two
 * count methods and the assignment helpers check nothing. The link between a user and an
 * establishment is an EtablissementParUtilisateurs row, added by AffecterEtablissementAUtilisateur
 * and removed by DesaffecterEtablissement or SupprimerAffectationEtablissement. Deletions mostly
 * use the batch Delete() extension, which runs directly in the database rather than waiting for
 * SaveChanges.
 */
using IxneRo.Exceptions.Metier;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Data;
using EntityFramework.Extensions;
using System.Data.Entity.Infrastructure;
using IxneRo.Interface;
using System.Runtime.Caching;
using MercuDynDonnees.Modeles.Utilisateur;
using System.Collections;

namespace MercuDynDonnees.Domaines
{
    public partial class DomaineUtilisateur : Domaine
    {
        #region UserFournisseurTiers

        /// <summary>
        /// Access is granted to an admin or the owner, or to anyone allowed to manage users on the
        /// platform.
        /// </summary>
        public void MettreAJourUtilisateurFournisseur(UtilisateurFournisseur user)
        {

            if (!EstAutorisePourAdminOuProprietaire(user) && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            // A zero key is what an unsaved entity holds, so it is refused before anything is
            // attached.
            if (user.UtilisateurId == 0)
            {
                throw new InvalidOperationException("UtilisateurId ne doit pas être égal a 0");
            }

            ContexteDb.UtilisateursFournisseurs.Attach(user);
            // Marking the attached object Modified makes EF update every mapped column, so any
            // property left unset on the incoming object overwrites the stored value.
            ContexteDb.Entry(user).State = System.Data.Entity.EntityState.Modified;
            ContexteDb.SaveChanges();
        }

        #endregion



        #region Gestion de l'utilisateur

        /// <summary>
        /// Returns a deferred query that runs only when the caller enumerates it, so it depends on
        /// ContexteDb still being alive. The flags combine: (true, true, true) yields users with
        /// establishments loaded, untracked, and active today.
        /// </summary>
        public IEnumerable<Modeles.Utilisateur.Utilisateur> ObtenirListeUtilisateurs(bool avecEtablissement, bool lectureSeule, bool actifSeulement)
        {
            if (!IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            IQueryable<Modeles.Utilisateur.Utilisateur> query = ContexteDb.Utilisateurs.AsQueryable();

            if (avecEtablissement)
            {
                query = query.Include(x => x.Etablissements);
            }
            if (lectureSeule)
            {
                query = query.AsNoTracking();
            }
            if (actifSeulement)
            {
                // Both bounds are inclusive: a user whose DateDebut or DateFin is today's date at
                // midnight still counts as active.
                DateTime DateDuJour = DateTimeOffset.Now.Date;

                query = query.Where(x => x.DateDebut <= DateDuJour && DateDuJour <= x.DateFin);
            }

            return query;
        }

        /// <summary>
        /// Obtenir le compte des utilisateurs, avec la possibilité de ne compter que les actifs
        /// </summary>
        public int ObtenirCompteUtilisateurs(bool actifSeulement)
        {
            IQueryable<Modeles.Utilisateur.Utilisateur> query = ContexteDb.Utilisateurs.AsQueryable();
            if (actifSeulement)
            {
                DateTime dateDuJour = DateTimeOffset.Now.Date;
                query = query.Where(x => x.DateDebut <= dateDuJour && dateDuJour <= x.DateFin);
            }
            return query.Count();
        }

        /// <summary>
        /// Obtenir le compte des utilisateurs fournisseurs, avec la possibilité de ne compter que les actifs
        /// </summary>
        public int ObtenirCompteUtilisateursFournisseurs(bool actifSeulement)
        {
            var query = ContexteDb.UtilisateursFournisseurs.AsQueryable();
            if (actifSeulement)
            {
                DateTime dateDuJour = DateTimeOffset.Now.Date;
                query = query.Where(x => x.DateDebut <= dateDuJour && dateDuJour <= x.DateFin);
            }
            return query.Count();
        }

        // A NE PAS UTILISER DIRECT
        /// <summary>
        /// Suppression définitive d'un user
        /// </summary>
        public void SupprimerUtilisateur(int userId)
        {
            if (!IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }
            // Each establishment's orders are deleted first because SupprimerEtablissement throws
            // NonSupprimableException while any order still references it.
            foreach (var etab in ObtenirUtilisateurComplet(userId, true).Etablissements)
            {
                // ToList loads the orders before the loop, so rows are not removed while a
                // database query is still being enumerated.
                var commandes = ContexteDb.Commandes.Where(x => x.EtablissementId == etab.EtablissementId).ToList();
                foreach (var commande in commandes)
                {
                    CommandeRep.SupprimerCommande(commande, false);
                }
                SupprimerEtablissement(etab.EtablissementId);
            }

            ContexteDb.UtilisateurSelections.Where(x => x.UtilisateurId == userId).Delete();
            ContexteDb.PersonneAffectations.Where(x => x.UtilisateurId == userId).Delete();

            // Client products are loaded untracked only for their ids, so their Tarifs and
            // ProduitGammes rows can be removed before the products themselves.
            var monProduit = ContexteDb.Produits.OfType<Modeles.Produit.ProduitClient>().AsNoTracking().Where(x => x.UtilisateurId == userId).ToList();
            foreach (var produit in monProduit)
            {
                ContexteDb.Tarifs.Where(x => x.ProduitId == produit.Id).Delete();
                ContexteDb.ProduitGammes.Where(x => x.ProduitId == produit.Id).Delete();

            }
            ContexteDb.Produits.OfType<Modeles.Produit.ProduitClient>().Where(x => x.UtilisateurId == userId).Delete();

            // Local products have only their Tarifs removed before the products are deleted.
            var monProduit3 = ContexteDb.Produits.OfType<Modeles.Produit.ProduitLocal>().Where(x => x.UtilisateurId == userId).AsNoTracking().ToList();
            foreach (var produit in monProduit3)
            {
                ContexteDb.Tarifs.Where(x => x.ProduitId == produit.Id).Delete();
            }
            ContexteDb.Produits.OfType<Modeles.Produit.ProduitLocal>().Where(x => x.UtilisateurId == userId).Delete();



            ContexteDb.TiersFournisseurs.Where(x => x.UtilisateurId == userId).Delete();
            ContexteDb.TiersProduits.Where(x => x.UtilisateurId == userId).Delete();

            // The user's remaining establishment links are removed before the user row itself.
            ContexteDb.EtablissementParUtilisateurs.Where(e => e.UtilisateurId == userId).Delete();

            ContexteDb.Utilisateurs.Where(x => x.UtilisateurId == userId).Delete();



            // The identity is removed only after the database rows are gone. The final SaveChanges
            // then pushes any changes still held in the context.
            IdentiteService.SupprimerIdentite(userId);
            ContexteDb.SaveChanges();
        }

        #endregion
        #region Gestion des établissements


        /// <summary>
        /// Création d'un établissement pour le user spécifié
        /// </summary>
        public int CreerEtablissement(Modeles.Utilisateur.Etablissement etablissement, int userId)
        {
            // First throws InvalidOperationException when no user has this id. The untracked user
            // is used only for its id and for the supplier data update.
            var user = ContexteDb.Utilisateurs.AsNoTracking().First(x => x.UtilisateurId == userId);
            return CreerEtablissement(etablissement, user);
        }

        public int CreerEtablissement(Modeles.Utilisateur.Etablissement etablissement, Modeles.Utilisateur.Utilisateur user)
        {
            // The owner is set before the authorization check, so the check is made against this
            // user.
            etablissement.UtilisateurId = user.UtilisateurId;
            if (!EstAutorisePourAdminOuProprietaire(etablissement) && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            ContexteDb.Etablissements.Add(etablissement);
            // Saving here fills the generated EtablissementId, which the link row and the return
            // value need.
            ContexteDb.SaveChanges();
            int etaId = etablissement.EtablissementId;

            MiseAjourDonnéesLiesFournisseurs(user, etablissement);

            AffecterEtablissementAUtilisateur(etaId, user.UtilisateurId);


            // Interpolating a bool gives "True" or "False", so for user 42 the keys removed are
            // "42-True" and "42-False". Clearing both makes later reads rebuild them.
            MemoryCache.Default.Remove($"{user.UtilisateurId}-{true}");
            MemoryCache.Default.Remove($"{user.UtilisateurId}-{false}");

            return etaId;
        }

        /// <summary>
        /// Does nothing and returns false if the link already exists, so calling it twice adds no
        /// duplicate row. It saves on its own.
        /// </summary>
        public bool AffecterEtablissementAUtilisateur(int ide, int utilisateurId)
        {
            var etablissementParUtilisateur = ContexteDb.EtablissementParUtilisateurs.AsNoTracking()
                .FirstOrDefault(x => x.EtablissementId == ide && x.UtilisateurId == utilisateurId);
            if (etablissementParUtilisateur != null)
            {
                return false;
            }

            etablissementParUtilisateur = new EtablissementParUtilisateur(ide, utilisateurId);
            ContexteDb.EtablissementParUtilisateurs.Add(etablissementParUtilisateur);
            ContexteDb.SaveChanges();
            return true;

        }

        /// <summary>
        /// Retire l'affectation de l'établissement pour le user
        /// </summary>
        public bool DesaffecterEtablissement(int etablissementId, int utilisateurId)
        {
            // The query is tracked because Remove needs an entity the context tracks. It returns
            // false when there is no link.
            var entity = ContexteDb.EtablissementParUtilisateurs.FirstOrDefault(x => x.EtablissementId == etablissementId && x.UtilisateurId == utilisateurId);
            if (entity != null)
            {
                ContexteDb.EtablissementParUtilisateurs.Remove(entity);
                ContexteDb.SaveChanges();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Suppression CASCADE d'un établissement: supprimer toutes les dépendances d'abord
        /// </summary>
        public void SupprimerEtablissement(int etaId)
        {
            // Single throws if no establishment, or more than one, has this id.
            var var = ContexteDb.Etablissements.Single(x => x.EtablissementId == etaId);
            if (!EstAutorisePourAdminOuProprietaire(var) && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            // Orders are never deleted here. The caller must remove them first, as
            // SupprimerUtilisateur does.
            if (ContexteDb.Commandes.Any(x => x.EtablissementId == etaId))
            {
                throw new NonSupprimableException("Cet établissement est utilisé dans des commandes");
            }

            ContexteDb.EtablissementChoixFournisseurs.Where(x => x.EtablissementId == etaId).Delete();
            ContexteDb.EtablissementInfoFournisseurs.Where(x => x.EtablissementId == etaId).Delete();
            ContexteDb.FournisseursLocauxAffectes.Where(x => x.EtablissementId == etaId).Delete();

            // These lines are filtered through their parent inventory, so they must be deleted
            // while the Inventaires rows still exist.
            ContexteDb.InventaireLignes.Where(x => x.Inventaire.EtablissementId == etaId).Delete();
            ContexteDb.Inventaires.Where(x => x.EtablissementId == etaId).Delete();

            ContexteDb.EtablissementParUtilisateurs.Where(e => e.EtablissementId == etaId).Delete();

            // No SaveChanges is needed, because each batch Delete has already run in the database.
            ContexteDb.Etablissements.Where(e => e.EtablissementId == etaId).Delete();

        }

        /// <summary>
        /// Obtenir la liste des établissements associés
        /// </summary>
        public IQueryable<Modeles.Utilisateur.Etablissement> ObtenirListeEtablissements(int userId, bool actifUniquement)
        {
            if (!EstAutorisePourAdminOuProprietaire(userId) && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            // Access is checked on the user id alone, then the lookup is handed to UtilisateurRep.
            return UtilisateurRep.ObtenirEtablissementsPour(userId, actifUniquement);
        }

        /// <summary>
        /// Obenir TOUS les établissements
        /// </summary>
        public IQueryable<Modeles.Utilisateur.Etablissement> ObtenirTousEtablissements()
        {
            if (!IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            // Unfiltered and deferred: every establishment, whoever owns it.
            return ContexteDb.Etablissements.AsQueryable();
        }

        /// <summary>
        /// Mettre à jour un établissement avec suivi du changement de département
        /// </summary>
        public void MettreAJourEtablissement(Modeles.Utilisateur.Etablissement etablissement)
        {
            // Set only when both the department prefix and DepartementReference change. It
            // triggers the supplier data reset after saving.
            var doitReagerChangementDepartement = false;

            if (!EstAutoriseSiAffecte(etablissement.UtilisateurId, etablissement.EtablissementId)
                && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            // A true result means validation failed, and the message comes from
            // ErreurValidationMetier.
            if (etablissement.EffectuerValidationMetier(false))
            {
                throw new ErreurMetierException(etablissement.ErreurValidationMetier);
            }

            etablissement.Formater();
            var entite = ContexteDb.Etablissements.Include(x => x.Utilisateur).First(x => x.EtablissementId == etablissement.EtablissementId);

            // The department is taken from the first two characters of the postal code, so 75001
            // against 92100 compares "75" with "92". Any establishment with orders rejects such a
            // change, whatever DepartementReference holds.
            if (entite.CodePostal.Substring(0, 2) != etablissement.CodePostal.Substring(0, 2))
            {
                doitReagerChangementDepartement = !(entite.DepartementReference == etablissement.DepartementReference);
                if (ContexteDb.Commandes.Any(x => x.EtablissementId == etablissement.EtablissementId))
                {
                    throw new ErreurMetierException("On ne peut pas modifier le code postal d'un établissement avec des commandes");
                }
            }

            // The stored owner is kept before CopierDe overwrites it, so the old link can still be
            // found.
            var userId = entite.UtilisateurId;

            entite.CopierDe(etablissement);

            // An owner of -1 means no reassignment. Otherwise the link moves from the old owner to
            // the new one, and each helper saves on its own.
            if (entite.UtilisateurId != -1 && entite.UtilisateurId != userId)
            {
                SupprimerAffectationEtablissement(entite.EtablissementId, userId);
                AffecterEtablissementAUtilisateur(entite.EtablissementId, entite.UtilisateurId);
            }

            ContexteDb.SaveChanges();

            // Supplier choices and info for the old department are wiped after the save, then
            // rebuilt from the user loaded by Include.
            if (doitReagerChangementDepartement)
            {
                ContexteDb.EtablissementChoixFournisseurs.Where(x => x.EtablissementId == entite.EtablissementId).Delete();
                ContexteDb.EtablissementInfoFournisseurs.Where(x => x.EtablissementId == entite.EtablissementId).Delete();
                MiseAjourDonnéesLiesFournisseurs(entite.Utilisateur, entite);

            }
        }

        /// <summary>
        /// Removes the link through a tracked entity and saves only when a link was found.
        /// Otherwise it does nothing.
        /// </summary>
        private void SupprimerAffectationEtablissement(int etabId, int userId)
        {
            var affect = ContexteDb.EtablissementParUtilisateurs
                .FirstOrDefault(x => x.EtablissementId == etabId && x.UtilisateurId == userId);
            if (affect != null)
            {
                ContexteDb.EtablissementParUtilisateurs.Remove(affect);
                ContexteDb.SaveChanges();
            }
        }

        #endregion
    }
}
