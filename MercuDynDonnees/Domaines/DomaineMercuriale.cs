/*
 * Manages the catalogue behind a price grid ("mercuriale"): products, families, gammes (product
 * ranges) and supplier tariffs. Each public entry point checks the caller through IdentiteService,
 * then works through ProduitRep, FournisseurRep, the EF context or its Dapper connection. The grid
 * path runs ObtenirMercuriale → ObtenirMercurialeDate → CreerMercuriale, which fills one of three
 * SQL templates, reshapes gamme results and turns tariff rows into one string row per product with
 * per-supplier columns. Imports first end the validity of products missing from the input, then
 * add or update the rest family by family; the Dapper import relies on ContexteDb.currentTran
 * being set first. Order-optimisation methods all build on OffreFournisseursPour.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using IxneRo;
using IxneRo.Exceptions;
using IxneRo.Exceptions.Metier;
using IxneRo.Infrastructure;
using IxneRo.Interface;
using Dapper;
using EntityFramework.Extensions;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Properties;
using MercuDynDonnees.Repositories;
using MercuDynDonnees.Vues.Mercuriale;
using MercuDynDonnees.Vues.Utilisateur;

namespace MercuDynDonnees.Domaines
{
    // ReSharper disable once InconsistentNaming
    public class DomaineMercuriale : Domaine
    {
        /// <summary>La mercuriale par defaut produit donne pour une famille demandee :
        /// les produits actifs de cette famille (a affichés dans cette mercuriale)
        /// </summary>
        /// <remarks> La sous-categorie est placee avant le produit.
        /// il est possible que la sous categorie soit deja la, avant le 1er produit, mais il faut
        /// que chaque produit soit precede d'une sous-categorie,
        /// </remarks>
        private const string RequeteMercurialeParFamille = @"SELECT  P.[Id] as ProduitId,p.Hierarchie as Hierarchie,p.Indice,p.Designation,p.UC
 ,t.FournisseurId,T.PrixAchat,T.DateFin,T.Id as TarifId,Discriminator as TypeProduit
 ,t.Reference as TarifReference,t.Marque as TarifMarque,t.TypeTarif, p.DateDebut
  FROM [Produits] P 
 left join Tarifs T    on T.ProduitId = P.Id  AND (  t.DateFin>='{2}' and t.DateDebut<='{2}')  and (t.FournisseurId in ({0}))
  where p.familleId={1} and p.DateDebut<='{2}' and p.DateFin>='{2}' and p.Actif<>0 and Discriminator='{5}'
  order by p.Indice,p.Id,t.FournisseurId,T.DateFin Desc";

        /// <summary>
        /// Template for customer-specific ("hors marché") products. {0} takes the supplier id list,
        /// {1} the family id, {4} a comma list of owner user ids and {5} the discriminator; {2} and
        /// {3} are not used. There is no date filter on products or tariffs, DateDebut is returned
        /// as null, and rows for one product and supplier come out in ascending DateFin order.
        /// </summary>
        private const string RequeteMercurialeClient = @"SELECT distinct P.[Id] as ProduitId,p.Hierarchie as Hierarchie,p.Indice,p.Designation,p.UC
,t.FournisseurId,T.PrixAchat,T.DateFin,T.Id as TarifId,Discriminator as TypeProduit
,t.Reference as TarifReference,t.Marque as TarifMarque,t.TypeTarif, null as DateDebut
  FROM [Produits] P  
left join Tarifs T    on T.ProduitId = P.Id   and (t.FournisseurId in ({0}))
  where p.familleId={1} and p.Actif<>0 and Discriminator='{5}' and (p.UtilisateurId in ({4}) )
  -- and (pf.FournisseurId=t.FournisseurId or Hierarchie>1)
  order by p.Indice,p.Id,t.FournisseurId,T.DateFin asc";

        /// <summary>
        /// Template for a user's saved selection, joined on ProduitSelectionnes where {4} is the
        /// selection id, so row order follows the selection's own Indice. Tariffs with a null start
        /// or end date still match. A product of type ProduitClient skips the product date window.
        /// There is no family filter, so {1} is unused.
        /// </summary>
        private const string RequeteSelection = @"SELECT  P.[Id] as ProduitId,p.Hierarchie as Hierarchie,ps.Indice,p.Designation,p.UC
 ,t.FournisseurId,T.PrixAchat,T.DateFin,T.Id as TarifId,Discriminator as TypeProduit
 ,t.Reference as TarifReference,t.Marque as TarifMarque,t.TypeTarif, null as DateDebut
  FROM [Produits] P inner join [ProduitSelectionnes] ps on p.Id= ps.ProduitId and [UtilisateurSelectionId]='{4}'
 left join Tarifs T    on T.ProduitId = P.Id AND ((t.DateFin is null or  t.DateFin>='{2}')  and (t.DateDebut is null or t.DateDebut<='{2}') )   and (t.FournisseurId in ({0}))
  where p.Actif<>0 and ((p.DateDebut<='{2}' and p.DateFin>='{2}') or Discriminator='ProduitClient' )
  order by ps.Indice,p.Id,t.FournisseurId,T.DateFin Desc";

        /// <summary>
        /// Marker price meaning "this supplier has no price for this product". It is the default in
        /// every LigneProduit cell and in the filler rows for gammes. It is shown as an empty cell
        /// and is left out of the minimum price because that comparison uses strictly greater than
        /// this value.
        /// </summary>
        private const decimal PrixPasFourni = -1;

        #region Constructeurs
        public DomaineMercuriale(MercuDynContexte contexteDb, IIdentityService identiteService) : base(contexteDb, identiteService)
        {
        }
        #endregion
        /// <summary>
        /// Ajouter un produit dans la mercuriale standard
        /// </summary>
        public string AjouterProduit(Produit p)
        {
            // Only mercuriale administrators may add standard products. The check runs before the
            // repository is touched.
            if (!IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();
            return ProduitRep.AjouterProduit(p, -1, true);
        }

        /// <summary>
        /// Bulk add or update of standard products through EF. Each input whose Id matches an
        /// existing Produit is updated in place, and every other input is queued for insertion.
        /// Updates are saved in one SaveChanges before any insertion. Insertions are grouped by
        /// FamilleId, so each repository call gets the products of a single family.
        /// </summary>
        public void AjouterOuModifierProduits(IList<Produit> p)
        {
            if (!IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();
            var listeAjout = new List<Produit>();
            foreach (var produit in p)
            {
                Produit produitBase = null;
                if (produit.Id != null)
                {
                    // One query per input product. OfType<Produit> means an Id that belongs to a
                    // client or local product is not found here, and that input goes to the
                    // insertion list.
                    produitBase = ContexteDb.Produits.OfType<Produit>().FirstOrDefault(x => x.Id == produit.Id);             
                }
                if (produitBase != null)
                {
                    // An inactive match aborts the whole batch. It happens before SaveChanges, so
                    // changes already copied onto earlier products stay tracked in the context but
                    // are not saved by this call.
                    if (!produitBase.Actif)
                        throw new ErreurMetierException("Le produit " + produitBase.Id + " est inactif !");
                    // gestion des changements

                    produitBase.Indice = produit.Indice;
                    // Only these fields are copied from the input. DateDebut, Actif and the Id
                    // stay as stored.
                    produitBase.Designation = produit.Designation;
                    produitBase.IngredientId = produit.IngredientId;
                    produitBase.FamilleId = produit.FamilleId;
                    produitBase.DateFin = produit.DateFin;
                    produitBase.Hierarchie = produit.Hierarchie;
                    produitBase.UC = produit.UC;
                    produitBase.EstTop = produit.EstTop;
                    produitBase.TauxTVA = produit.TauxTVA;

                    // Of the extra data, only the "CM-OBLIG" key is carried over. If the input's
                    // JSON has no such key, TryGetValue leaves dc null and that null is passed on.
                    if (!string.IsNullOrEmpty(produit.DonneesSupplementaires))
                    {
                        string dc;
                        produit.DonneesSupplementairesJSon.TryGetValue("CM-OBLIG", out dc);
                        produitBase.AjouterModifierDonneesSupplementaires("CM-OBLIG", dc, bool.FalseString);
                    }
                }
                else
                {
                    listeAjout.Add(produit);
                }
            }

            // Updates are saved before the inserts so the repository's insertion works on a
            // context that holds no pending edits.
            ContexteDb.SaveChanges();
            if (listeAjout.Any())
            {
                // Automatic change detection is turned off during the bulk insert, so EF does not
                // rescan every tracked entity on each Add. It is turned back on just after.
                ContexteDb.Configuration.AutoDetectChangesEnabled = false;
                foreach (var idFamille in listeAjout.Select(x => x.FamilleId).Distinct())
                {
                    ProduitRep.AjouterProduits(
                        listeAjout.Where(x => x.FamilleId == idFamille)
                            .ToList(), false, false);
                }
                ContexteDb.Configuration.AutoDetectChangesEnabled = true;
            }
        }

        /// <summary>
        /// Dapper version of the add-or-update used by the Dapper import. One SELECT loads every
        /// stored row whose id is among the inputs, on ContexteDb.currentTran, so it must run
        /// inside the import transaction. For example, with inputs A, B and C where A and B exist
        /// and only B differs, the result is NbModifications = 1 and NbAjouts = 1.
        /// </summary>
        public ResultatImportation AjouterOuModifierProduitsParDapper(IList<Produit> listeProduits, FamilleOuGamme fam)
        {
            if (!IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();
            var resultat = new ResultatImportation();
            var listeAjout = new List<Produit>();

            // Each id is wrapped in single quotes, with any inner quote doubled, to build the IN
            // list. A null Id becomes an empty quoted literal, which matches no product, so that
            // input is counted as an addition.
            var ids = string.Join(",",listeProduits.Select(x => "'" + x.Id?.Replace("'", "''") + "'"));
            var req ="select * from produits where id in (" + ids + ")";
            var listeBase = ContexteDb.SqlConnexion.Query<Produit>(req, null, ContexteDb.currentTran).ToList();
            foreach (var nouveau in listeProduits)
            {
                var basse = listeBase.FirstOrDefault(x => x.Id == nouveau.Id);
                if (basse != null)
                {
                    // An inactive stored product stops the import with a business error. Additions
                    // queued so far have not been written yet, because insertion happens after
                    // this loop.
                    if (!basse.Actif)
                        throw new ErreurMetierException("Le produit " + nouveau.Id + " est inactif en base !");
                    // gestion des changements
                    if (ProduitRep.ModifierProduitParDapper(basse, nouveau))
                        resultat.NbModifications++;
                }
                else
                {
                    listeAjout.Add(nouveau);
                    // Additions are counted when they are queued, before the insert call. A
                    // failure in AjouterProduitsParDapper therefore surfaces as an exception
                    // rather than a lower count.
                    resultat.NbAjouts++;
                }
            }
            if (listeAjout.Any())
            {
                foreach (var idFamille in listeAjout.Select(x => x.FamilleId).Distinct())
                {
                    // The same FamilleOuGamme object is passed for every group, even when the
                    // inputs span several families. The import path calls this once per family.
                    ProduitRep.AjouterProduitsParDapper(
                        listeAjout.Where(x => x.FamilleId == idFamille)
                            .ToList(), fam);
                }
            }
            return resultat;
        }

        public void AjouterProduits(IList<Produit> p)
        {
            if (!IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();
            ProduitRep.AjouterProduits(p, true, true);
        }

        public void AjouterProduits(IList<ProduitLocal> p)
        {
            if (!IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();
            ProduitRep.AjouterProduitsLocaux(p);
        }

        /// <summary>
        /// Ajouter un produit dans une mercuriale hors marché
        /// </summary>
        public string AjouterProduitHorsMarche(ProduitClient p, bool neDoitPasAvoirId = true)
        {
            // The owner must be a real user id. Zero or negative ids are rejected before the
            // ownership check.
            if (p.UtilisateurId < 1)
                throw new InvalidOperationException("Il faut spécifier un utilisateur");
            // ReSharper disable once PossibleInvalidCastException
            if (!EstAutorisePourAdminOuProprietaire(p))
                throw new UnauthorizedAccessException();
            return ProduitRep.AjouterProduitClient(p, neDoitPasAvoirId);
        }

        /// <summary>
        /// Ajouter un produit dans une mercuriale locale
        /// </summary>
        public string AjouterProduitLocal(ProduitLocal p)
        {
            // Same owner and authorization rules as for hors marché products, applied to local
            // products.
            if (p.UtilisateurId < 1)
                throw new InvalidOperationException("Il faut spécifier un utilisateur");
            // ReSharper disable once PossibleInvalidCastException
            if (!EstAutorisePourAdminOuProprietaire(p))
                throw new UnauthorizedAccessException();
            return ProduitRep.AjouterProduitLocal(p, true);
        }

        /// <summary>
        /// The authorization check is passed as a delegate, so the repository applies it to the
        /// tariff's product once it has loaded it.
        /// </summary>
        public void ModifierOffrePourProduitClient(VueDetailOffre detailTarif)
        {
            FournisseurRep.ModifierOffrePourHorsMarcheOuLocal(detailTarif, EstAutorisePourAdminOuProprietaire);
        }

        public void ModifierIndiceProduitsClients(List<string> ids, int deplacement)
        {
            // The shift given by deplacement is applied by the repository to every listed id.
            ProduitRep.ModifierIndiceProduitsClients(ids, deplacement);
        }

        #region Modification produit
        /// <summary>
        /// Modifier un produit dans un contexte EF classique
        /// </summary>
        public void ModifierProduit(Produit produit)
        {
            if (!IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();
            // The "as Produit" cast gives null for client and local products, so those ids end in
            // NonTrouveException just like unknown ids.
            var produitAModifier = ObtenirProduit(produit.Id) as Produit;
            if (produitAModifier == null)
                throw new NonTrouveException();
            ProduitRep.Modifier(produit, produitAModifier);
        }

        [Obsolete]
        public void ModifierProduitHorsMarche(ProduitClient produit)
        {
            // ReSharper disable once PossibleInvalidCastException
            if (!EstAutorisePourAdminOuProprietaire(produit))
                throw new UnauthorizedAccessException();
            ProduitRep.Modifier(produit);
        }

        /// <summary>
        /// Edits a hors marché product from a minimal view. Besides an admin or the owner, a
        /// sub-account may edit its parent account's product when it has AHorsMarche, is the
        /// logged-in user and the product belongs to IdentityParentUserId. The empty branch is that
        /// allowed case, and control falls through to the update.
        /// </summary>
        public void ModifierProduitHorsMarche(ProduitMinimum produitAModifier, Utilisateur courant)
        {
            var pact = ObtenirProduit(produitAModifier.Id) as ProduitClient;
            if (pact == null)
                throw new NonTrouveException();
            if (!EstAutorisePourAdminOuProprietaire(pact))
                if (courant.AHorsMarche && courant.UtilisateurId == IdentiteService.IdentityUserId && pact.UtilisateurId == IdentiteService.IdentityParentUserId)
                {
                }
                else
                    throw new UnauthorizedAccessException();

            ProduitRep.Modifier(produitAModifier, pact);
        }

        public void ModifierProduitLocal(ProduitMinimum produitAModifier)
        {
            // The current entity must be a ProduitLocal. Any other product type yields
            // NonTrouveException before authorization is checked.
            var pact = ObtenirProduit(produitAModifier.Id) as ProduitLocal;
            if (pact == null)
                throw new NonTrouveException();

            // ReSharper disable once PossibleInvalidCastException
            if (!EstAutorisePourAdminOuProprietaire(pact))
                throw new UnauthorizedAccessException();

            ProduitRep.Modifier(produitAModifier, pact);
        }
        #endregion
        #region Obtention detail offre
        public VueDetailOffre ObtenirDetailOffre(string idTarif, Utilisateur utilisateur, string cheminFichesTechniques)
        {
            // The tariff is loaded with the repository flags false and true. Its technical sheet
            // is looked up among available sheets only, and the sheet's web path is resolved
            // against cheminFichesTechniques.
            var tarif = FournisseurRep.ObtenirTarif(idTarif, false, true);
            var tarifRefFT = ObtenirFicheTechnique(tarif, cheminFichesTechniques, true);
            return new VueDetailOffre(tarif, tarifRefFT, utilisateur);
        }

        public VueDetailOffre ObtenirDetailOffre(string idTarif, int? etablissementId, Utilisateur utilisateur, string cheminFichesTechniques)
        {
            var tarif = FournisseurRep.ObtenirTarif(idTarif, etablissementId);
            // Unlike the other overload, a tariff unknown for this establishment returns null
            // instead of building a view.
            if (tarif == null)
                return null;
            var tarifRefFT = ObtenirFicheTechnique(tarif, cheminFichesTechniques, true);
            return new VueDetailOffre(tarif, tarifRefFT, utilisateur);
        }

        public VueDetailOffre ObtenirDetailOffreParReference(string reference, int fournisseurId, Utilisateur utilisateur, string cheminFichesTechniques)
        {
            var tarif = FournisseurRep.ObtenirTarifParReference(reference, fournisseurId);
            return new VueDetailOffre(tarif, ObtenirFicheTechnique(tarif, cheminFichesTechniques, true), utilisateur);
        }

        /// <summary>
        /// Looks up the technical sheet by tariff reference and supplier. When none is found, the
        /// null-conditional call returns a null path rather than throwing.
        /// </summary>
        private string ObtenirFicheTechnique(Tarif tarif, string cheminFichesTechniques, bool onlyDispo)
        {
            var res = FournisseurRep.ObtenirFicheTechnique(tarif.Reference, tarif.FournisseurId, true, onlyDispo);
            return res?.CheminWeb(cheminFichesTechniques);
        }

        public IOrderedQueryable<ProduitClient> ObtenirListeProduitClientsPourFamille(int familleId, int userId, int? parentUserId, bool lectureSeule)
        {
            // The repository's query is ordered by Indice here, so callers get products in grid
            // order.
            return ProduitRep.ObtenirListeProduitHorsMarchePourFamille(familleId, userId, parentUserId, lectureSeule).OrderBy(x => x.Indice);
        }
        #endregion sr
        /// <summary>
        /// Renvoi la liste des produits pour une famille ou une gamme
        /// </summary>
        public IOrderedQueryable<Produit> ObtenirListeProduitPourFamilleOuGamme(int familleOuGammeId,
            DateTime? dateConsideree)
        {
            return ProduitRep.ObtenirListeProduitPourFamilleOuGamme(familleOuGammeId, dateConsideree);
        }


        public VueMercuriale ObtenirMercuriale(int familleId, bool estGamme, [CanBeNull] Utilisateur utilisateur,
            int? etablissementId, DateTime? dateMercuriale, ParametreCreationMercuriale parametres)
        {
            // The date becomes an eight-digit year-month-day string, the form the SQL templates
            // compare against. A null date gives a null string, and CreerMercuriale then uses
            // today.
            var datemercu = dateMercuriale?.ToString("yyyyMMdd");
            return ObtenirMercurialeDate(new FamilleOuGamme(familleId, estGamme), utilisateur, etablissementId,
                datemercu, parametres);
        }


        /// <summary>
        /// Changes display order from a selection view. The product with each ProduitId must exist,
        /// or First throws. Only client and local products get the new Indice; standard products in
        /// the list are left unchanged. Each change is saved on its own.
        /// </summary>
        public void ModifierIndiceProduitsClients(List<VueProduitSelectionne> produitsAModifier)
        {
            foreach (var pam in produitsAModifier)
            {
                var pt = ContexteDb.Produits.First(x => x.Id == pam.ProduitId);
                if (pt.EstProduitClient)
                {
                    pt.Indice = pam.Indice;
                    ContexteDb.SaveChanges();
                }
                if (pt.EstProduitLocal)
                {
                    pt.Indice = pam.Indice;
                    ContexteDb.SaveChanges();
                }
            }
        }

        public void ModifierIndiceProduitsLocaux(List<VueProduitSelectionne> produitsAModifier)
        {
            foreach (var pam in produitsAModifier)
            {
                // Restricted to local products. An id belonging to another type makes First throw,
                // and changes already saved for earlier items are kept.
                var pt = ContexteDb.Produits.OfType<ProduitLocal>().First(x => x.Id == pam.ProduitId);
                pt.Indice = pam.Indice;
                ContexteDb.SaveChanges();
            }
        }

        /// <summary>
        /// Param : Liste des produits, leurs qt et l'etablissement concerne
        /// En sortie : La liste des fournisseurs classes par nombre d'apparitions
        /// avec le prix HDT, total et pour chaque produit ou le fournisseur est le mieux disant, sa remise
        /// + RFA + prix unitaire + %
        /// </summary>
        public List<DetailOffreFournisseurParProduit> OptimiserMieuxDisantPour(IEnumerable<ILigneCommande> produits, Etablissement e, IEnumerable<int> idFournisseursExclus)
        {
            // Greedy supplier choice for a whole order. For every supplier it counts the products
            // it can supply and totals their TotalHDT. Suppliers are then ranked by count, highest
            // first, and by total, lowest first. Each product goes to the first ranked supplier
            // offering it. For example, supplier 1 offers A and B for 30 and supplier 2 offers A,
            // B and C for 50: supplier 2 ranks first and gets all three. Products with no offer
            // are absent from the result.
            if (!EstAutorisePourAdminOuAffecte(e.EtablissementId))
                throw new UnauthorizedAccessException();
            if (e.Utilisateur == null) throw new ArgumentNullException("L'utilisateur doit être indiqué");
            var offreFournisseur = new List<OffresProduit>();
            // On cherche pour chaque produit les fournisseurs pour lesquels il est disponible
            foreach (var ligne in produits)
            {
                offreFournisseur.Add(OffreFournisseursPour(ligne, e, idFournisseursExclus));
            }
            // All offers from all lines are flattened, so the per-supplier counts and totals are
            // taken over every product at once.
            var listeTous = offreFournisseur.SelectMany(x => x.DetailFournisseurs).ToList();
            // FIltre a partir des fournisseurs disponibles
            var listeFournisseur = listeTous.Select(x => x.FournisseurId).Distinct();
            // on calcule le nombre de produit dispo pour chaque fournisseur
            var des = new List<Tuple<int, int, decimal>>();
            foreach (var fournisseurId in listeFournisseur)
            {
                var listeFrn = listeTous.Where(x => x.FournisseurId == fournisseurId);
                var nbClasse = listeFrn.Count();
                var prix = listeFrn.Sum(x => x.TotalHDT);
                des.Add(new Tuple<int, int, decimal>(fournisseurId, nbClasse, prix));
            }
            //on ordonne par nombre de produit decroissant, puis prix total croissant
            var desc = des.OrderByDescending(x => x.Item2).ThenBy(x => x.Item3);
            // on produit la liste
            var lpf = new List<DetailOffreFournisseurParProduit>();
            foreach (var p in desc)
            {
                // Stops once there are as many assigned products as order lines, since
                // lower-ranked suppliers can add nothing more.
                if (lpf.Count == offreFournisseur.Count) break;
                // parcourt des produits
                foreach (var produitId in offreFournisseur.Where(x => x.DetailFournisseurs.Any(y => y.FournisseurId == p.Item1)))
                {
                    // A product already given to a higher-ranked supplier is not given again.
                    if (lpf.Any(x => x.ProduitId == produitId.ProduitId))
                        continue;
                    var lp = new DetailOffreFournisseurParProduit(produitId.ProduitId);
                    var item = ProduitRep.ObtenirProduit(produitId.ProduitId);
                    // First cannot fail here, because the enclosing Where kept only products this
                    // supplier offers.
                    var det = produitId.DetailFournisseurs.First((x) => x.FournisseurId == p.Item1);
                    // The depot reference for the establishment is set on the tariff before
                    // RemplirDetail copies tariff data into the result line.
                    FournisseurRep.RenseignerReferenceDepot(det.Tarif,e.EtablissementId);
                    // If the same product appears on several order lines, the first line's
                    // quantity is used.
                    var ligne = produits.FirstOrDefault(x => x.ProduitId == produitId.ProduitId);
                    lp.RemplirDetail(ligne.QuantiteDemandee, e.Utilisateur.TauxId, det.Tarif, item.TauxTVA);
                    lpf.Add(lp);
                }
            }
            return lpf;
        }

        /// <summary>
        /// Affecte les produits à un fournisseur
        /// </summary>
        /// <returns>La liste des produits et de leur offre du fournisseur demandé</returns>
        public List<DetailOffreFournisseurParProduit> AffecterFournisseurA(int idFournisseur, IEnumerable<ILigneCommande> produits, Etablissement e, IEnumerable<int> idFournisseursExclus)
        {
            // Forces one supplier on every order line. For each line it takes that supplier's
            // offer, falls back to the supplier already on the line, and if neither has an offer
            // adds a line holding only the product id. Excluded suppliers are removed before
            // either choice.
            if (!EstAutorisePourAdminOuAffecte(e.EtablissementId))
                throw new UnauthorizedAccessException();
            if (e.Utilisateur == null) throw new ArgumentNullException("L'utilisateur doit être indiqué");

            var retour = new List<DetailOffreFournisseurParProduit>();
            foreach (var ligne in produits)
            {
                var offFourns = OffreFournisseursPour(ligne, e, idFournisseursExclus);
                // On prend l'offre du fournisseur indique
                var detailFournisseur =
                    offFourns.DetailFournisseurs.FirstOrDefault(o => o.FournisseurId == idFournisseur);
                if (detailFournisseur == null)
                {
                    detailFournisseur =
                        offFourns.DetailFournisseurs.FirstOrDefault(o => o.FournisseurId == ligne.FournisseurId);
                }
                var lp = new DetailOffreFournisseurParProduit(ligne.ProduitId);
                var item = ProduitRep.ObtenirProduit(ligne.ProduitId);

                if (detailFournisseur != null)
                {
                    FournisseurRep.RenseignerReferenceDepot(detailFournisseur.Tarif, e.EtablissementId);
                    lp.RemplirDetail(ligne.QuantiteDemandee, e.Utilisateur.TauxId, detailFournisseur.Tarif, item.TauxTVA);
                }
                retour.Add(lp);
            }
            return retour;
        }

        /// <summary>
        /// Param : Liste des produits, leurs QT et l'etablissement concerne
        /// En sortie : La liste des prix des produits trouves pour chaque fournisseur
        /// </summary>
        public List<DetailOffreFournisseurParProduit> ObtenirMieuxDisantPour(IEnumerable<ILigneCommande> produits, Etablissement e, IEnumerable<int> idFournisseursExclus)
        {
            // Per line, takes the offer flagged EstPrixPCBMinimum. A line without such an offer is
            // still returned, with its detail left empty.
            if (!EstAutorisePourAdminOuAffecte(e.EtablissementId))
                throw new UnauthorizedAccessException();
            if (e.Utilisateur == null) throw new ArgumentNullException("L'utilisateur doit être indiqué");
            var lpf = new List<DetailOffreFournisseurParProduit>();
            // On cherche pour chaque produit les fournisseurs pour lesquels il est disponible
            foreach (var ligne in produits)
            {
                var offre = ObtenirMeilleureOffrePour(ligne, e, idFournisseursExclus);
                var lp = new DetailOffreFournisseurParProduit(ligne.ProduitId);
                var item = ProduitRep.ObtenirProduit(ligne.ProduitId);
                if (offre != null)
                {
                    FournisseurRep.RenseignerReferenceDepot(offre.Tarif, e.EtablissementId);
                    lp.RemplirDetail(ligne.QuantiteDemandee, e.Utilisateur.TauxId, offre.Tarif, item.TauxTVA);
                }
                lpf.Add(lp);
            }
            return lpf;
        }

        private DetailOffreFournisseur ObtenirMeilleureOffrePour(ILigneCommande ligne, Etablissement e, IEnumerable<int> idFournisseursExclus)
        {
            // Returns the offer flagged as lowest PCB price. The flag is set on the offers, not
            // here; FirstOrDefault gives null when no offer carries it.
            return OffreFournisseursPour(ligne, e, idFournisseursExclus).DetailFournisseurs.FirstOrDefault(x => x.EstPrixPCBMinimum);
        }

        public DetailOffreFournisseur ObtenirMeilleureOffrePUPour(string produitId, Etablissement e)
        {
            // Quantity 0 and no excluded suppliers. The offer flagged with the lowest unit price
            // is returned, or null.
            var detailOffreFournisseurs = OffreFournisseursPour(produitId, 0, e, new List<int>()).DetailFournisseurs;
            return detailOffreFournisseurs.FirstOrDefault((o) => o.EstPrixUnitaireMinimum);
        }

        /// <summary>
        /// Renvoie un dictionnaire contenant tous les ID des familles dans lesquelles
        /// un article a ete modifie pour la derniere fois sous forme de date.
        /// </summary>
        public Dictionary<int, DateTime> ObtenirFamillesAvecDateDerniereModif()
        {
            // For each family, takes the newest CreatedAt among its currently valid tariffs. A
            // family with no tariff gets a null Max and is left out of the dictionary. The offset
            // is dropped when converting to DateTime.
            var res = new Dictionary<int, DateTime>();
            var familles = ProduitRep.ObtenirFamilles(false, false).Select(x => x.FamilleId).ToList();
            foreach (var famille in familles)
            {
                var tarifs = FournisseurRep.ObtenirTarifsValidesPour(famille);
                var tarifMax = tarifs.Max(x => x.CreatedAt);
                if (tarifMax.HasValue)
                    res.Add(famille, tarifMax.Value.DateTime);
            }
            return res;
        }

        /// <summary>
        /// Renvoie la liste des familles avec leur liste de fournisseurs tarif attenant
        /// </summary>
        public IQueryable<Famille> ObtenirFamillesAvecFournisseurs(bool actifSeulement = false, bool lectureSeule = false)
        {
            // Suppliers are eagerly loaded with each family. Read-only mode disables tracking, and
            // results are sorted by family name.
            var res = from x in ContexteDb.Familles.Include(x => x.Fournisseurs)
                      select x;
            if (actifSeulement)
                res = res.Where(x => x.Actif);
            if (lectureSeule)
                res = res.AsNoTracking();
            return res.OrderBy(x => x.Nom);
        }


        public int ObtenirNombreFournisseurPourGamme(int gammeId)
        {
            // An unknown gamme id raises NonTrouveException before any product query.
            var g = ContexteDb.Gammes.AsNoTracking().SingleOrDefault(x => x.Id == gammeId);
            if (g == null)
                throw new NonTrouveException($"Il n'y a pas de gamme correspondant à l'id {gammeId}");
            // Active products of the gamme whose validity window contains today, both bounds
            // inclusive.
            var prods = ContexteDb.ProduitGammes.Include(x => x.Produit).Where(
                               x => x.GammeId == gammeId && x.Produit.DateDebut <= DateTime.Today && x.Produit.DateFin >= DateTime.Today && x.Produit.Actif).Select(x => x.Produit)
                .OfType<Produit>().ToList();

            // Every tariff valid today from an active supplier is loaded into memory, then kept
            // only if its product is one of the gamme's products. Distinct works on Fournisseur
            // instances; this tracking query gives one instance per supplier key, so the count is
            // the number of different suppliers.
            var nombreFournisseur =
                (from x in
                     ContexteDb.Tarifs.Include(x => x.Fournisseur)
                          .Where(x => x.DateDebut <= DateTime.Today && x.DateFin >= DateTime.Today && x.Fournisseur.Actif).ToList()
                          .Where(x => prods.Any(y => y.Id == x.ProduitId))
                 select x.Fournisseur).Distinct().Count();
            return nombreFournisseur;
        }

        /// <summary>
        /// Tariffs of one supplier for the family's product-level rows that overlap the period
        /// [debut, fin]. Both the tariff and the product window must overlap, with strict bounds.
        /// For example, a tariff ending on the same day as debut is excluded, because DateFin &gt;
        /// debut is false. All filters run in SQL.
        /// </summary>
        public List<Tarif> ObtenirTarifsHP(Famille famille, int idFourn, DateTime debut, DateTime fin)
        {
            return ContexteDb.Tarifs
                .Include(x => x.Produit)
                .AsNoTracking()
                .Include(x => x.Produit.Famille)
                .Include(x => x.Fournisseur)
                .Include(x => x.Fournisseur.Taux)
                .Where(x => x.DateDebut < fin && x.DateFin > debut
                && x.Produit.FamilleId == famille.FamilleId && x.Produit.Hierarchie == EHierarchieProduit.Produit
                && x.FournisseurId == idFourn)
                .Where(x => x.Produit.DateDebut < fin
                && x.Produit.DateFin > debut)
                .ToList();
        }

        /// <summary>
        /// Same overlap rules for all suppliers of the family. The product window is filtered in
        /// memory after loading, and the product's family is not included.
        /// </summary>
        public List<Tarif> ObtenirTarifsHP(Famille famille, DateTime debut, DateTime fin)
        {
            return ContexteDb.Tarifs
                .Include(x => x.Produit)
                .AsNoTracking()
                .Include(x => x.Fournisseur)
                .Include(x => x.Fournisseur.Taux)
                .Where(x => x.DateDebut < fin && x.DateFin > debut
                && x.Produit.FamilleId == famille.FamilleId && x.Produit.Hierarchie == EHierarchieProduit.Produit)
                .ToList()
                .Where(x => x.Produit.DateDebut < fin
                && x.Produit.DateFin > debut)
                .ToList();
        }

        /// <summary>
        /// Donne tous les tarifs travaillant entre les dates donnees (Gtc comprii)
        /// </summary>
        public List<Tarif> ObtenirTarifsHP(DateTime debut, DateTime fin)
        {
            // Across all families. Here the tariff bounds are inclusive, so a tariff ending
            // exactly on debut is kept, while the product window stays strict.
            return ContexteDb.Tarifs
                .Include(x => x.Produit)
                .AsNoTracking()
                .Include(x => x.Fournisseur)
                .Include(x => x.Fournisseur.Taux)
                .Where(x => x.DateDebut <= fin && x.DateFin >= debut
                && x.Produit.Hierarchie == EHierarchieProduit.Produit)
                .ToList()
                .Where(x => x.Produit.DateDebut < fin
                && x.Produit.DateFin > debut)
                .ToList();
        }


        /// <summary>
        /// Renvoie la liste des offres pour chacune des lignes de la commande demandee
        /// </summary>
        public List<OffresProduit> ObtenirOffresPour(IEnumerable<ILigneCommande> ligneCommandes, Etablissement e)
        {
            // Builds one OffresProduit per order line with no excluded suppliers. A comment line
            // with no ProduitId makes the inner call throw.
            if (e.Utilisateur == null) throw new ArgumentNullException("L'utilisateur doit être indiqué");
            var lco = new List<OffresProduit>();
            foreach (var ligne in ligneCommandes)
            {
                lco.Add(OffreFournisseursPour(ligne, e, null));
            }
            return lco;
        }
        public ProduitAbstrait ObtenirProduit(string id, bool lectureSeule = false)
        {
            return ProduitRep.ObtenirProduit(id, lectureSeule);
        }

        /// <summary>
        /// Obtenir ce produit avec la fiche dietetique!
        /// </summary>
        public ProduitAbstrait ObtenirProduitAvecIngredient(string id, bool lectureSeule = false)
        {
            return ProduitRep.ObtenirProduitAvecIngredient(id, lectureSeule);
        }

        /// <summary>
        /// Both global list methods call the same repository method. This one leaves the read-only
        /// choice to the caller and passes false as the last flag; the Dapper variant forces both
        /// to true.
        /// </summary>
        public IOrderedQueryable<Produit> ObtenirListeProduitGlobalEF(bool lectureSeule,
            DateTime? dateConsideree = null)
        {
            return ProduitRep.ObtenirListeProduitGlobal(dateConsideree, lectureSeule, false);
        }

        /// <summary>
        /// Counts active rows of type Produit only, so client and local products are not counted.
        /// With a date, the window is DateDebut ≤ date &lt; DateFin, with the end exclusive. The
        /// date goes through a Dapper parameter; when it is null the parameter is still sent but
        /// the SQL does not use it.
        /// </summary>
        public int ObtenirCompteProduit(DateTime? dateConsideree)
        {
            var req = "SELECT count(*) from Produits where discriminator='Produit' and actif<>0";
            if (dateConsideree != null)
                req = req + " and (DateDebut<=@datec and DateFin>@datec)";
            return ContexteDb.SqlConnexion.ExecuteScalar<int>(req, new
            {
                datec = dateConsideree
            } );
        }

        public IOrderedQueryable<Produit> ObtenirListeProduitGlobalParDapper(
            DateTime? dateConsideree = null)
        {
            return ProduitRep.ObtenirListeProduitGlobal(dateConsideree, true, true);
        }

        public ProduitAbstrait ObtenirProduitInit(string i)
        {
            // Matches on the end of the id. Single throws when no id or more than one id ends with
            // the given text.
            return ContexteDb.Produits.Single(x => x.Id.EndsWith(i));
        }

        public List<VueRechercheToutesFamilles> ObtenirProduitsPourRechercheToutesFamilles()
        {
            // Flattens the active products into search rows. This relies on the family being
            // eagerly loaded by ObtenirProduitsActifs.
            return ObtenirProduitsActifs().Select(x => new VueRechercheToutesFamilles
            {
                DesignationProduit = x.Designation,
                NomFamille = x.Famille.Nom,
                IdFamille = x.FamilleId
            }).ToList();
        }

        public IQueryable<Produit> ObtenirProduitsActifs()
        {
            // The family is included so it can be filtered on and read afterwards.
            var queryableProduits = ContexteDb.Produits.OfType<Produit>().Include(x => x.Famille).AsNoTracking();


            //On sélectionne que les produits en cours d'activité et dont la famille est également visible pour l'utilisateur
            return
            queryableProduits.Where(x => (int)x.Hierarchie == 1 && x.DateDebut <= DateTimeOffset.Now && x.DateFin > DateTimeOffset.Now && x.Famille.Actif);

        }

        public IQueryable<ProduitLocal> ObtenirProduitsLocauxActifs(int idUtilisateur)
        {
            // Same rules for one user's local products, without the hierarchy filter.
            var queryableProduits = ContexteDb.Produits.OfType<ProduitLocal>().Include(x => x.Famille).AsNoTracking();


            //On sélectionne que les produits en cours d'activité et dont la famille est également visible pour l'utilisateur
            return
            queryableProduits.Where(x => x.UtilisateurId == idUtilisateur && x.DateDebut <= DateTimeOffset.Now && x.DateFin > DateTimeOffset.Now && x.Famille.Actif);

        }

        /// <summary>
        /// Cette fonction est generale pour la donnees commandes
        /// </summary>
        /// <returns>La liste des produits avec la liste des fournisseurs dispos ou non</returns>
        public OffresProduit OffreFournisseursPour(string produitId, decimal quantiteDemandee, Etablissement e)
        {
            // Uses today's date, taking the date part of DateTimeOffset.Now, and excludes no
            // supplier.
            return OffreFournisseursPour(produitId, quantiteDemandee, e, DateTimeOffset.Now.Date, null);
        }

        public OffresProduit OffreFournisseursPour(string produitId, decimal quantiteDemandee, Etablissement e, IEnumerable<int> idFournisseursExclus)
        {
            return OffreFournisseursPour(produitId, quantiteDemandee, e, DateTimeOffset.Now.Date, idFournisseursExclus);
        }

        /// <summary>
        /// Les offres des fournisseurs autorisés de l'établissement pour un produit à une date, prix au taux de
        /// l'utilisateur, la moins chère marquée
        /// </summary>
        public OffresProduit OffreFournisseursPour(string produitId, decimal quantiteDemandee, Etablissement e, DateTime date, IEnumerable<int> idFournisseursExclus = null)
        {
            // Core offer builder. It loads the product, then the tariffs valid at the date from
            // the suppliers the establishment allows for the product's family, minus any excluded
            // supplier ids. Each tariff becomes a DetailOffreFournisseur priced with the
            // establishment user's TauxId and the product's VAT rate. ChangerQuantite is then
            // applied to the whole set. e.Utilisateur must be set; callers in this class check it.
            var produit = ProduitRep.ObtenirProduit(produitId);
            var tarifs = FournisseurRep.ObtenirTarifsPourProduit(produitId, date, e.FournisseursIdAutorisePour(produit.FamilleId), e.EtablissementId)
                .Where(x => idFournisseursExclus == null || !idFournisseursExclus.Contains(x.FournisseurId));

            var offres = new OffresProduit { ProduitId = produitId, Designation = produit.Designation, UC = produit.UC };
            foreach (var tarif in tarifs)
            {
                var detail = new DetailOffreFournisseur();
                detail.RemplirDetail(quantiteDemandee, e.Utilisateur.TauxId, tarif, produit.TauxTVA);
                offres.DetailFournisseurs.Add(detail);
            }
            offres.ChangerQuantite(quantiteDemandee);
            return offres;
        }

        public OffresProduit OffreFournisseursPour(ILigneCommande ligne, Etablissement e, IEnumerable<int> idFournisseursExclus)
        {
            // Lines without a ProduitId are comment lines in an order and have no offer.
            if (ligne.ProduitId == null)
                throw new NullReferenceException($"On peut pas trouver une offre pour un commentaire (ligne {ligne.Id} )");
            return OffreFournisseursPour(ligne.ProduitId, ligne.QuantiteDemandee, e, idFournisseursExclus);
        }

        public void SupprimerProduitDeLaBase(string id)
        {
            // A product that has ever had a tariff cannot be removed. This check runs before the
            // existence and admin checks, so it can be the first error a caller sees.
            if (FournisseurRep.ProduitADejaEuUnTarif(id))
                throw new NonSupprimableException("Le nouveau " + id + " a déjà eu un tarif");
            var produit = ProduitRep.ObtenirProduit(id);
            if (produit == null)
                throw new NonTrouveException();
            if (!IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();
            ProduitRep.SupprimerProduitDeBase(produit);
        }

        public void SupprimerProduitClient(string id)
        {
            // When the caller is not allowed but the product belongs to the caller's parent
            // account, a specific business message is raised instead of a bare authorization
            // error.
            var produit = ProduitRep.ObtenirProduitClient(id);
            if (produit == null)
                throw new NonTrouveException();
            // ReSharper disable once PossibleInvalidCastException
            if (!EstAutorisePourAdminOuProprietaire(produit))
            {
                if (IdentiteService.IdentityParentUserId == produit.UtilisateurId)
                    throw new ErreurMetierException("Ce produit a été créé par le compte principal, vous ne pouvez pas le supprimer");
                throw new UnauthorizedAccessException();
            }
            ProduitRep.SupprimerProduitClient(produit);
        }

        public void SupprimerProduitLocal(string id)
        {
            var produit = ProduitRep.ObtenirProduitLocal(id);
            if (produit == null)
                throw new NonTrouveException();
            // ReSharper disable once PossibleInvalidCastException
            if (!EstAutorisePourAdminOuProprietaire(produit))
                throw new UnauthorizedAccessException();
            ProduitRep.SupprimerProduitLocal(produit);
        }

        public VueMercuriale ObtenirMercurialeDate(FamilleOuGamme famOuGamme, [CanBeNull] IUtilisateur utilisateur, int? etablissementId, string dateMercuriale, ParametreCreationMercuriale parametres)
        {
            // Without a user, only an admin, the AccesBase100 role or a supplier account may read
            // the grid. With a user, no check is made here.
            if (utilisateur == null && !IdentiteService.EstAdminSurMercu && !IdentiteService.Roles.Contains("AccesBase100") && !IdentiteService.AUnAccesFournisseur)
                throw new UnauthorizedAccessException();

            var req = RequeteMercurialeParFamille;
            return CreerMercuriale(famOuGamme, utilisateur, dateMercuriale, req, etablissementId, null, parametres);
        }

        public VueMercuriale ObtenirMercurialeDate(int familleId, bool estGamme, [CanBeNull] IUtilisateur utilisateur,
            int? etablissementId, string dateMercuriale, ParametreCreationMercuriale parametres)
        {
            return ObtenirMercurialeDate(new FamilleOuGamme(familleId, estGamme), utilisateur, etablissementId, 
                dateMercuriale, 
                parametres);
        }

        public VueMercuriale ObtenirMercurialeProduitsClient(int familleId, bool estGamme,
            int etablissementId, Utilisateur utilisateur, int? utilisateurPrincipalId,
            ParametreCreationMercuriale parametres)
        {
            // Customer grid. The caller must be an admin or assigned to the establishment. No date
            // is passed, and the principal user id is added to the owner list so the parent
            // account's products appear too.
            if (!EstAutorisePourAdminOuAffecte(etablissementId))
                throw new UnauthorizedAccessException();
            var req = RequeteMercurialeClient;
            return CreerMercuriale(new FamilleOuGamme(familleId, estGamme),
                utilisateur, null, req, etablissementId,
                utilisateurPrincipalId?.ToString(), parametres);
        }

        public VueMercuriale ObtenirMercurialeSelection(int familleId, IUtilisateur utilisateur, int etablissementId,
            string selectionId, string dateMercuriale, ParametreCreationMercuriale.EnumColonnes ecm, bool prixSur6Decimales = false)
        {
            // A selection is always shown in family mode, so gamme rewriting never applies. The
            // selection id fills the {4} placeholder of the selection template.
            if (utilisateur == null && !IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();
            return CreerMercuriale(new FamilleOuGamme(familleId, false), utilisateur, dateMercuriale, RequeteSelection,
                etablissementId, selectionId, new ParametreCreationMercuriale(ecm, prixSur6Decimales: prixSur6Decimales));
        }

        /// <summary>
        /// Checks access to the selection against the parent account id, then uses the selection's
        /// family. FamilleId.Value throws if the selection has no family.
        /// </summary>
        public VueMercuriale ObtenirMercurialeSelection(IUtilisateur utilisateurCourant, int etablissementId,
            string selectionId, string dateValidite, ParametreCreationMercuriale.EnumColonnes ecm)
        {
            // verif droits de selection.
            var selection = ProduitRep.VerifierDroitASelection(selectionId, IdentiteService.IdentityParentUserId, VerifieAutorisationSelection, true);
            // Il faut un etablissementId.
            return ObtenirMercurialeSelection(selection.FamilleId.Value, utilisateurCourant, etablissementId, selectionId, dateValidite, ecm);
        }

        /// <summary>
        /// Full catalogue import through EF, inside one database transaction. Products valid the
        /// day before dateDeb that are absent from the input get their DateFin set to that day. For
        /// example, with dateDeb on day 15 they end on day 14. The remaining inputs are then added
        /// or updated family by family. If anything throws before Commit, disposing the transaction
        /// rolls everything back.
        /// </summary>
        public List<Produit> ImporterListeProduitComplete(List<Produit> listeExcel, DateTime dateDeb, Action<string> surEtapeFaite)
        {
            var sw = new Stopwatch();
            sw.Start();
            using (var transaction = ContexteDb.Database.BeginTransaction())
            {
                var toutesFamilles = ProduitRep.ObtenirFamilles(false).ToList();
                var dateAncienne =
                dateDeb.AddDays(-1);
                // on prend la liste a la veille de la date
                var liste = ObtenirListeProduitGlobalEF(false, dateAncienne).ToList();
                // Ids present in the import. Every valid product missing from this list is closed
                // rather than deleted, which is what the "Suppression" progress message reports.
                var ids = listeExcel.Select(x => x.Id).Distinct().ToList();
                var parDefaut =
                    liste.ToList().Where(x => !ids.Contains(x.Id)).ToList();

                ModifierDateFinProduits(parDefaut, dateAncienne);
                surEtapeFaite?.Invoke($"'Suppression' de {parDefaut.Count} produits");

                var familles = listeExcel.GroupBy(x => x.FamilleId).Select(g => g.ToList());
                foreach (var parDefauts in familles)
                {
                    // AjouterOuModifierProduits repeats the admin check on each call, so a
                    // non-admin fails on the first family after closing products, and the
                    // transaction rolls back.
                    AjouterOuModifierProduits(parDefauts);
                    // Single throws if an imported product carries a family id unknown in the
                    // database.
                    surEtapeFaite?.Invoke($"Gestion terminée pour {parDefauts.Count} produits dans {toutesFamilles.Single(x => x.FamilleId == parDefauts[0].FamilleId).Nom}");
                    // On devrait dans tous les cas importer tous les produits de chaque famille...
                }
                transaction.Commit();
                sw.Stop();
                Trace.WriteLine($"Gestion terminée de {listeExcel.Count} lignes sur {familles.Count()} familles en {sw.ElapsedMilliseconds / (decimal)1000} ms");
            }

            // Returns the input list itself.
            return listeExcel;

        }
        /// <summary>
        /// Dapper version of the full import. It opens the connection itself and stores the
        /// transaction in ContexteDb.currentTran, so every Dapper query here and in the
        /// repositories runs inside it. Unlike the EF version, existing products are read at
        /// dateDeb itself, while the closing date is still the previous day. Families are processed
        /// largest first. Detail logs are saved before the commit.
        /// </summary>
        public List<Produit> ImporterListeProduitCompleteParDapper(List<Produit> listeExcel, DateTime dateDeb, Action<string> surEtapeFaite)
        {
            var sw = new Stopwatch();
            sw.Start();
            ContexteDb.SqlConnexion.Open();
            using (var transaction = ContexteDb.SqlConnexion.BeginTransaction())
            {
                ContexteDb.currentTran = transaction;
                // Families are read through Dapper on the current transaction. Single below throws
                // if an imported product's family is not among them.
                var toutesFamilles = ObtenirFamillesParDapper().ToList();
                var dateAncienne =
                    dateDeb.AddDays(-1);
                // on prend la liste a la veille de la date
                var liste = ObtenirListeProduitGlobalParDapper(dateDeb).ToList();
                var ids = listeExcel.Select(x => x.Id).Distinct().ToList();
                var parDefaut =
                    liste.ToList().Where(x => !ids.Contains(x.Id)).OrderBy(x => x.Id).ToList();

                // Closing products needs ContexteDb.Username set, or
                // ModifierDateFinProduitsParDapper throws before any update.
                ModifierDateFinProduitsParDapper(parDefaut, dateAncienne);
                surEtapeFaite?.Invoke($"'Suppression' de {parDefaut.Count} produits");

                var familles = listeExcel.GroupBy(x => x.FamilleId).Select(g => g.ToList()).OrderByDescending(x => x.Count).ToList();
                foreach (var parFamille in familles)
                {
                    // Each family group gets its own FamilleOuGamme built from the stored family.
                    // AjouterProduitsParDapper uses it for the products it inserts.
                    AjouterOuModifierProduitsParDapper(parFamille, new FamilleOuGamme(toutesFamilles.Single(x=>x.FamilleId==parFamille[0].FamilleId)));
                    surEtapeFaite?.Invoke($"Gestion terminée pour {parFamille.Count} produits dans {toutesFamilles.Single(x => x.FamilleId == parFamille[0].FamilleId).Nom}");
                    // On devrait dans tous les cas importer tous les produits de chaque famille...
                }

                // Saved before Commit, so the log rows belong to the same transaction as the data.
                ContexteDb.SauverLogDetails();
                transaction.Commit();
                sw.Stop();
                Trace.WriteLine($"Gestion terminée de {listeExcel.Count} lignes sur {familles.Count()} familles en {sw.ElapsedMilliseconds / (decimal)1000} ms");

            }

            return listeExcel;
        }
        private List<Famille> ObtenirFamillesParDapper()
        {
            // Runs on ContexteDb.currentTran, so it can read inside an open import transaction.
            return ContexteDb.SqlConnexion.Query<Famille>("SELECT * from familles",null, ContexteDb.currentTran).ToList();
        }
        /// <summary>
        /// Builds the grid view. It picks suppliers by parameter flags, fills the SQL template,
        /// runs it and, for gammes, rebuilds the rows with family and sub-category headers. It then
        /// pivots rows into one LigneProduit per product and finally into string rows. The row
        /// order from SQL matters: rows of one product must be consecutive, because a new line
        /// starts whenever ProduitId changes.
        /// </summary>
        private VueMercuriale CreerMercuriale(
            FamilleOuGamme famouGamme,
            [CanBeNull] IUtilisateur utilisateur,
            string dateMercuriale,
            string requeteMercuriale,
            int? etablissementId, string id,
            ParametreCreationMercuriale parametres)
        {
            // An empty or null date means today, in the same eight-digit form the templates
            // compare as text.
            var datemerc = string.IsNullOrEmpty(dateMercuriale) ? DateTimeOffset.Now.ToString("yyyyMMdd") : dateMercuriale;
            var fournisseurs = new List<FournisseurAbstrait>();
            // Client mode is detected by comparing the template text with the client constant, so
            // only callers passing that constant get client handling.
            var istarifclient = requeteMercuriale == RequeteMercurialeClient;
            var nomTable = istarifclient ? "ProduitClient" : "Produit";
            // TauxId is read before the user may be cleared just below, so a user with no database
            // id still gets their rate when prices are computed.
            var tauxId = utilisateur?.TauxId ?? "1";
            // l'utilisateur n'a pas besoin d'etre en BDD pour avoir les priviles tarifs!
            if (utilisateur != null && utilisateur.UtilisateurId <= 0)
            {
                // From here on such a user counts as anonymous: no user-based supplier choice, no
                // product exclusions and no family exclusions.
                utilisateur = null;
            }
            // Excluded tariffs are (product id, supplier id, reference). Replacement references
            // add a fourth item, the reference to show instead.
            var tarifsExclus = new List<Tuple<string, int, string>>();
            var nouvellesReferences = new List<Tuple<string, int, string, string>>(); //nouvelle reference marque a mettre

            // Standard suppliers for this family or gamme and establishment. Their depots give the
            // products and tariffs to hide and the references to swap.
            if (parametres.PourFournisseur.HasFlag(TypeFournisseur.Standard))
            {
                fournisseurs = new List<FournisseurAbstrait>(FournisseurRep.ObtenirPourMercuriale(
                    famouGamme, etablissementId, utilisateur, avecFournisseurInactif: parametres.AvecFournisseurInactif, fournisseursExclus: parametres.FournisseursIdExclus, pourMercuComp: false).ToList());

                // on format la liste des Tarifs exclus !
                var depots = FournisseurRep.ObtenirDepotsPour(fournisseurs, etablissementId);
                var prodext = FournisseurRep.ObtenirProduitsExclusPour(depots, true).ToList();
                tarifsExclus = FournisseurRep.ObtenirTarifsExclusPour(depots, prodext);

                nouvellesReferences = FournisseurRep.ObtenirNouvellesReferencesParTarifPour(depots, prodext); 
            }
            // Local suppliers replace any standard supplier list when both flags are set, but
            // exclusions computed above still apply. An establishment is required.
            if (parametres.PourFournisseur.HasFlag(TypeFournisseur.Local))
            {
                if (!etablissementId.HasValue) throw new InvalidOperationException("Il faut définir un établissement");
                fournisseurs = new List<FournisseurAbstrait>(FournisseurRep.ObtenirFournisseursLocauxPourFamille(
                    etablissementId.Value, famouGamme.Id, actifSeulement: !parametres.AvecFournisseurInactif).ToList());
                nomTable = "ProduitLocal";
            }

            // The view gets the supplier objects and their short names. The date string is parsed
            // back into a date.
            var vueMercuriale = new VueMercuriale(parametres.Colonnage)
            {
                ObjetsFournisseurs = fournisseurs,
                Fournisseurs = fournisseurs.Select(x => x.NomCourt).ToList(),
                DateMercuriale = datemerc.VersDate()
            };

            // ReSharper disable once AssignNullToNotNullAttribute
            if (!vueMercuriale.Fournisseurs.Any()) return vueMercuriale;

            // Comma-separated supplier ids for the IN ({0}) clause. There is always at least one,
            // because an empty supplier list returned just above.
            var listeFournisseurString = string.Join(",", fournisseurs.Select(x => x.FournisseurId));
            // Rewrites the select list to match the column layout. AvecRefEtPCB swaps brand for
            // PCB; AvecMarqueRefDesigEtPCB adds PCB and tariff designation. With other layouts,
            // TarifPCB and TarifDesignation stay null in the rows.
            if (parametres.Colonnage == ParametreCreationMercuriale.EnumColonnes.AvecRefEtPCB)
            {
                requeteMercuriale = requeteMercuriale.Replace("t.Marque as TarifMarque", "t.PCB as TarifPCB");
            }
            if (parametres.Colonnage == ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB)
            {
                requeteMercuriale = requeteMercuriale.Replace("t.Marque as TarifMarque", "t.Marque as TarifMarque,t.PCB as TarifPCB,t.Designation as TarifDesignation");
            }
            // For a gamme, products are joined to ProduitGammes with {1} as the gamme id, and the
            // family filter is removed. The selection template has no family filter, so this
            // removal does nothing there.
            if (famouGamme.EstGamme)
            {
                requeteMercuriale = requeteMercuriale.Replace("[Produits] P", "[Produits] P inner join [ProduitGammes] pg on p.Id=pg.ProduitId and pg.GammeId={1}");
                requeteMercuriale = requeteMercuriale.Replace("p.familleId={1} and", "");
            }

            List<ProduitMercuriale> listeProduits;
            if (istarifclient)
            {
                // Client mode: {3} is the user id and {4} the owner list, the user id followed by
                // the extra id when given. For example, user 12 with id "7" gives "12,7". The date
                // has its quotes doubled before being placed in the text.
                var req = string.Format(requeteMercuriale, listeFournisseurString, famouGamme.Id, datemerc.Replace("'", "''"),
                    utilisateur?.UtilisateurId, utilisateur?.UtilisateurId+(string.IsNullOrEmpty(id)?"":","+ id), nomTable);
                listeProduits =
                    ContexteDb.Database.SqlQuery<ProduitMercuriale>(req).ToList();
            }
            else
            {
                // Other modes: {4} is the selection id with single quotes doubled, and {5} the
                // product type name.
                var req = string.Format(requeteMercuriale, listeFournisseurString, famouGamme.Id, datemerc.Replace("'", "''"),
                    utilisateur?.UtilisateurId, id?.Replace("'", "''"), nomTable);
                listeProduits =
                    ContexteDb.Database.SqlQuery<ProduitMercuriale>(req).ToList();
            }
            // Gamme results are rebuilt into grid order: family header, sub-category, then the
            // product's rows, each header added once. This happens before pivoting so the pivot
            // still sees consecutive rows per product.
            if (famouGamme.EstGamme)
            {
                //vueMercuriale.listeProduits un produit en double avec des tarifs différents
                //il faut n'en conserver qu'un (le premier trouvé avec des tarifs?)

                var listeUnique = new List<ProduitMercuriale>();
                List<ProduitAbstrait> tousProduits = null;
                if (nomTable == "Produit")
                {
                    // For standard products, the full catalogue valid at the grid date, with
                    // families. It provides both the gamme products and the categories used as
                    // sub-category headers.
                    tousProduits = ObtenirListeProduitGlobalEF(true,
                        datemerc.VersDate()).Include(x => x.Famille).Cast<ProduitAbstrait>().ToList();
                }
                else
                {
                    int? familleId = null;
                    // For other types, the products of the gamme at the date, without supplier
                    // filter.
                    tousProduits = ObtenirProduitsParGamme(familleId, famouGamme.Id,
                        datemerc.VersDate(), true).ToList();
                }
                var familles = ObtenirFamillesAvecFournisseurs(true, true).ToList();
                // Keeps only products the SQL query returned, and drops those in families the user
                // excludes.
                var liste = tousProduits.Where(p => listeProduits.Select(x => x.ProduitId).Distinct().Contains(p.Id));
                if (utilisateur != null)
                    liste = liste.Where(p => !utilisateur.FamilleEstExclue(p.FamilleId));

                foreach (var produit in liste.OrderBy(x => x.FamilleId).ThenBy(x => x.Indice))
                {
                    //on affiche sous cat pour le premier produit de la liste present dans la gamme
                    if (nomTable == "Produit")
                    {
                        // The sub-category is the nearest category of the same family with a lower
                        // Indice. Candidates are sorted by Indice, highest first, and the first
                        // one below the product is taken. For example, with categories at 10 and
                        // 20, a product at 25 gets 20. A product with no such category stops the
                        // whole grid with an error.
                        var ssCat = tousProduits.OrderByDescending(x=>x.Indice)
                            .FirstOrDefault(x => x.Hierarchie == EHierarchieProduit.Categorie && x.FamilleId == produit.FamilleId && x.Indice < produit.Indice);
                        if (ssCat == null) throw new InvalidOperationException($"Le produit {produit.Id} n'est pas précédé d'une sous-catégorie, veuillez réorganiser la mercuriale de la famille \"{produit.Famille.Nom}\"");
                        // The family header row uses the family id as text for its ProduitId and
                        // sits one Indice before its first sub-category. It is added only once per
                        // family.
                        if (listeUnique.All(x => x.ProduitId != ssCat.FamilleId.ToString()))
                        {
                            // on ajoute la categorie
                            listeUnique.Add(new ProduitMercuriale
                            {
                                ProduitId = ssCat.FamilleId.ToString(),
                                Hierarchie = EHierarchieProduit.Categorie,
                                Indice = ssCat.Indice-1,
                                Designation = ssCat.Famille.Nom.ToUpper(),
                                TypeProduit = ssCat.TypeProduit,
                                DateDebut = ssCat.DateDebut,
                            });
                        }
                        // Shown with sub-category level. The designation is title-cased from
                        // lowercase, so "FRUITS ROUGES" becomes "Fruits Rouges".
                        if (listeUnique.All(x => x.ProduitId != ssCat.Id))
                        {
                            // on ajoute la sous-categorie
                            listeUnique.Add(new ProduitMercuriale
                            {
                                ProduitId = ssCat.Id,
                                Hierarchie = EHierarchieProduit.SousCategorie,
                                Indice = ssCat.Indice,
                                Designation = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(ssCat.Designation.ToLowerInvariant()),
                                TypeProduit = ssCat.TypeProduit,
                                DateDebut = ssCat.DateDebut,
                            });
                        }
                    }
                    // A product is added once, with all its SQL rows, one per matching tariff.
                    if (listeUnique.All(x => x.ProduitId != produit.Id))
                        // Si ce produit pas déjà ajouté
                    {
                        listeUnique.AddRange(listeProduits.Where((x) => x.ProduitId == produit.Id));
                        // On doit alors ajouter tous les produits s'il y a aussi des tarifs clients
                        if (nomTable == "ProduitClient")
                        {
                            // For client products, each supplier of the product's family that has
                            // no row gets a filler row with the marker price and tariff id "-1".
                            // SingleOrDefault expects the family among the active families loaded
                            // above.
                            foreach (var f in familles.SingleOrDefault(x => x.FamilleId == produit.FamilleId).Fournisseurs)
                            {
                                if (
                                    listeUnique.All(x => x.ProduitId != produit.Id || x.FournisseurId != f.FournisseurId))
                                {
                                    listeUnique.Add(new ProduitMercuriale
                                    {
                                        ProduitId = produit.Id,
                                        Hierarchie = produit.Hierarchie,
                                        Designation = produit.Designation,
                                        UC = produit.UC,
                                        Code = string.Empty,
                                        TypeProduit = produit.TypeProduit,
                                        DateDebut = produit.DateDebut,
                                        FournisseurId = f.FournisseurId,
                                        PrixAchat = PrixPasFourni, // il est possible qu exemple sur les POM
                                        TarifId = "-1",
                                        TarifReference = string.Empty,
                                        TarifMarque = string.Empty,
                                        TarifDesignation = string.Empty,
                                        TypeTarif = 0,
                                        TarifPCB = 0
                                    });
                                }
                            }
                            // Là on peut ajouter le fournisseur de l'utilisateur
                            var fourn = familles.Where(x => x.FamilleId != produit.FamilleId).SelectMany(x => x.Fournisseurs);
                            // Suppliers of every other active family also get filler rows for this
                            // product, marked with tariff id "-2".
                            foreach (var f in fourn)
                            {
                                if (listeUnique.All(x => x.ProduitId != produit.Id || x.FournisseurId != f.FournisseurId))
                                {
                                    listeUnique.Add(new ProduitMercuriale
                                    {
                                        ProduitId = produit.Id,
                                        Hierarchie = produit.Hierarchie,
                                        Designation = produit.Designation,
                                        UC = produit.UC,
                                        Code = string.Empty,
                                        TypeProduit = produit.TypeProduit,
                                        DateDebut = produit.DateDebut,
                                        FournisseurId = f.FournisseurId,
                                        PrixAchat = PrixPasFourni, // il est possible q ue exemple sur les POM
                                        TarifId = "-2",
                                        TarifReference = string.Empty,
                                        TarifMarque = string.Empty,
                                        TarifDesignation = string.Empty,
                                        TypeTarif = 0,
                                        TarifPCB = 0
                                    });
                                }
                            }
                        }
                    }
                }

                // The rebuilt list replaces the SQL rows. Suppliers with no row left are dropped
                // from the view, and the method returns early if none remain.
                listeProduits = listeUnique;
                fournisseurs = fournisseurs.Where(x => listeProduits.Any(y => y.FournisseurId == x.FournisseurId)).ToList();
                vueMercuriale.ObjetsFournisseurs = fournisseurs;
                vueMercuriale.Fournisseurs = fournisseurs.Select(x => x.NomCourt).ToList();
                // ReSharper disable once AssignNullToNotNullAttribute
                if (!vueMercuriale.Fournisseurs.Any()) return vueMercuriale;
            }

            var lp = (LigneProduit)null;
            var lignesproduits = new List<LigneProduit>();
            var ltp = new List<string>();
            // Products this user or the principal user has excluded. Their rows are skipped in the
            // pivot below.
            if (utilisateur != null) ltp = UtilisateurRep.ObtenirProduitsExclusPour(utilisateur.UtilisateurId, IdentiteService.UtilisateurPrincipalId);
            foreach (var subr1 in listeProduits)
            {
                // A new product line starts when ProduitId changes. An excluded product skips this
                // row without replacing lp, so its later rows are checked and skipped again.
                if ((lp == null) || (subr1.ProduitId != lp.ProduitId))
                {
                    if (ltp.Contains(subr1.ProduitId)) continue;
                    lp = new LigneProduit(subr1, fournisseurs);
                    // Every supplier column starts at its default. A row without a supplier, from
                    // the left join with no tariff, only creates the line.
                    lignesproduits.Add(lp);
                }
                //quel que soit le type de fournisseur (local ou pas)
                // on ajoute le fournisseur et son tarif
                if (subr1.FournisseurId != null && !tarifsExclus.Any((x => x.Item1 == subr1.ProduitId && x.Item2 == subr1.FournisseurId.Value && x.Item3 == subr1.TarifReference)))
                {
                    // Rows with a supplier whose tariff is not excluded fill that supplier's
                    // cells. Client prices, local prices and TypeTarif 2 prices are used as
                    // stored; any other price goes through TarifHelper.ObtenirPrix with the rate
                    // and the supplier.
                    decimal prix;
                    if (subr1.EstProduitClient || subr1.EstProduitLocal || subr1.TypeTarif == 2)
                    {
                        prix = subr1.PrixAchat.Value;
                    }
                    else
                    {
                        prix = TarifHelper.ObtenirPrix(subr1.PrixAchat.Value, tauxId,
                            fournisseurs.First(x => x.FournisseurId == subr1.FournisseurId));
                    }

                    // Several tariffs for one product and supplier overwrite each other, so the
                    // last row read wins. With the family template (DateFin descending) that is
                    // the earliest-ending tariff; with the client template (ascending) it is the
                    // latest-ending one.
                    lp.PrixFinalParFournisseur[subr1.FournisseurId.Value] = prix;
                    lp.IdTarifParFournisseur[subr1.FournisseurId.Value] = subr1.TarifId;
                    // A depot replacement reference, matched on product, supplier and original
                    // reference, takes priority over the tariff's reference.
                    lp.ReferenceParFournisseur[subr1.FournisseurId.Value] = nouvellesReferences.SingleOrDefault(x =>
                        x.Item1 == subr1.ProduitId && x.Item2 == subr1.FournisseurId.Value
                        && x.Item3 == subr1.TarifReference)
                        ?.Item4 ?? subr1.TarifReference;
                    lp.MarqueParFournisseur[subr1.FournisseurId.Value] = subr1.TarifMarque;
                    lp.DesignationParFournisseur[subr1.FournisseurId.Value] = subr1.TarifDesignation;
                    // A missing PCB, as with layouts that do not select it, is stored as 0.
                    lp.PCBParFournisseur[subr1.FournisseurId.Value] = subr1.TarifPCB ?? 0;
                    lp.TypeTarifParFournisseur[subr1.FournisseurId.Value] = subr1.TypeTarif.Value;
                }
            }

            // Standard products whose DateDebut falls in the current year are flagged "New". The
            // client template returns no DateDebut, so client rows never get the flag.
            var annee = DateTimeOffset.Now.Date.Year;
            foreach (var l in lignesproduits)
            {
                // Starts the minimum at int.MaxValue. It is reset to 0 when no supplier has a real
                // price.
                decimal pxmin = int.MaxValue;

                // Row layout: id, hierarchy as integer, New flag, UC, designation and code. Then,
                // per supplier: id, price text, tariff id and the layout's extra columns. Then the
                // type (selections only) and the minimum price. For example, two suppliers with
                // AvecMarqueEtRef give 6 + 2 × 5 + 2 = 18 cells.
                var lignesClass = new List<string>
                {
                    l.ProduitId,
                    Convert.ToInt32(l.Hierarchie).ToString(),
                    (l.Hierarchie == EHierarchieProduit.Produit && l.DateDebut.HasValue &&
                     annee == l.DateDebut.Value.Date.Year)
                        ? "New"
                        : string.Empty,
                    l.UC,
                    l.Designation,
                    l.Code
                };
                foreach (var px in l.PrixFinalParFournisseur)
                {
                    var vp = px.Value;
                    lignesClass.Add(px.Key.ToString());
                    // The marker price is shown as an empty cell. Other prices use six decimals
                    // when the parameters ask for it, otherwise the standard display.
                    lignesClass.Add(vp == PrixPasFourni
                        ? string.Empty
                        : parametres.PrixSur6Decimales ? TarifHelper.PrixAffiche6(vp) : TarifHelper.PrixAffiche(vp));
                    lignesClass.Add(l.IdTarifParFournisseur[px.Key]);
                    // Layouts not listed here add no extra supplier columns.
                    switch (parametres.Colonnage)
                    {
                        case ParametreCreationMercuriale.EnumColonnes.AvecMarqueEtRef:
                            lignesClass.Add(l.ReferenceParFournisseur[px.Key]);
                            lignesClass.Add(l.MarqueParFournisseur[px.Key]);
                            break;
                        case ParametreCreationMercuriale.EnumColonnes.AvecRefEtPCB:
                            lignesClass.Add(l.ReferenceParFournisseur[px.Key]);
                            lignesClass.Add(l.PCBParFournisseur[px.Key].ToString(CultureInfo.CurrentCulture));
                            break;
                        case ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB:
                            lignesClass.Add(l.ReferenceParFournisseur[px.Key]);
                            lignesClass.Add(l.MarqueParFournisseur[px.Key]);
                            lignesClass.Add(l.DesignationParFournisseur[px.Key]);
                            lignesClass.Add(l.PCBParFournisseur[px.Key].ToString(CultureInfo.CurrentCulture));
                            break;
                    }
                    // Only prices above the marker count toward the minimum, so suppliers without
                    // an offer never lower it.
                    if ((vp > PrixPasFourni) && (vp < pxmin))
                    {
                        pxmin = vp;
                    }
                }
                // The product type appears only in selection grids. Otherwise an empty cell keeps
                // the column count fixed.
                lignesClass.Add(parametres.EstSelection ? l.Type : string.Empty);
                if (pxmin == int.MaxValue) pxmin = 0;
                lignesClass.Add(parametres.PrixSur6Decimales ? TarifHelper.PrixAffiche6(pxmin) : TarifHelper.PrixAffiche(pxmin));
                vueMercuriale.LigneProduits.Add(lignesClass);
            }
            return vueMercuriale;
        }

        #region Famille
        /// <summary>Cette méthode doit etre utilisable sur un client sans virtualisation
        /// </summary>
        public int AjouterFamille(string code, string nom, string zoneStockage)
        {
            // Admin only. The new code must not be used by any family or gamme; the generated
            // FamilleId is returned after SaveChanges.
            if (!IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();
            var fam = new Famille(code, nom, zoneStockage);
            TesterUniciteCode(fam.Code);
            ContexteDb.Familles.Add(fam);
            ContexteDb.SaveChanges();
            return fam.FamilleId;
        }
        /// <summary>
        /// verifie que le code n'existe pas en double sur familles et gammes 
        /// et familles ne peuvent pas être en double non plus
        /// </summary>
        private void TesterUniciteCode(string code)
        {
            // Codes must be unique across families and gammes together. Gammes are queried only
            // when no family already has the code.
            var existeDejaEnFamille = ProduitRep.ObtenirFamilles(false, true).Any(x => x.Code == code);
            if (!existeDejaEnFamille) existeDejaEnFamille = ContexteDb.Gammes.Any(x => x.Code == code);
            if (existeDejaEnFamille)
                throw new DuplicateNameException("Le code " + code + " existe déjà !");
        }
        /// <summary>ATTENTION cette methode qui sert pour l'import de mercu 
        /// doit eter utilisable coté Fournisseur en virtualise : pas d'admin!!
        /// </summary>
        /// <param name="f">La famille concernee. Si c'est un nouvel objet il ce2pendant avoir le nom qui convient</param>
        public void AjouterOuModifierFamille(Famille f)
        {
            // Requires admin rights. The code may not belong to another family. A FamilleId not
            // found among stored families means insertion. Otherwise SetValues copies the input's
            // scalar values onto the tracked entity before the save.
            if (!IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();

            var fams = ProduitRep.ObtenirFamilles(false).ToList();
            if (fams.Any(x => x.Code == f.Code && x.FamilleId != f.FamilleId))
                throw new DuplicateNameException("Le code " + f.Code + " existe déjà !");
            var fbase = fams.FirstOrDefault(x => x.FamilleId == f.FamilleId);
            if (fbase == null)
            {
                ContexteDb.Familles.Add(f);
            }
            else
            {
                ContexteDb.Entry(fbase).CurrentValues.SetValues(f);

            }
            ContexteDb.SaveChanges();
        }

        public Famille ObtenirFamille(int familleId)
        {
            // Suppliers are eagerly loaded. An unknown id raises NonTrouveException instead of
            // returning null.
            var f = ContexteDb.Familles.Include(x => x.Fournisseurs).SingleOrDefault(x => x.FamilleId == familleId);
            if (f == null)
                throw new NonTrouveException("Famille inconnue.");
            return f;
        }

        public FamilleOuGamme ObtenirFamilleOuGammeParCode(string code)
        {
            // Families are searched first, so if a family and a gamme shared a code, the family
            // would be returned.
            var f = ContexteDb.Familles.AsNoTracking().SingleOrDefault(x => x.Code == code);
            if (f != null)
                return new FamilleOuGamme(f);
            var g = ContexteDb.Gammes.AsNoTracking().SingleOrDefault(x => x.Code == code);
            if (g != null)
                return new FamilleOuGamme(g);

            throw new NonTrouveException("Famille ou Gamme inconnue : " + code);
        }

        public Famille ObtenirFamilleParCode(string code)
        {
            var f = ContexteDb.Familles.Include(x => x.Fournisseurs).SingleOrDefault(x => x.Code == code);
            if (f == null)
                throw new NonTrouveException("Famille inconnue : " + code);
            return f;
        }

        public List<Famille> ObtenirFamilles(int fournisseurId)
        {
            // Families linked to the supplier through FournisseurRefSurFamilles, read without
            // tracking.
            return ContexteDb.FournisseurRefSurFamilles.AsNoTracking().Include(x => x.Famille).Where(x => x.FournisseurId == fournisseurId)
                .Select(x => x.Famille).ToList();
        }

        public Famille ObtenirFamille(string designation)
        {
            // Lookup by exact name. SingleOrDefault throws if two families share the name.
            var f = ContexteDb.Familles.Include(x => x.Fournisseurs).SingleOrDefault(x => x.Nom == designation);
            if (f == null)
                throw new NonTrouveException("Famille inconnue : " + designation);
            return f;
        }

        public IOrderedQueryable<Famille> ObtenirFamilles(bool actifSeulement = false, bool lectureSeule = false)
        {
            return ProduitRep.ObtenirFamilles(actifSeulement, lectureSeule);
        }

        public List<Famille> ObtenirFamilles(List<int> familles, bool lectureSeule, bool avecFournisseurs = false)
        {
            // When lectureSeule is set, the families are untracked and come with their suppliers.
            var re = ContexteDb.Familles.Where(x => familles.Contains(x.FamilleId));
            if (lectureSeule) re = re.AsNoTracking();
            if (lectureSeule) re = re.Include(x => x.Fournisseurs);
            return re.ToList();
        }

        #endregion
        public void SupprimerFamille(int familleId)
        {
            // Single throws for an unknown id before the admin check runs.
            SupprimerFamille(ContexteDb.Familles.Single(x => x.FamilleId == familleId));
        }

        public void SupprimerFamille(Famille fam)
        {
            if (!IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();

            // Any product of any type in the family blocks deletion, and the count appears in the
            // message.
            var count = ContexteDb.Produits.Count(x => x.FamilleId == fam.FamilleId);
            if (count > 0)
                throw new NonSupprimableException(string.Format("Cette famille est utilisée par {0} produits", count));


            // These bulk deletes run as direct SQL at once, with no SaveChanges. Supplier links go
            // before the family row itself.
            ContexteDb.FournisseurRefSurFamilles.Where(x => x.FamilleId == fam.FamilleId).Delete();

            ContexteDb.Familles.Where(x => x.FamilleId == fam.FamilleId).Delete();


        }

        public ProduitAbstrait ObtenirProduitParDesignation(string des, bool localSeulement)
        {
            IQueryable<ProduitAbstrait> q = ContexteDb.Produits.AsQueryable();
            if (localSeulement) q = q.OfType<ProduitLocal>();
            // Read-only filtering is optional, but duplicates are not: SingleOrDefault throws if
            // two products share the designation.
            return q.SingleOrDefault((p) => p.Designation == des);
        }

        public ProduitClient ObtenirProduitClientParDesignation(string des, int idUtilisateur)
        {
            // Returns the first active client product with that designation for the user, or null.
            return ContexteDb.Produits.OfType<ProduitClient>().AsQueryable()
                .FirstOrDefault((p) => p.Designation == des && p.Actif && p.UtilisateurId == idUtilisateur);
        }

        /// <summary>
        /// Sets DateFin to the date part only, saving after each product. An empty list returns at
        /// once.
        /// </summary>
        public void ModifierDateFinProduits(List<Produit> listeProduits, DateTime dateFin)
        {
            // ReSharper disable PossibleNullReferenceException

            if (!listeProduits.Any()) return;

            foreach (var pard in listeProduits)
            {
                pard.DateFin = dateFin.Date;
                ContexteDb.SaveChanges();
            }
        }

        public void ModifierDateFinProduitsParDapper(List<Produit> listeProduits, DateTime dateFin)
        {
            if (ContexteDb.Username == null) throw new ArgumentNullException("ContexteDb.Username doit être rempli");
            // ReSharper disable PossibleNullReferenceException

            if (!listeProduits.Any()) return;

            foreach (var pard in listeProduits)
            {
                // Each closure goes through the repository's Dapper update on the current
                // transaction. Logs are saved once at the end.
                ProduitRep.ModifierDateFinParDapper(pard, dateFin);
            }
            ContexteDb.SauverLogDetails();
        }

        public Produit ObtenirProduitParDapper(string idProduit)
        {
            // Reads one standard product on the current transaction. QuerySingleOrDefault throws
            // if the id matches more than one row.
            return ContexteDb.SqlConnexion.QuerySingleOrDefault<Produit>("SELECT * FROM PRODUITs where id=@idProduit and Discriminator='Produit'",
                new { idProduit }, ContexteDb.currentTran);
        }

        /// <summary>
        /// Gives new products ids made of the family code and a five-digit counter starting at 0,
        /// skipping ids already used in the family. The counter carries over between products, so
        /// new ids never collide with each other. For example, with code "FR" and existing FR00000
        /// and FR00001, the next two products get FR00002 and FR00003.
        /// </summary>
        public void GenererIndiceEtIdProduitsPour(FamilleOuGamme fam, List<Produit> produits)
        {
            // ne pas passer par la procedure stockée (draguage ressource)
            var nb = 0;
            var produitsDeCetteFamille = ObtenirListeProduitPourFamilleOuGamme(fam.Id, null).Where((x) => x.Id.StartsWith(fam.Code)).ToList();
            // Products with Indice 0 are numbered from the highest existing Indice upward,
            // starting at that value itself. With no existing product they start at 1.
            var indice = produitsDeCetteFamille.Any()
                ? produitsDeCetteFamille.Max(x => x.Indice)
                : 1;
            foreach (var produit in produits)
            {
                string newId;
                do
                {
                    newId = string.Format("{0}{1:00000}", fam.Code, nb);
                    nb++;
                } while (produitsDeCetteFamille.Any((x) => x.Id == newId));
                produit.Id = newId;
                if (produit.Indice == 0)
                {
                    produit.Indice = indice;
                    indice++;
                }
            }
        }

        public bool EstModifieEnContexte(Produit produit)
        {
            if (Debugger.IsAttached && ContexteDb.Entry(produit).State == EntityState.Modified)
            {
                var objectEntry = ((IObjectContextAdapter)ContexteDb).ObjectContext.ObjectStateManager.GetObjectStateEntry(
                        produit);
                // ReSharper disable once UnusedVariable
                foreach (var propertyName in objectEntry.GetModifiedProperties())
                {
                }
            }
            // True only when EF tracks the product as Modified. Added, detached or unchanged
            // products give false.
            return ContexteDb.Entry(produit).State == EntityState.Modified;
        }

        public IQueryable<Produit> ObtenirProduitsParIngredient(int idIngredient, bool lectureSeule)
        {
            var q = ContexteDb.Produits.OfType<Produit>().Where((x) => x.IngredientId == idIngredient);
            if (lectureSeule) q = q.AsNoTracking();
            return q;
        }

        public IQueryable<Produit> ObtenirProduits(List<string> produitsIds, bool lectureSeule)
        {
            var q = ContexteDb.Produits.OfType<Produit>().AsQueryable();
            // A null or empty id list means no id filter, so every Produit is returned.
            if (produitsIds != null && produitsIds.Count > 0)
                q = q.Where(x => produitsIds.Contains(x.Id));
            if (lectureSeule) q = q.AsNoTracking();
            return q;
        }

        /// <summary>
        /// Renvoi la liste des produits Hors marché suivant l'utilisateur
        /// et eventuellement son identité principale s'il en a une
        /// </summary>
        public List<ProduitClient> ObtenirProduitsHorsMarche(Utilisateur utilisateurCourant, int? userParentId, bool lectureSeule)
        {
            // Loads the user's hors marché products, and the parent account's when given, then
            // removes those in families the user excludes.
            var l = ProduitRep.ObtenirListeProduitHorsMarche(utilisateurCourant.UtilisateurId, userParentId, lectureSeule).ToList();
            foreach (var id in utilisateurCourant.ListeExcluFamille)
            {
                l.RemoveAll((x) => x.FamilleId == id);
            }
            return l;
        }

        public List<VueProduit> ObtenirListeProduitsPour(Utilisateur user)
        {
            // Only the logged-in user's own list may be requested.
            if (user.UtilisateurId != IdentiteService.IdentityUserId)
                throw new UnauthorizedAccessException($"Utilisateur connecté {IdentiteService.IdentityUserId} != Utilisateur transmis {user.UtilisateurId} ");

            var lp = ObtenirProduitsActifs().ToList();

            foreach (var famId in user.ListeExcluFamille)
            {
                lp.RemoveAll((x) => x.FamilleId == famId);
            }

            // Active standard products minus excluded families, then hors marché products of the
            // user and the parent account, both mapped to VueProduit.
            var res = AutoMapper.Mapper.Map<List<VueProduit>>(lp);
            var lpc = ObtenirProduitsHorsMarche(user, IdentiteService.IdentityParentUserId, true);
            res.AddRange(AutoMapper.Mapper.Map<List<VueProduit>>(lpc));
            return res;
        }

        public List<VueProduit> ObtenirTousProduitsActifsPour(Utilisateur user)
        {
            if (user.UtilisateurId != IdentiteService.IdentityUserId)
                throw new UnauthorizedAccessException($"Utilisateur connecté {IdentiteService.IdentityUserId} != Utilisateur transmis {user.UtilisateurId} ");
            var lp = ObtenirListeProduitsPour(user);
            // Local products are added last, after standard and hors marché products.
            var lpl = ObtenirProduitsLocauxActifs(user.UtilisateurId).ToList();
            lp.AddRange(AutoMapper.Mapper.Map<List<VueProduit>>(lpl));
            return lp;
        }

        #region gammes
        /// <summary>Cette méthode doit etre utilisable sur un client sans virtualisation
        /// </summary>
        /// <param name="code">Le code de la gamme</param>
        public int CreerGamme(string code, string designation, int indice)
        {
            if (!IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();

            // Same code uniqueness rule as families, checked against both families and gammes.
            var g = new Gamme(code, designation, indice);
            TesterUniciteCode(g.Code);
            ContexteDb.Gammes.Add(g);
            ContexteDb.SaveChanges();
            return g.Id;
        }

        public int AffecterProduitsDansGamme(List<string> produitIds, int idGamme)
        {
            var liste = new List<ProduitGamme>();
            // Product ids already in the gamme are read once. Those ids are skipped and the count
            // of new links is returned.
            var dejaAffectes = ContexteDb.ProduitGammes.Where(x => x.GammeId == idGamme).Select(x => x.ProduitId).ToList();
            foreach (var produitId in produitIds)
            {
                if (!dejaAffectes.Contains(produitId))
                    liste.Add(new ProduitGamme(produitId, idGamme));
            }
            ContexteDb.ProduitGammes.AddRange(liste);
            ContexteDb.SaveChanges();
            return liste.Count;
        }


        public int AffecterProduitsDansGammeParDapper(List<string> produitIds, int idGamme)
        {
            var liste = new List<ProduitGamme>();
            var dejaAffectes = ContexteDb.ProduitGammes.Where(x => x.GammeId == idGamme).Select(x => x.ProduitId).ToList();
            foreach (var produitId in produitIds)
            {
                if (!dejaAffectes.Contains(produitId))
                {
                    var pd = new ProduitGamme(produitId, idGamme);
                    liste.Add(pd);
                    // Each new link is written at once through the repository rather than saved in
                    // one batch.
                    ProduitRep.AffecterProduitGammeParDapper(pd);
                }
            }

            return liste.Count;
        }

        public int AffecterGammesDansProduit(List<int> gammeIds, string idProduit)
        {
            var liste = new List<ProduitGamme>();
            var dejaAffectes = ContexteDb.ProduitGammes.Where(x => x.ProduitId == idProduit).Select(x => x.GammeId).ToList();
            foreach (var gammeId in gammeIds)
            {
                if (!dejaAffectes.Contains(gammeId))
                    liste.Add(new ProduitGamme(idProduit, gammeId));
            }
            ContexteDb.ProduitGammes.AddRange(liste);
            ContexteDb.SaveChanges();
            return liste.Count;
        }

        public void ModifGammesDansProduit(List<int> gammeIds, string idProduit)
        {
            // Makes the product's gamme links match gammeIds exactly. Missing links are added,
            // links not listed are removed, and an empty list removes them all.
            var dejaLa = ContexteDb.ProduitGammes.Where(x => x.ProduitId == idProduit).ToList();
            var aAjouter = gammeIds.Where(x => !dejaLa.Select(y => y.GammeId).Contains(x)).Select(x => new ProduitGamme(idProduit, x));
            var aSupprimer = dejaLa.Where(x => !gammeIds.Contains(x.GammeId));
            ContexteDb.ProduitGammes.AddRange(aAjouter);
            ContexteDb.ProduitGammes.RemoveRange(aSupprimer);
            ContexteDb.SaveChanges();
        }




        public IQueryable<Gamme> ObtenirGammes(bool actifSeulement, bool lectureSeule)
        {
            return ProduitRep.ObtenirGammes(actifSeulement, lectureSeule);
        }

        public IQueryable<Gamme> ObtenirGammes(bool lectureSeule)
        {
            return ProduitRep.ObtenirGammes(lectureSeule);
        }


        public List<FamilleOuGamme> ObtenirFamillesEtGammes(bool actifSeulement)
        {
            return ProduitRep.ObtenirFamillesEtGammes(actifSeulement);
        }

        public IQueryable<ProduitAbstrait> ObtenirProduitsParGamme(int? fournisseurId, int gammeId, DateTime? dateActivite, bool lectureSeule)
        {
            // The date is cut to the day; no date means today.
            var da = dateActivite.HasValue ? dateActivite.Value.Date : DateTimeOffset.Now.Date;
            return ProduitRep.ObtenirProduitsGammes(fournisseurId,
            // ReSharper disable once IntroduceOptionalParameters.Local
                new List<int> { gammeId }, da, lectureSeule);
        }

        public IQueryable<Gamme> ObtenirGammesDansProduit(string produitId, bool lectureSeule)
        {
            return ProduitRep.ObtenirGammesProduits(new List<string> { produitId }, lectureSeule);
        }

        public IQueryable<Gamme> ObtenirGammesDansProduit(List<string> produitIds, bool lectureSeule)
        {
            return ProduitRep.ObtenirGammesProduits(produitIds, lectureSeule);
        }

        public IQueryable<Produit> ObtenirProduitsReferencesHorsGamme(int familleId, bool gammesActivesSeulement, DateTime date, bool lectureSeule)
        {
            // Ids of products in any gamme, or only in active gammes, loaded into memory.
            var q = ContexteDb.ProduitGammes.AsNoTracking().Include(x => x.Gamme);
            if (gammesActivesSeulement) q = q.Where((x) => x.Gamme.Actif);
            var idsEnGamme = q.Select(x => x.ProduitId).ToList();
            // Keeps the family's active references valid at the date (both bounds inclusive) that
            // are in no gamme. Rows that are not product level, such as categories, are kept even
            // when listed in a gamme.
            var r = ContexteDb.ProduitsReferences.Where(
                x => (idsEnGamme.Contains(x.Id) == false || x.Hierarchie != EHierarchieProduit.Produit) && x.FamilleId == familleId && x.Actif && x.DateDebut<=date && x.DateFin>=date);

            if (lectureSeule) r = r.AsNoTracking();
            return r;
        }

        public List<ProduitGamme> ObtenirProduitGammes(int familleId)
        {
            return ContexteDb.ProduitGammes.Include(x => x.Produit).Include(x => x.Gamme).Where(x => x.Produit.FamilleId == familleId).ToList();
        }
        /// <summary>
        /// Envoi la liste avec les produits et les categories ajoutees sur la gamme
        /// </summary>
        public List<Produit> EnrichirListeProduitGamme(List<Produit> produits, DateTime? dateActivite)
        {
            // Returns the products with header rows inserted for display. Products are sorted by
            // family then Indice. Each family change inserts a family row with Id
            // "familleId-code", and each product is preceded by its nearest lower-indexed category
            // when it differs from the last one inserted. For example, products 15 and 25 with
            // categories at 10 and 20 give: family, category 10, product 15, category 20, product
            // 25.
            if (produits.Count == 0)
                return produits;
            var idFamilles = produits.Select(x => x.FamilleId).Distinct().ToList();
            var familles = ObtenirFamilles(idFamilles, true);
            var listeFinale = produits.OrderBy(x => x.FamilleId).ThenBy(x => x.Indice).ToList();

            // All categories valid at the date, highest Indice first, so First below finds the
            // closest one before a product.
            var ltous = ObtenirListeProduitGlobalParDapper(dateActivite).Where(x => x.Hierarchie == EHierarchieProduit.Categorie).OrderByDescending(x => x.Indice).ToList();
            var familleEnCours = -1;
            var produitEnCours = "";

            // on ecrit le nom des familles
            for (int index = 0; index < listeFinale.Count; index++)
            {
                if (listeFinale[index].FamilleId != familleEnCours)
                {
                    //on a changé de famille
                    familleEnCours = listeFinale[index].FamilleId;
                    var nomFamille = familles.Single(x => x.FamilleId == familleEnCours);
                    listeFinale.Insert(index, new Produit(familleEnCours, nomFamille.Nom, EHierarchieProduit.Categorie)
                    {
                        // On genere un numero avec le code famille et le nom de la famille
                        Id = $"{nomFamille.FamilleId}-{nomFamille.Code}"
                    });
                    // After an insertion the index moves on, so the same product is checked again
                    // at its new position.
                    index++;
                }
                //On a donc une sous cat.
                var sscat = ltous.First(x => x.FamilleId == familleEnCours && x.Indice < listeFinale[index].Indice);
                // First throws if a product has no category before it in its family.
                if (sscat.Id != produitEnCours)
                {
                    produitEnCours = sscat.Id;
                    listeFinale.Insert(index, new Produit(familleEnCours, sscat.Designation, EHierarchieProduit.SousCategorie)
                    {
                        Id = sscat.Id
                    });
                    index++;
                }
            }
            return listeFinale;
        }
        #endregion

        /// <summary>
        /// One grid line per product. Each supplier-keyed dictionary holds one cell kind. The
        /// constructor seeds every supplier with defaults (marker price, tariff id "-1", empty
        /// texts, zeros), so every supplier column exists even without a tariff.
        /// </summary>
        private class LigneProduit
        {
            public LigneProduit(ProduitMercuriale produit, IEnumerable<FournisseurAbstrait> fournisseurs)
            {
                ProduitId = produit.ProduitId;
                Hierarchie = produit.Hierarchie;
                Designation = produit.Designation;
                UC = produit.UC;
                Code = produit.Code;
                Type = produit.TypeProduit;
                DateDebut = produit.DateDebut;
                IdTarifParFournisseur = new Dictionary<int, string>();
                PrixFinalParFournisseur = new Dictionary<int, decimal>();
                ReferenceParFournisseur = new Dictionary<int, string>();
                MarqueParFournisseur = new Dictionary<int, string>();
                TypeTarifParFournisseur = new Dictionary<int, int>();
                foreach (var fournisseur in fournisseurs)
                {
                    PrixFinalParFournisseur.Add(fournisseur.FournisseurId, PrixPasFourni);
                    IdTarifParFournisseur.Add(fournisseur.FournisseurId, "-1");
                    ReferenceParFournisseur.Add(fournisseur.FournisseurId, string.Empty);
                    MarqueParFournisseur.Add(fournisseur.FournisseurId, string.Empty);
                    // DesignationParFournisseur and PCBParFournisseur are created by property
                    // initializers, which run before the constructor body, so adding to them here
                    // is valid.
                    DesignationParFournisseur.Add(fournisseur.FournisseurId, string.Empty);
                    TypeTarifParFournisseur.Add(fournisseur.FournisseurId, 0);
                    PCBParFournisseur.Add(fournisseur.FournisseurId, 0);
                }
            }

            public Dictionary<int, string> DesignationParFournisseur { get; } = new Dictionary<int, string>();
            public Dictionary<int, decimal> PCBParFournisseur { get; } = new Dictionary<int, decimal>();
            public string Code { get; }
            public string Designation { get; }
            public EHierarchieProduit Hierarchie { get; }
            public string Type { get; }
            public Dictionary<int, string> IdTarifParFournisseur { get; }
            public Dictionary<int, decimal> PrixFinalParFournisseur { get; }
            public string ProduitId { get; }
            public string UC { get; }
            public DateTime? DateDebut { get; }
            public Dictionary<int, string> ReferenceParFournisseur { get; }
            public Dictionary<int, string> MarqueParFournisseur { get; }
            public Dictionary<int, int> TypeTarifParFournisseur { get; }
        }

        /// <summary>
        /// Represente un tarif
        /// </summary>
        [DebuggerDisplay("{ProduitId} {Designation}")]
        private class ProduitMercuriale
        {
            /// <summary>
            /// Filled from SQL columns matched by name. No template selects Code, so it is null
            /// except in filler rows. TarifPCB and TarifDesignation are filled only when the column
            /// layout rewrote the select list.
            /// </summary>
            public string Code { get; set; }
            public string Designation { get; set; }
            /// <summary>
            /// Both flags come from the discriminator text, which decides whether the price is used
            /// as stored or recalculated with the rate.
            /// </summary>
            public bool EstProduitClient => TypeProduit == "ProduitClient";
            public bool EstProduitLocal => TypeProduit == "ProduitLocal";
            public int? FournisseurId { get; set; }
            public EHierarchieProduit Hierarchie { get; set; }
            public int Indice { get; set; }
            public decimal? PrixAchat { get; set; }
            public string ProduitId { get; set; }
            public string TarifId { get; set; }
            /// <summary>
            /// Marche ou ProduitClient
            /// </summary>
            public string TypeProduit { get; set; }
            public string UC { get; set; }
            public string TarifReference { get; set; }
            public string TarifMarque { get; set; }
            /// <summary>
            /// Nullable because the left join leaves every tariff column empty for a product with
            /// no matching tariff.
            /// </summary>
            public int? TypeTarif { get; set; }

            public DateTime? DateDebut { get; set; }
            public decimal? TarifPCB { get; set; }
            public string TarifDesignation { get; set; }
        }
    }
}
