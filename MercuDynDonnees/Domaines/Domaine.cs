/*
 * Abstract base for domain classes that holds a data context and the current caller's identity
 * service, both set once by the constructor. Each repository property builds its repository on
 * first access over that same context and reuses it afterwards, so all repositories of one
 * instance share one context. The authorization helpers combine admin status, ownership, parent
 * status, supplier association and assigned establishments into boolean checks.
 * VerifieAutorisationSelection turns those checks into an exception, and a static helper turns a
 * list of changed fields into a dynamic parameter object for Dapper.
 */
using IxneRo;
using IxneRo.Interface;
using VELTAVIK_EF.Audit;
using MercuDynDonnees.Infrastructure;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Repositories;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace MercuDynDonnees.Domaines
{
    public abstract class Domaine
    {
        protected MercuDynContexte ContexteDb;
        protected IIdentityService IdentiteService;

        private ProduitRepository _produitRepository;
        private CommandeRepository _commandeRepository;
        private UtilisateurRepository _utilisateurRepository;
        private FournisseurRepository _fournisseurRepository;
        private MenuRepository _menuRepository;

        protected ProduitRepository ProduitRep
        {
            get { return _produitRepository ?? (_produitRepository = new ProduitRepository(ContexteDb)); }
        }

        protected UtilisateurRepository UtilisateurRep
        {
            get { return _utilisateurRepository ?? (_utilisateurRepository = new UtilisateurRepository(ContexteDb)); }
        }

        protected CommandeRepository CommandeRep
        {
            get { return _commandeRepository ?? (_commandeRepository = new CommandeRepository(ContexteDb)); }
        }

        protected FournisseurRepository FournisseurRep
        {
            // The string passed to AzureBlob depends on Debugger.IsAttached: "test" while a
            // debugger is attached, otherwise "fichestech". The setter lets a caller replace the
            // cached repository, which otherwise stays for the life of this instance.
            get { return _fournisseurRepository ?? (_fournisseurRepository = new FournisseurRepository(ContexteDb, new AzureBlob((System.Diagnostics.Debugger.IsAttached ? "test" : "fichestech")))); }
            set { _fournisseurRepository = value; }
        }


        protected MenuRepository MenuRep
        {
            get { return _menuRepository ?? (_menuRepository = new MenuRepository(ContexteDb)); }
        }

        /// <summary>
        /// On ne peut accéder qu'à ses propres informations, ou si on est admin de ZalvoTia
        /// </summary>
        public bool EstAutorisePourAdminOuProprietaire(IObjetUtilisateur objet)
        {
            return EstAutorisePourAdminOuProprietaire(objet.UtilisateurId);
        }

        public bool EstUtilisateurDuFournisseur(DepotFournisseur depotFournisseur)
        {
            // Without the supplier-access flag the result is false at once, so the database is
            // never queried.
            if (IdentiteService.AUnAccesFournisseur)
            {
                // True only if a UtilisateursFournisseurs row belongs to the caller and has at
                // least one association whose FournisseurId equals the depot's FournisseurId.
                return ContexteDb.UtilisateursFournisseurs.Any(x => x.UtilisateurId == IdentiteService.IdentityUserId &&
                                                              x.AssociationFournisseurs.Any(y =>
                                                                  y.FournisseurId == depotFournisseur.FournisseurId));
            }
            return false;
        }

        public bool EstUtilisateurDuFournisseur(int fournisseurId)
        {
            // Same rule as the depot overload, but it compares against the supplier id given
            // directly.
            if (IdentiteService.AUnAccesFournisseur)
            {
                return ContexteDb.UtilisateursFournisseurs.Any(x => x.UtilisateurId == IdentiteService.IdentityUserId &&
                                                              x.AssociationFournisseurs.Any(y =>
                                                                  y.FournisseurId == fournisseurId));
            }
            return false;
        }

        /// <summary>
        /// On ne peut accéder qu'à ses établissements (affectés), ou si on est admin mercu
        /// </summary>
        protected bool EstAutorisePourAdminOuAffecte(int idEtab)
        {
            //Si je suis admin de mercu, 
            if (IdentiteService.EstAdminSurMercu)
            {
                return true;
            }
            //sinon, on ne garde que les établ auxquels l'utilisateur à droit
            var listeId = UtilisateurRep.ObtenirListeIdEtablissementPour(IdentiteService.IdentityUserId, false);
            return listeId.Contains(idEtab);
        }

        protected bool EstAutoriseSiAffecte(int utilisateurId, int idEtab)
        {
            // Unlike EstAutorisePourAdminOuAffecte, this checks the given user rather than the
            // caller, and admin status gives no bypass.
            var listeId = UtilisateurRep.ObtenirListeIdEtablissementPour(utilisateurId, false);
            return listeId.Contains(idEtab);
        }

        /// <summary>
        /// On ne peut accéder qu'à ses propres informations, ou si on est admin de ZalvoTia
        /// </summary>
        public bool EstAutorisePourAdminOuProprietaire(int utilisateurId)
        {
            // Example: if the caller's IdentityUserId is 7, an argument of 7 returns true, while 8
            // returns true only if the caller is a Mercu admin.
            return ((IdentiteService.EstAdminSurMercu) || (utilisateurId == IdentiteService.IdentityUserId));
        }

        /// <summary>
        /// On ne peut accéder qu'à ses propres informations, ou si on est admin de ZalvoTia, ou si je suis principal pour M
        /// </summary>
        public bool EstAutorisePourAdminOuProprietaireOuPrincipal(int utilisateurId)
        {
            //Suis-je un proprio ou un admin ?
            if (EstAutorisePourAdminOuProprietaire(utilisateurId))
            {
                return true;
            }

            //Suis-je le principal de cet utilisateur ?
            return IdentiteService.IsParentFor(utilisateurId);
        }


        protected Domaine(MercuDynContexte contexteDb, IIdentityService identiteService)
        {
            ContexteDb = contexteDb;
            IdentiteService = identiteService;
        }



        protected void VerifieAutorisationSelection(UtilisateurSelection us)
        {
            // A selection with no UtilisateurId is not tied to any user, so only an admin may use
            // it. Otherwise the caller must own the selection or be an admin.
            if (!us.UtilisateurId.HasValue)
            {
                if (!IdentiteService.EstAdminSurMercu)
                {
                    throw new UnauthorizedAccessException();
                }
            }
            else if (!EstAutorisePourAdminOuProprietaire(us.UtilisateurId.Value))
            {
                throw new UnauthorizedAccessException();
            }
        }

        internal static dynamic GenererObjetInsertUpdateDapper(List<ChampModifie> champsChanges)
        {
            IDictionary<string, object> eo = new ExpandoObject();
            foreach (ChampModifie champChange in champsChanges)
            {
                // Item1 becomes the property name and Item3 its value, and Item2 is not used. If
                // two entries share the same Item1, the dictionary Add throws an
                // ArgumentException.
                eo.Add(champChange.Item1, champChange.Item3);
            }
            return (dynamic)eo;
        }
    }
}
