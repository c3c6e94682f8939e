using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Linq.Expressions;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Vues.Inventaire;
using MercuDynDonnees.Vues.Utilisateur;
using MercuDynDonnees.Modeles.Inventaire;
using MercuDynDonnees.Modeles.Commande;
using Produit = MercuDynDonnees.Modeles.Produit.Produit;
using TypeFournisseur = MercuDynDonnees.Modeles.Enums.TypeFournisseur;
using System.Data.Entity.Core.Common.CommandTrees.ExpressionBuilder;

namespace MercuDynDonnees.Domaines
{
    public partial class DomaineUtilisateur: Domaine
       
    {
        /// <summary>
        /// Retourne la liste des familles non exclues de l'utilisateur courant
        /// </summary>
        /// <param name="utilisateurCourant">Utilisateur courant</param>
        /// <returns>Liste familles</returns>
        public IList<Famille> ObtenirFamillesNonExclues(Utilisateur utilisateurCourant)
        {
            // Test sécurité
            if (!EstAutorisePourAdminOuProprietaire(utilisateurCourant.UtilisateurId))
            {
                throw new UnauthorizedAccessException();
            }

            // Exclusion is decided in memory for each active family, so every active family is
            // loaded from the database.
            IOrderedQueryable<Famille> familles = ContexteDb.Familles.Where(x => x.Actif).OrderBy(x=>x.Nom);
            List<Famille> listeFamillesPourUtilisateur = new List<Famille>();
            foreach (Famille famille in familles)
            {
                if (!utilisateurCourant.EstExclus(famille))
                {
                    listeFamillesPourUtilisateur.Add(famille);
                }
            }
            return listeFamillesPourUtilisateur;
        }

        /// <summary>
        /// Retourne la liste des familles non exclues et ayant des fournisseurs actifs de l'utilisateur courant pour l'établissement
        /// </summary>
        /// <param name="utilisateurCourant">Utilisateur courant</param>
        /// <param name="etabId">Identifiant de l'établissement</param>
        /// <returns>Liste familles</returns>
        public IList<Famille> ObtenirFamillesPourEtab(Utilisateur utilisateurCourant, int etabId)
        {
            // Test sécurité
            if (!EstAutoriseSiAffecte(utilisateurCourant.UtilisateurId, etabId) && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            IOrderedQueryable<Famille> familles = ContexteDb.Familles.Where(x => x.Actif).OrderBy(x => x.Nom);
            List<Famille> listeFamillesPourUtilisateur = new List<Famille>();
            // Loaded once before the loop so the family list does not trigger a query per family.
            List<VueChoixFournisseurParFamille> listeChoixParFamille = ObtenirChoixFournisseurs(etabId, utilisateurCourant);
            foreach (Famille famille in familles)
            {
                if (!utilisateurCourant.EstExclus(famille))
                {
                    // A family is kept only if the establishment has at least one active supplier
                    // choice for it. That call may insert missing settings rows as a side effect.
                    if (listeChoixParFamille.Any(x => x.FamilleId == famille.FamilleId && x.ChoixFournisseurs.Any(y => y.Actif)))
                    {
                        listeFamillesPourUtilisateur.Add(famille);
                    }
                }
            }
            return listeFamillesPourUtilisateur;
        }
        
        /// <summary>
        /// Permet de Retourner la liste des familles non exclues et ayant des fournisseurs actifs de l'utilisateur courant et leurs gammes pour l'établissement
        /// </summary>
        /// <param name="utilisateurCourant">Utilisateur courant</param>
        /// <param name="etabId">Identifiant de l'établissement</param>
        /// <returns>Liste familles</returns>
        public IList<FamilleOuGamme> ObtenirFamillesEtGammesPourEtab(Utilisateur utilisateurCourant, int etabId)
        {
            // Test sécurité
            if (!EstAutoriseSiAffecte(utilisateurCourant.UtilisateurId, etabId) && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            // The argument true is passed through to ProduitRep unchanged. The result is sorted by
            // name, so families and ranges come back mixed in alphabetical order.
            var famillesEtGammes = ProduitRep.ObtenirFamillesEtGammes(true).OrderBy(x => x.Nom);
            List<FamilleOuGamme> listeFamillesPourUtilisateur = new List<FamilleOuGamme>();
            List<VueChoixFournisseurParFamille> listeChoixParFamille = ObtenirChoixFournisseurs(etabId, utilisateurCourant);
            foreach (FamilleOuGamme famille in famillesEtGammes)
            {
                bool ajouterFamilleDansLstFamillePourUtilisateur = true;
                if(!famille.EstGamme)
                {
                    // Only families go through the exclusion and active-supplier filters. Ranges
                    // (EstGamme) are always kept, whether or not their family was kept.
                    ajouterFamilleDansLstFamillePourUtilisateur = !utilisateurCourant.FamilleEstExclue(famille.Id);
                    if (ajouterFamilleDansLstFamillePourUtilisateur)
                    {
                        // The family is kept only if at least one delivering supplier is active
                        // for it in this establishment.
                        ajouterFamilleDansLstFamillePourUtilisateur = listeChoixParFamille.Any(x => x.FamilleId == famille.Id
                                                                                                    && x.ChoixFournisseurs.Any(y => y.Actif));
                    }
                }
                if (ajouterFamilleDansLstFamillePourUtilisateur)
                {
                    listeFamillesPourUtilisateur.Add(famille);
                }
            }
            return listeFamillesPourUtilisateur;
        }

        /// <summary>
        /// Retourne la liste des familles d'un inventaire
        /// </summary>
        /// <param name="vi">Vue de l'inventaire</param>
        /// <returns>Liste familles</returns>
        public IList<Famille> ObtenirFamillesPourVueInventaire(VueInventaire vi)
        {
            List<Famille> listeFamillesPourInventaire = new List<Famille>();
            Inventaire inventaire = ObtenirInventaire(vi.Id);
            if (inventaire?.Lignes != null)
            {
                if (inventaire.Lignes.Count > 0)
                {
                    foreach (var il in inventaire.Lignes)
                    {
                        // One database query per line. Lines without a Produit throw here, since
                        // il.Produit is read with no null check.
                        Famille fInv = ContexteDb.Familles.SingleOrDefault(f => f.FamilleId == il.Produit.FamilleId);
                        if (fInv != null)
                        {
                            // Keeps each family once, in the order it first appears among the
                            // inventory lines.
                            if (listeFamillesPourInventaire.Count == 0 || listeFamillesPourInventaire.SingleOrDefault(f => f.FamilleId == fInv.FamilleId) == null)
                            {         
                                listeFamillesPourInventaire.Add(fInv);
                            }
                        }
                    }
                }
            }
            return listeFamillesPourInventaire;
        }

        /// <summary>
        /// Retourne la liste ChoixFournisseurParFamille en fonction de l'User et l'établissement
        /// </summary>
        /// <param name="etablissementId">etablissement</param>
        /// <param name="user">Utilisateur courant</param>
        /// <returns>Liste des VueChoixFournisseurParFamille</returns>
        public List<VueChoixFournisseurParFamille> ObtenirChoixFournisseurs(int etablissementId, Utilisateur user)
        {
            // This check accepts EstAdminSurMercu as well as PeutGererUserSurMercu, which the
            // callers accept.
            if (!EstAutoriseSiAffecte(user.UtilisateurId, etablissementId) && !IdentiteService.EstAdminSurMercu && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            // Ids of the suppliers of type Standard or Local that deliver this establishment for
            // the user. Any choice whose supplier is not in this list is dropped later.
            List<int> fournisseursLivrants = FournisseurRep.ListeFournisseursLivrantEtablissement(etablissementId, user, TypeFournisseur.Standard | TypeFournisseur.Local, true)
                .Select(x => x.FournisseurId).ToList();

            // One view per active family, ordered by name, listing every supplier linked to the
            // family. Actif and the supplier name are filled in afterwards from the establishment
            // settings.
            List<VueChoixFournisseurParFamille> vueChoixFournisseurParFamilles =
                ContexteDb.Familles.Include(x => x.Fournisseurs).Where(x => x.Actif).OrderBy(x => x.Nom)
                    .Select(x => new VueChoixFournisseurParFamille
                    {
                        FamilleNom = x.Nom,
                        FamilleId = x.FamilleId,
                        ChoixFournisseurs =
                            x.Fournisseurs.Select(y => new VueChoixFournisseur
                                {
                                    FournisseurId = y.FournisseurId,
                                    FamilleId = y.FamilleId,
                                    EtablissementId = etablissementId
                                })
                                .ToList()
                    })
                    .ToList();
            
            // On retire les familles exclues
            vueChoixFournisseurParFamilles.RemoveAll(x=>user.ListeExcluFamille.Contains(x.FamilleId));
            
            // On parcourt les Infos des fournisseurs pour réaliser le ménage dans les familles (3 cas) :
            // 1 - Info défini avec actif = false => On laisse le fournisseur exclu ou désactivé
            // 2 - Info défini avec actif = true => On inclus le fournisseur
            // 3 - Info non défini dans la table de l'établissement => on l'inclus active à false
            List<EtablissementChoixFournisseur> etablissementChoixFournisseurs = ContexteDb.EtablissementChoixFournisseurs
                .Include(x => x.Fournisseur).Where(x => x.EtablissementId == etablissementId).ToList();

            foreach (VueChoixFournisseurParFamille famille in vueChoixFournisseurParFamilles)
            {
                foreach (VueChoixFournisseur choix in famille.ChoixFournisseurs)
                {
                    // Back-reference from each choice to its family view, set before any filtering
                    // so removed choices carry it too.
                    choix.Famille = famille;

                    // Only delivering suppliers get an Actif value and a name. The others keep
                    // FournisseurNom empty and are removed below.
                    if (fournisseursLivrants.Contains(choix.FournisseurId))
                    {
                        // SingleOrDefault throws if the establishment holds two rows for the same
                        // family and supplier, so that pair must stay unique.
                        var data = etablissementChoixFournisseurs.SingleOrDefault(x =>
                                           x.FamilleId == famille.FamilleId && x.FournisseurId == choix.FournisseurId);
                        if (data == null)
                        {
                            // First read for this establishment, family and supplier: a row is
                            // created and saved at once, so this read method writes to the
                            // database. Saving inside the loop means each missing pair costs one
                            // round trip.
                            data = new EtablissementChoixFournisseur(etablissementId, choix.FournisseurId, famille.FamilleId);
                            ContexteDb.EtablissementChoixFournisseurs.Add(data);
                            ContexteDb.SaveChanges();
                        }

                        choix.Actif = data.Actif;
                        // The Fournisseur navigation is null for a row that was just created,
                        // because only its ids were set. The name is then read separately.
                        if (data.Fournisseur == null)
                        {
                            choix.FournisseurNom = ContexteDb.Fournisseurs.SingleOrDefault(x => x.FournisseurId == data.FournisseurId)?.RaisonSociale;
                        }
                        else
                        {
                            choix.FournisseurNom = data.Fournisseur.RaisonSociale;
                        }
                    }
                }

                // Suppliers that do not deliver to the establishment never get a name, so this
                // drops them; it also drops delivering suppliers whose name lookup returned null
                // or empty. A family can end up with an empty list, which makes
                // ObtenirFamillesPourEtab and ObtenirFamillesEtGammesPourEtab leave it out.
                famille.ChoixFournisseurs.RemoveAll(x => string.IsNullOrEmpty(x.FournisseurNom));
            }

            return vueChoixFournisseurParFamilles;
        }


        /// <summary>
        /// Permet de créer les info des fournisseurs pour les établissements
        /// </summary>
        /// <param name="fId">Id fournisseur</param>
        /// <param name="depotId">Id depot fournisseur</param>
        /// <param name="eId">Id établissement</param>
        /// <param name="utilisateurCourantId">Id utilisateur courant</param>
        public void CreerInfosEtablissement(int fId, int depotId, List<int> eId, int utilisateurCourantId)
        {
            foreach (int etabId in eId)
            {
                // One settings row per establishment with the same supplier and depot. The
                // security check comes before Add, and nothing is saved until the loop ends, so
                // one refused establishment throws and none of the rows are written.
                EtablissementInfoFournisseur info = new EtablissementInfoFournisseur(fId, etabId, depotId);
                // Test sécurité
                if (!EstAutoriseSiAffecte(utilisateurCourantId, etabId) && !IdentiteService.PeutGererUserSurMercu)
                {
                    throw new UnauthorizedAccessException();
                }
                ContexteDb.EtablissementInfoFournisseurs.Add(info);
            }

            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// Permet de créer la liste des info des fournisseurs affectés aux établissements
        /// </summary>
        /// <param name="info">Vue avec les infos dessus</param>
        /// <param name="tiersappId">Tiersapp id le cas échéant</param>
        /// <param name="utilisateurCourantId">Utilisateur Courant</param>
        public void MettreAJourInfoEtablissements(VueModifierInfoFournisseurParEtab info, string tiersappId, int utilisateurCourantId)
        {
            // First throws if the supplier has no settings row for this establishment.
            // Etablissement is loaded because its UtilisateurId is needed for the third-party
            // calls.
            EtablissementInfoFournisseur matching = ContexteDb.EtablissementInfoFournisseurs.Include(x => x.Etablissement).First(x =>
                x.FournisseurId == info.FournisseurId && x.EtablissementId == info.EtablissementId);
            // Test sécurité
            if (!EstAutoriseSiAffecte(utilisateurCourantId, matching.EtablissementId) && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }
            matching.RemplirPar(info, false);
            // The depot navigation is cleared after RemplirPar, so only the copied values are
            // saved.
            matching.DepotFournisseur = null;
            ContexteDb.Entry(matching).State = EntityState.Modified;
            // Third-party sync only happens when an id is given. A blank supplier id means the
            // link is deleted instead of added or updated.
            if (!string.IsNullOrEmpty(tiersappId))
            {
                if (!string.IsNullOrWhiteSpace(info.TiersApplicatifFournisseurId))
                {
                    _tiersAppRepository.Value.AjouterModifierFournisseur(tiersappId, matching.FournisseurId,
                        info.TiersApplicatifFournisseurId, matching.Etablissement.UtilisateurId);
                }
                else
                {
                    _tiersAppRepository.Value.SupprimerFournisseur(tiersappId, matching.FournisseurId,
                        matching.Etablissement.UtilisateurId);
                }
            }

            // The row update is saved only after the third-party call, so if that call throws,
            // nothing is saved locally.
            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// Permet d'obtenir des infos rajoutées aux Fournisseur pour l'établissement demandé
        /// </summary>
        /// <param name="etablissementId">Id de l'établissement</param>
        /// <param name="lectureSeule">Mode no tracking ?</param>
        /// <returns>Une requête amenant la liste des informations supplémentaires</returns>
        public IQueryable<EtablissementInfoFournisseur> ObtenirInfoFournisseurs(int etablissementId, bool lectureSeule)
        {
            // Inactive suppliers are filtered out. The query is deferred and runs only when the
            // caller enumerates it.
            IQueryable<EtablissementInfoFournisseur> infoFournisseurs = ContexteDb.EtablissementInfoFournisseurs.Include(i => i.Fournisseur)
                .Include(i=> i.DepotFournisseur)
                .Where(x => x.EtablissementId == etablissementId && x.Fournisseur.Actif);
            if (lectureSeule)
            {
                // With no tracking, the returned rows cannot be saved through the context without
                // being attached first.
                infoFournisseurs = infoFournisseurs.AsNoTracking();
            }

            infoFournisseurs = infoFournisseurs.OrderBy(x => x.Fournisseur.RaisonSociale);
            return infoFournisseurs;
        }

        /// <summary>
        /// Permet d'obtenir des infos rajoutées aux Fournisseur pour l'établissement demandé
        /// Retire les Fournisseur exclu (Afin d'avoir les fournisseurs possible à l'utilisation)
        /// </summary>
        /// <param name="etablissementId">Id de l'établissement</param>
        /// <param name="lectureSeule">Mode no tracking ?</param>
        /// <returns>La liste des informations supplémentaires</returns>
        public List<EtablissementInfoFournisseur> ObtenirInfosFournisseursNonExclus(int etablissementId, bool lectureSeule)
        {
            Etablissement etablissement = ObtenirEtablissement(etablissementId, true);
            IQueryable<EtablissementInfoFournisseur> infoFournisseurs = ObtenirInfoFournisseurs(etablissementId, lectureSeule);
            // Uses the establishment owner's excluded suppliers, not the current user's, and keeps
            // only suppliers that have a comparative price list. The establishment lookup runs the
            // authorization check.
            return infoFournisseurs.Where(x => !etablissement.Utilisateur.ListeExcluFournisseur.Contains(x.FournisseurId) && x.Fournisseur.AMercurialeComparative).ToList();
        }

        /// <summary>
        /// Permet d'obtenir des infos concernant un établissement
        /// </summary>
        /// <param name="etablissementId">Id de l'établissement</param>
        /// <param name="lectureSeule">Mode no tracking ?</param>
        /// <returns>Établissement demandé</returns>
        public Etablissement ObtenirEtablissement(int etablissementId, bool lectureSeule)
        {
            if (!EstAutorisePourAdminOuAffecte(etablissementId))
            {
                throw new UnauthorizedAccessException();
            }

            IQueryable<Etablissement> etablissement = ContexteDb.Etablissements.Include(x => x.ChoixFournisseurs)
                .Include(x => x.Utilisateur)
                .Include(x => x.FournisseursLocaux)
                .Include(x => x.InfoFournisseurs);
            if (lectureSeule)
            {
                etablissement = etablissement.AsNoTracking();
            }

            // First throws if the id does not exist.
            return etablissement.First(x => x.EtablissementId == etablissementId);
        }
    }
}
