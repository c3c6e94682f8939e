/*
 * Reads and writes product rows of the Entity Framework context held by the base Repository, for
 * the Produit, ProduitClient and ProduitLocal kinds, along with families, ranges (Gamme) and the
 * product-to-range links. Adding or modifying a product mostly follows one path. GererIndice gives
 * the product a position when none is set, the row is saved, and when a position was supplied
 * CorrigerIndiceProduit resolves clashes and renumbers the family from 1. The Dapper methods write
 * through the context's SQL connection and current transaction, outside change tracking, and
 * record their audit entries by hand with AjouterAuditPour. Most queries come back as IQueryable
 * so callers can compose them further, and lectureSeule turns on AsNoTracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Produit;
using System.Data.Entity;
using IxneRo.Exceptions;
using IxneRo.Interface;
using IxneRo;
using System.Data.Entity.Core;
using VELTAVIK_EF.Audit;
using MercuDynDonnees.Modeles.Utilisateur;
using Dapper.Contrib.Extensions;
using TrackerEnabledDbContext.Common.Models;
using MercuDynDonnees.Domaines;
using Dapper;

namespace MercuDynDonnees.Repositories
{
    /// <summary>
    /// Every method uses the one context given to the constructor. Each SaveChanges here therefore
    /// also commits any other pending changes tracked by that context.
    /// </summary>
    public class ProduitRepository : Repository
    {
        public ProduitRepository(MercuDynContexte contexteDb) : base(contexteDb) { }

        /// <summary>
        /// Adds a client product and returns its Id. When neDoitPasAvoirIdProduit is false, an Id
        /// supplied by the caller is kept. An empty Id is always generated from the user and a
        /// counter. Throws InvalidOperationException when an Id is given while forbidden, or when
        /// FamilleId is below 1.
        /// </summary>
        public string AjouterProduitClient(ProduitClient produit, bool neDoitPasAvoirIdProduit = true)
        {
            #region Vérifier que Id produit n'est pas indiqué et Famille est indiquée
            if (neDoitPasAvoirIdProduit && !string.IsNullOrEmpty(produit.Id))
            {
                throw new InvalidOperationException("L'Id de produit ne doit pas être indiqué");
            }
            if (produit.FamilleId < 1)
            {
                throw new InvalidOperationException("La famille doit être indiquée");
            }
            #endregion

            #region Générer l'Id
            if (string.IsNullOrEmpty(produit.Id))
            {
                // The number given to GenererId is how many client products the family has in
                // total, across all users. Products deactivated with SupprimerProduitClient are
                // still counted, because they are never removed. If the resulting Id is already
                // taken, the number is raised until a free Id is found.
                var numero = ContexteDb.Produits.OfType<ProduitClient>().Count(x=>x.FamilleId==produit.FamilleId);
                produit.Id = produit.GenererId(produit.UtilisateurId, numero.ToString());
                // The existence check runs one database query per attempt and looks at products of
                // every kind, not only client products. So a generated Id is also rejected when a
                // Produit or ProduitLocal already uses it.
                while (ContexteDb.Produits.Any(x => x.Id == produit.Id))
                {
                    produit.Id = produit.GenererId(produit.UtilisateurId, (++numero).ToString());
                }
            }
            #endregion

            #region Gérer l'indice (soit on ne met rien soit on met entre indice du dernier et 0)
            // The candidates are this user's off-market rows, and GererIndice narrows them to the
            // same family. horsIndice is true when the product arrived without a position (Indice
            // 0 or below) and was given one here. In that case the clash handling and renumbering
            // below are skipped.
            var horsIndice = GererIndice(produit, ContexteDb.ProduitsHorsMarche.Where(x => x.UtilisateurId == produit.UtilisateurId));
            #endregion

            #region Sauvegarder
            // A blank or whitespace designation is stored as null rather than as an empty string.
            if (string.IsNullOrWhiteSpace(produit.Designation))
            {
                produit.Designation = null;
            }
            ContexteDb.Produits.Add(produit);
            // Formater runs after Add but before SaveChanges, so whatever it changes on the
            // tracked entity is part of the insert.
            produit.Formater();
            ContexteDb.SaveChanges();
            #endregion

            #region Gérer la correction d'indices
            if (!horsIndice)
            {
                // This runs only when the caller supplied the position, because that position may
                // equal an existing row's. The existing row is pushed down by one, then this
                // user's client products in the family are renumbered 1, 2, 3 and so on.
                CorrigerIndiceProduit(ContexteDb.ProduitsHorsMarche.Where(x => x.FamilleId == produit.FamilleId && x.UtilisateurId == produit.UtilisateurId), produit, null);
            }
            #endregion

            return produit.Id;
        }

        /// <summary>
        /// Returns the ranges linked to any of the given product Ids through ProduitGammes. No
        /// Distinct is applied, so a range linked to several of the products comes back once per
        /// link.
        /// </summary>
        internal IQueryable<Gamme> ObtenirGammesProduits(List<string> idProduits, bool lectureSeule)
        {
            var query = ContexteDb.ProduitGammes.Where(x => idProduits.Contains(x.ProduitId)).Include(x => x.Gamme).Select(x => x.Gamme);

            if (lectureSeule)
            {
                query = query.AsNoTracking();
            }

            return query;
        }

        /// <summary>
        /// This overload always passes a non-null date, so the shared static query always applies
        /// its date and Actif filter.
        /// </summary>
        internal IQueryable<ProduitAbstrait> ObtenirProduitsGammes(List<int> idGammes, DateTime date, bool lectureSeule)
        {
            return ObtenirProduitsGammes(idGammes, date, lectureSeule, ContexteDb);
        }

        /// <summary>
        /// With a supplier Id, the result keeps only products whose family appears in that
        /// supplier's FournisseurRefSurFamilles rows. Those family Ids are loaded into memory first
        /// (ToList), then sent back as a Contains filter. A null supplier gives the unfiltered
        /// range query.
        /// </summary>
        internal IQueryable<ProduitAbstrait> ObtenirProduitsGammes(int? fournisseurId, List<int> idGammes, DateTime date, bool lectureSeule)
        {
            if (fournisseurId == null)
            {
                return ObtenirProduitsGammes(idGammes, date, lectureSeule, ContexteDb);
            }


            var familles = ContexteDb.FournisseurRefSurFamilles
                .Where(x => x.FournisseurId == fournisseurId)
                .Select(x => x.FamilleId)
                .Distinct().ToList();

            var produitsGammes = ObtenirProduitsGammes(idGammes, date, lectureSeule, ContexteDb).Where(x => familles.Contains(x.FamilleId));


            return produitsGammes;

        }


        #region Ajouter
        /// <summary>
        /// Same checks as AjouterProduitClient. Here the Id comes from the parameterless GenererId
        /// with no uniqueness loop, and positions are computed among all local products, which
        /// GererIndice narrows to the family.
        /// </summary>
        public string AjouterProduitLocal(ProduitLocal produit, bool neDoitPasAvoirIdProduit = true)
        {
            #region Vérifier que Id produit n'est pas indiqué et Famille est indiquée
            if (neDoitPasAvoirIdProduit && !string.IsNullOrEmpty(produit.Id))
            {
                throw new InvalidOperationException("L'Id de produit ne doit pas être indiqué");
            }
            if (produit.FamilleId < 1)
            {
                throw new InvalidOperationException("La famille doit être indiquée");
            }
            #endregion

            #region Générer l'Id
            if (string.IsNullOrEmpty(produit.Id))
            {
                produit.Id = produit.GenererId();
            }
            #endregion

            #region Gérer l'indice (soit on ne met rien soit on met entre indice du dernier et 0)
            var horsIndice = GererIndice(produit, ContexteDb.Produits.OfType<ProduitLocal>());
            #endregion

            #region Sauvegarder
            ContexteDb.Produits.Add(produit);
            produit.Formater();
            ContexteDb.SaveChanges();
            #endregion

            #region Gérer la correction d'indices
            if (!horsIndice)
            {
                CorrigerIndiceProduit(ContexteDb.Produits.OfType<ProduitLocal>().Where(x => x.FamilleId == produit.FamilleId), produit, null);
            }
            #endregion

            return produit.Id;
        }
        /// <summary>
        /// A suffixeProduitId of -1 means no suffix was given: the next free suffix is looked up,
        /// and the row is saved and renumbered at once. Any other value is batch mode, used by
        /// AjouterProduits: the row is only added to the context, and saving and renumbering are
        /// left to the caller. With genererId false the supplied Id is kept after checking that no
        /// product of any kind uses it. An empty Id in that case falls back to generation.
        /// </summary>
        public string AjouterProduit(Produit produit, int suffixeProduitId = -1, bool genererId = true)
        {
            #region Vérifier que Id produit n'est pas indiqué et Famille est indiquée
            var suffixeProduitIdAFournir = !(suffixeProduitId == -1);
            if (!genererId)
            {
                if (string.IsNullOrWhiteSpace(produit.Id))
                {
                    genererId = true;
                }
                else
                {
                    var alreadyExist = ContexteDb.Produits.Any(x => x.Id == produit.Id);
                    if (alreadyExist)
                        throw new InvalidOperationException("L'Id de produit indiqué est déjà existant, il doit être unique");
                }
            }

            // This also covers genererId left true by the caller while an Id is already set.
            if (genererId && !string.IsNullOrWhiteSpace(produit.Id))
            {
                throw new InvalidOperationException("L'Id de produit ne doit pas être indiqué");
            }

            if (produit.FamilleId < 1)
            {
                throw new InvalidOperationException("La famille doit être indiquée");
            }
            #endregion
            #region Générer l'Id de produit
            if (!suffixeProduitIdAFournir)
            {
                suffixeProduitId = ObtenirProchainSuffixeProduitId(produit.FamilleId);
            }

            // Single throws when no family has this Id. The Code is read even when the Id is not
            // generated.
            var famille = ContexteDb.Familles.Single(x => x.FamilleId == produit.FamilleId).Code;
            if (genererId)
            {
                produit.Id = produit.GenererId(famille, suffixeProduitId);
            }
            #endregion

            #region Gérer l'indice (soit on ne met rien soit on met entre indice du dernier et 0)
            // indiceNonModifie is true when the product had no position and received one here.
            // Only a supplied position needs clash handling.
            var indiceNonModifie = GererIndice(produit, ContexteDb.Produits.OfType<Produit>());
            #endregion

            #region Sauvegarder
            produit.Formater();
            ContexteDb.Produits.Add(produit);
            // In batch mode the row stays pending in the context until AjouterProduits calls
            // SaveChanges once. Database queries, such as the Any check above, do not see pending
            // rows.
            if (!suffixeProduitIdAFournir)
            {
                ContexteDb.SaveChanges();
            }
            #endregion

            #region Gérer la correction d'indices
            // Renumbering needs the row to be saved, so it is skipped in batch mode as well as
            // when the position was assigned here.
            if (!suffixeProduitIdAFournir && !indiceNonModifie)
            {
                CorrigerIndiceProduit(ContexteDb.Produits.OfType<Produit>().Where(x => x.FamilleId == produit.FamilleId), produit, null);
            }
            #endregion

            return produit.Id;
        }

        /// <summary>
        /// Inserts one Produit through Dapper without the EF change tracker. Nothing is generated
        /// here, so the Id and Indice must already be set. No renumbering follows.
        /// </summary>
        public string AjouterUnProduitParDapper(Produit produit, string codeFamille)
        {
            if (produit.FamilleId < 1)
            {
                throw new InvalidOperationException("La famille doit être indiquée");
            }
            produit.Formater();
            AjouterProduitEnBaseParDapper(produit);
            return produit.Id;
        }

        /// <summary>
        /// The Id is always generated here, and an Id already set is rejected. With ajoutMultiple
        /// true the row is only added to the context, and AjouterProduitsLocaux saves and renumbers
        /// afterward.
        /// </summary>
        public string AjouterProduit(ProduitLocal produitLocal, bool ajoutMultiple)
        {
            #region Vérifier que Id produit n'est pas indiqué et Famille est indiquée
            if (!string.IsNullOrEmpty(produitLocal.Id))
            {
                throw new InvalidOperationException("L'Id de produit ne doit pas être indiqué");
            }
            if (produitLocal.FamilleId < 1)
            {
                throw new InvalidOperationException("La famille doit être indiquée");
            }
            #endregion

            #region Générer l'Id de produit
            produitLocal.Id = produitLocal.GenererId();
            #endregion

            #region Gérer l'indice (soit on ne met rien soit on met entre indice du dernier et 0)
            // When AjouterProduitsLocaux has already replaced a zero Indice with a position, no
            // lookup happens here and horsIndice is false.
            var horsIndice = GererIndice(produitLocal, ContexteDb.Produits.OfType<ProduitLocal>());
            #endregion

            #region Sauvegarder
            produitLocal.Formater();
            ContexteDb.Produits.Add(produitLocal);
            if (!ajoutMultiple)
            {
                ContexteDb.SaveChanges();
            }
            #endregion

            #region Gérer la correction d'indices
            if (!ajoutMultiple && !horsIndice)
            {
                // The set being renumbered here covers the family's ProduitLocal entries, as in
                // AjouterProduitLocal.
                CorrigerIndiceProduit(ContexteDb.Produits.OfType<ProduitLocal>().Where(x => x.FamilleId == produitLocal.FamilleId), produitLocal, null);
            }
            #endregion

            return produitLocal.Id;
        }

        /// <summary>
        /// Adds a batch of Produit rows that must all share one family. An empty list does nothing.
        /// Suffixes come from a single lookup and increase by one per product. For example, with
        /// next suffix 7, three products get suffixes 7, 8 and 9. One SaveChanges commits the whole
        /// batch, and with corrigerIndice the family is then renumbered from 1.
        /// </summary>
        public void AjouterProduits(IList<Produit> produits, bool genererId, bool corrigerIndice)
        {
            if (produits.Count == 0)
                return;

            var familleId = produits.First().FamilleId;
            if (produits.Any(x => x.FamilleId != familleId))
            {
                throw new InvalidOperationException("Tous les produits doivent être de la meme famille");
            }

            var prochainSuffixeProduitId = ObtenirProchainSuffixeProduitId(familleId);

            foreach (var produit in produits)
            {
                // Indice is set before the suffix increments. In the example above, products with
                // Indice 0 get positions 8, 9 and 10. A negative Indice is left for GererIndice to
                // replace.
                if (produit.Indice == 0)
                    produit.Indice = prochainSuffixeProduitId + 1;
                // Passing a suffix other than -1 puts AjouterProduit in batch mode, so it neither
                // saves nor renumbers.
                AjouterProduit(produit, prochainSuffixeProduitId++, genererId);
            }

            ContexteDb.SaveChanges();

            if (corrigerIndice)
            {
                // With no product given, the clash step is skipped and only the 1-to-n renumbering
                // runs.
                CorrigerIndiceProduit(ContexteDb.Produits.OfType<Produit>().Where(x => x.FamilleId == familleId), null, null);
            }
        }

        /// <summary>
        /// All checks run over the whole list before the first insert, so a failing check inserts
        /// nothing. Products are then inserted one at a time through Dapper, with no SaveChanges
        /// and no renumbering.
        /// </summary>
        public void AjouterProduitsParDapper(IList<Produit> produits, FamilleOuGamme f)
        {
            if (produits.Count == 0)
                return;

            if (produits.Any(x => x.FamilleId != f.Id))
                throw new InvalidOperationException("Tous les produits doivent être de la meme famille");

            if (produits.Any(x => String.IsNullOrWhiteSpace(x.Id)))
                throw new InvalidOperationException("Tous les produits doivent avoir un Id");

            if (produits.Any(x => x.Indice == 0))
                throw new InvalidOperationException("Tous les produits doivent avoir un Indice");

            foreach (var produit in produits)
            {
                AjouterUnProduitParDapper(produit, f.Code);
            }
        }

        /// <summary>
        /// The products may span several families. A product with Indice 0 gets its list position
        /// plus one, so Indice values 0, 5, 0 become 1, 5, 3. One SaveChanges commits everything,
        /// then each distinct family's local products are renumbered from 1.
        /// </summary>
        public void AjouterProduitsLocaux(IList<ProduitLocal> produitsLocaux)
        {
            if (produitsLocaux.Count == 0)
                return;

            var familles = produitsLocaux.Select(x => x.FamilleId).Distinct().ToList();

            int indice = 0;
            foreach (var produit in produitsLocaux)
            {
                if (produit.Indice == 0)
                    produit.Indice = indice + 1;
                AjouterProduit(produit, true);
                indice++;
            }

            ContexteDb.SaveChanges();
            foreach (var id in familles)
            {
                CorrigerIndiceProduit(ContexteDb.Produits.OfType<ProduitLocal>().Where(x => x.FamilleId == id), null, null);
            }
        }


        /// <summary>
        /// When Indice is 0 or below, the product gets ObtenirNouvelIndice's result over the Indice
        /// values of the given rows in its family, and the method returns true. Otherwise Indice is
        /// left as is and it returns false. The lookup is an AsNoTracking database query, so rows
        /// only pending in the context are not counted.
        /// </summary>
        private bool GererIndice(ProduitAbstrait produit, IQueryable<ProduitAbstrait> queryable)
        {
            var indiceADefaut = produit.Indice <= 0;
            if (indiceADefaut) //Si l'indice n'est pas renseigné, on ajoute avant 0
            {
                var prochainIndice = queryable.AsNoTracking().Where(x => x.FamilleId == produit.FamilleId).Select(x => x.Indice).ObtenirNouvelIndice();
                produit.Indice = prochainIndice;
            }
            return indiceADefaut;
        }

        /// <summary>
        /// Works in two steps. First, when produit is given and another row in queryable shares its
        /// Indice, each such row is moved and saved. Second, every row in queryable is renumbered
        /// 1, 2, 3 and so on, in Indice order, and saved. The second step closes gaps and breaks
        /// any remaining ties.
        /// </summary>
        private void CorrigerIndiceProduit(IQueryable<ProduitAbstrait> queryable, ProduitAbstrait produit, int? ancienIndice, bool triDescendant = true)
        {
            #region En cas d'ajout ou de modification, on gère si ce nouvel éléments a le même indice qu'un autre : on le met entre son ancien et son nouvel indice
            if (produit != null)
            {
                // The count includes produit itself, which callers save before calling, so more
                // than one means a real clash.
                if (queryable.Count(x => x.Indice == produit.Indice) > 1)
                {
                    var queryCausant = queryable.Where(x => x.Id != produit.Id && x.Indice == produit.Indice);
                    foreach (IAvecIndice item in queryCausant)
                    {
                        if (ancienIndice != null)
                        {
                            // When the product moved down by exactly one place, the clashing row
                            // takes the old position, which swaps the two. Example: a move from 3
                            // to 4 sends the row at 4 to 3. A move from 3 to 6 instead sends the
                            // row at 6 to 7, and the renumbering then closes the gap at 3.
                            var avant = produit.Indice - ancienIndice == 1;
                            if (avant)
                            {
                                item.Indice = (int)ancienIndice;
                                continue;
                            }
                        }
                        item.Indice++;
                    }
                    ContexteDb.SaveChanges();
                }
            }
            #endregion

            #region on corrige les indices de 0 à n sans "2" manquant
            // Ties on Indice are broken by UpdatedAt: newest first by default, oldest first when
            // triDescendant is false. Example: Indice values 1, 2, 2, 5 become 1, 2, 3, 4.
            var familleQuery = triDescendant ? queryable.OrderBy(x => x.Indice).ThenByDescending(x => x.UpdatedAt) : queryable.OrderBy(x => x.Indice).ThenBy(x => x.UpdatedAt);
            var indice = 1;
            foreach (var prod in familleQuery)
            {
                prod.Indice = indice++;
            }
            ContexteDb.SaveChanges();
            #endregion
        }
        #endregion

        /// <summary>
        /// Takes the family's Produit whose Id starts with the family Code and does not contain
        /// NEW, picking the largest Id in string order. It returns the integer after that Id's
        /// first three characters plus one, so an Id such as XYZ041 gives 42. The result is 0 when
        /// the family has no such product. Convert.ToInt32 throws when that part is not a number.
        /// </summary>
        private int ObtenirProchainSuffixeProduitId(int familleId)
        {
            //Recherche du plus grand autre élément de la famille
            var codeFamille = ContexteDb.Familles.Single(x => x.FamilleId == familleId).Code;
            var produitDeMaxId = ContexteDb.Produits.OfType<Produit>().Where(x => x.FamilleId == familleId &&
                                                                                         x.Id.StartsWith(codeFamille) &&
                                                                                         !x.Id.Contains("NEW")).OrderByDescending(x => x.Id).FirstOrDefault();
            //Si la famille n'a pas de produit, id=0 , sinon, on prend le maxouf+1
            var res = produitDeMaxId != null ? Convert.ToInt32(produitDeMaxId.Id.Substring(3)) + 1 : 0;
            return res;
        }


        #region Obtenir par id
        /// <summary>
        /// Returns null when no product of any kind has the Id.
        /// </summary>
        internal ProduitAbstrait ObtenirProduit(string id, bool lectureSeule = false)
        {
            var query = ContexteDb.Produits.AsQueryable();

            if (lectureSeule)
                query = query.AsNoTracking();

            return query.FirstOrDefault(x => x.Id == id);
        }

        internal ProduitAbstrait ObtenirProduitAvecIngredient(string id, bool lectureSeule = false)
        {
            var query = ContexteDb.Produits.Include(x => x.Ingredient);

            if (lectureSeule)
            {
                query = query.AsNoTracking();
            }

            return query.FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// Ids that match no product are simply absent from the result. No error is raised.
        /// </summary>
        public IQueryable<ProduitAbstrait> ObtenirProduits(List<string> produitsId, bool lectureSeule)
        {
            IQueryable<ProduitAbstrait> query = ContexteDb.Produits.Where(p => produitsId.Contains(p.Id));

            if (lectureSeule)
            {
                query = query.AsNoTracking();
            }

            return query;
        }

        /// <summary>
        /// First throws InvalidOperationException when no product has the Id.
        /// </summary>
        internal string ObtenirDesignationAGAP(string id)
        {
            return ContexteDb.Produits.First(x => x.Id == id).Designation;
        }

        internal ProduitClient ObtenirProduitClient(string id)
        {
            // Returns null both when the Id is unknown and when it belongs to another product
            // kind.
            return ContexteDb.Produits.OfType<ProduitClient>().FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// A soft delete: the row stays and only Actif becomes false. Setting the state to Modified
        /// marks every property, so all columns of p are written back, not only Actif. Positions
        /// are not renumbered.
        /// </summary>
        internal void SupprimerProduitClient(ProduitClient p)
        {
            p.Actif = false;
            ContexteDb.Entry(p).State = EntityState.Modified;
            ContexteDb.SaveChanges();
        }

        internal ProduitLocal ObtenirProduitLocal(string id)
        {
            return ContexteDb.Produits.OfType<ProduitLocal>().FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// The same soft delete for local products. Every column of p is written back, and no
        /// renumbering happens.
        /// </summary>
        internal void SupprimerProduitLocal(ProduitLocal p)
        {
            p.Actif = false;
            ContexteDb.Entry(p).State = EntityState.Modified;
            ContexteDb.SaveChanges();
        }
        #endregion
        #region Modifier
        /// <summary>
        /// Saves a client product that is not tracked yet, writing all its columns. Formater and
        /// the position lookup run before Attach. No ancienIndice is passed, so a clashing row is
        /// always pushed down by one rather than swapped.
        /// </summary>
        internal void Modifier(ProduitClient produit)
        {
            produit.Formater();

            var horsIndice = GererIndice(produit, ContexteDb.ProduitsHorsMarche.Where(x => x.UtilisateurId == produit.UtilisateurId));

            ContexteDb.Produits.Attach(produit);
            ContexteDb.Entry(produit).State = EntityState.Modified;
            ContexteDb.SaveChanges();

            if (!horsIndice)
            {
                CorrigerIndiceProduit(ContexteDb.Produits.OfType<ProduitClient>().Where(x => x.FamilleId == produit.FamilleId && x.UtilisateurId == produit.UtilisateurId), produit, null);
            }
        }

        /// <summary>
        /// Shifts each listed client product's Indice by deplacement, saving after each one, then
        /// renumbers. The family and user come from the first Id only. Single throws when an Id
        /// matches no client product. An empty list changes nothing. Example: rows at 1, 2, 3 with
        /// the third moved by -1 give 1, 2, 2, and the renumbering then orders the tie.
        /// </summary>
        public void ModifierIndiceProduitsClients(List<string> ids, int deplacement)
        {
            int idFamille = -1;
            int? idUtilisateur = null;
            foreach (var Id in ids)
            {
                var pc = ContexteDb.Produits.OfType<ProduitClient>().Single(x => x.Id == Id);
                if (idFamille == -1)
                {
                    idFamille = pc.FamilleId;
                    idUtilisateur = pc.UtilisateurId;
                }
                pc.Indice += deplacement;
                ContexteDb.SaveChanges();
            }
            if (idFamille != -1)
            {
                // The renumbering runs over the client products of the family found in idFamille
                // and of the same user. When products move up (deplacement below 0), the most recently
                // updated row comes first among ties.
                CorrigerIndiceProduit(ContexteDb.Produits.OfType<ProduitClient>().Where(x => x.FamilleId == idFamille && x.UtilisateurId == idUtilisateur), null, null, deplacement < 0);
            }
        }

        /// <summary>
        /// A Produit source fills positions from Produit rows and a ProduitClient source from
        /// ProduitClient rows. A ProduitLocal source uses destination cast as ProduitLocal. Each case
        /// fills its position after the source position is copied.
        /// </summary>
        internal void Modifier(ProduitMinimum source, ProduitAbstrait destination) //lance une exception si pas possible
        {
            // horsIndice starts true, so a source of none of the three kinds skips renumbering
            // entirely.
            var horsIndice = true;
            int? ancienIndice = null;
            Produit ancienProd = source as Produit;
            ProduitClient ancienProdClient = source as ProduitClient;
            ProduitLocal ancienProdLocal = source as ProduitLocal;
            var estProduit = ancienProd != null;
            var estClient = ancienProdClient != null;
            var estLocal = ancienProdLocal != null;
            //tous les Produit
            destination.Designation = source.Designation;

            var familleId = destination.FamilleId;
            destination.UC = source.UC;
            destination.TauxTVA = source.TauxTVA;
            destination.Grammage = source.Grammage;

            // An unset hierarchy in the source keeps the destination's current value.
            if (source.Hierarchie != default(EHierarchieProduit))
            {
                destination.Hierarchie = source.Hierarchie; //pour ne pas écraser une donnée par du null
            }

            //ProduitAbstrait
            if (source is ProduitAbstrait sProd)
            {
                // Reads the position as the context loaded it, before the assignment below. This
                // requires destination to be tracked by ContexteDb.
                ancienIndice = (int)ContexteDb.Entry(destination).OriginalValues["Indice"];
                destination.Indice = sProd.Indice;
                destination.Actif = sProd.Actif;
            }
            //Produit
            var destinationProd = destination as Produit;
            if (ancienProd != null)
            {
                // When the source carries no position (0 or below), the destination gets a new one
                // among its family's rows of the same kind. For client products only the source
                // user's rows are candidates.
                horsIndice = GererIndice(destinationProd, ContexteDb.Produits.OfType<Produit>());
            }
            if (ancienProdClient != null)
            {
                horsIndice = GererIndice(destination as ProduitClient, ContexteDb.ProduitsHorsMarche.Where(x => x.UtilisateurId == ancienProdClient.UtilisateurId));
            }
            if (ancienProdLocal != null)
            {
                horsIndice = GererIndice(destination as ProduitLocal, ContexteDb.Produits.OfType<ProduitLocal>());
            }
            // Dates, top flag, ingredient and extra data are copied only when both source and
            // destination are Produit.
            if (destinationProd != null && estProduit)
            {
                destination.IngredientId = ancienProd.IngredientId;
                destinationProd.DateDebut = ancienProd.DateDebut;
                destinationProd.DateFin = ancienProd.DateFin;
                destinationProd.EstTop = ancienProd.EstTop;
                destinationProd.DonneesSupplementaires = ancienProd.DonneesSupplementaires;
            }
            destination.Formater();
            // Marks every column modified, so the whole destination is written, not only the
            // copied fields.
            ContexteDb.Entry(destination).State = EntityState.Modified;
            ContexteDb.SaveChanges();

            #region Gérer la correction d'indices
            // familleId was read from destination before any copying. FamilleId is never copied
            // from the source, so the family stays the same. The client and local branches pass
            // the source object, so clashes are found by its Id and Indice.
            if (!horsIndice)
            {
                if (estProduit)
                    CorrigerIndiceProduit(ContexteDb.Produits.OfType<Produit>().Where(x => x.FamilleId == familleId), destinationProd, ancienIndice);
                else if (estClient)
                    CorrigerIndiceProduit(ContexteDb.Produits.OfType<ProduitClient>().Where(x => x.FamilleId == familleId && x.UtilisateurId == ancienProdClient.UtilisateurId), ancienProdClient, ancienIndice);
                else if (estLocal)
                    CorrigerIndiceProduit(ContexteDb.Produits.OfType<ProduitLocal>().Where(x => x.FamilleId == familleId), ancienProdLocal, ancienIndice);
                else
                    throw new InvalidOperationException("Type de produit inconnu pour gestion de son indice");
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Adds a family filter to the owner query below, after any AsNoTracking.
        /// </summary>
        public IQueryable<ProduitClient> ObtenirListeProduitHorsMarchePourFamille(int familleId, int userId, int? userParentId, bool lectureSeule)
        {
            return ObtenirListeProduitHorsMarche(userId, userParentId, lectureSeule).Where(x => x.FamilleId == familleId);
        }

        /// <summary>
        /// With userParentId, the parent's client products are included alongside the user's own.
        /// No Actif filter is applied, so deactivated products are returned too.
        /// </summary>
        public IQueryable<ProduitClient> ObtenirListeProduitHorsMarche(int userId, int? userParentId, bool lectureSeule)
        {
            var queryProduitsHorsMarche = ContexteDb.Produits.OfType<ProduitClient>();
            if (userParentId.HasValue)
            {
                queryProduitsHorsMarche = queryProduitsHorsMarche.Where(p => p.UtilisateurId == userId || p.UtilisateurId == userParentId);
            }
            else
            {
                queryProduitsHorsMarche = queryProduitsHorsMarche.Where(p => p.UtilisateurId == userId);
            }

            if (lectureSeule)
                queryProduitsHorsMarche = queryProduitsHorsMarche.AsNoTracking();

            return queryProduitsHorsMarche;
        }

        /// <summary>
        /// Families are checked first, so an Id that matches both a family and a range is treated
        /// as a family. An Id that matches neither throws ObjectNotFoundException. The date filter
        /// uses the offset's clock time and is inclusive at both ends.
        /// </summary>
        public IOrderedQueryable<Produit> ObtenirListeProduitPourFamilleOuGamme(int familleOuGammeId, DateTimeOffset? dateConsideree)
        {
            IQueryable<Produit> queryListProduit;
            if (ContexteDb.Familles.Any(x => x.FamilleId == familleOuGammeId))
            {
                queryListProduit = ContexteDb.Produits.OfType<Produit>().Where(x => x.FamilleId == familleOuGammeId);
            }
            else if (ContexteDb.Gammes.Any(x => x.Id == familleOuGammeId))
            {
                queryListProduit = ContexteDb.ProduitGammes.Where(x => x.GammeId == familleOuGammeId).Select(x => x.Produit).OfType<Produit>().Distinct();        //Distinct nécessaire : OfType supprimait la duplication : effet de bord
            }
            else
            {
                throw new ObjectNotFoundException($"Il n'y a pas de famille ou de gamme qui corresponde à l'id {familleOuGammeId}");
            }

            if (dateConsideree != null)
            {
                DateTime date = dateConsideree.Value.DateTime;
                // ReSharper disable once PossibleInvalidOperationException
                queryListProduit = queryListProduit.Where(x => x.DateDebut <= date
                                                               && x.DateFin >= date);
            }

            return queryListProduit.OrderBy(x => x.Indice);
        }

        /// <summary>
        /// Returns active Produit rows ordered by Indice, filtered by date when one is given.
        /// </summary>
        public IOrderedQueryable<Produit> ObtenirListeProduitGlobal(DateTime? dateConsideree, bool lectureSeule, bool parDapper)
        {
            IQueryable<Produit> queryListProduit;
            if (parDapper)
            {
                var sql = "SELECT * from Produits where discriminator='Produit' and actif<>0";
                if (dateConsideree != null)
                {
                    sql += " and (DateDebut<=@datec and DateFin>@datec)";
                }
                sql += " order by Indice";

                // The Dapper path runs at once on the context's transaction with buffering
                // enabled. The rows are wrapped as an in-memory IQueryable, so they are not
                // tracked and lectureSeule has no effect here.
                queryListProduit = ContexteDb.SqlConnexion.Query<Produit>(sql, new { datec = dateConsideree }, ContexteDb.currentTran,true).AsQueryable();
            }
            else
            {
                queryListProduit = ContexteDb.Produits.OfType<Produit>().Where(x => x.Actif);

                if (lectureSeule)
                    queryListProduit = queryListProduit.AsNoTracking();

                if (dateConsideree != null)
                {
                    // ReSharper disable once PossibleInvalidOperationException
                    queryListProduit = queryListProduit.Where(x => x.DateDebut <= dateConsideree.Value && x.DateFin >= dateConsideree.Value);
                }
            }

            // For the Dapper result this OrderBy runs in memory over the loaded rows.
            return queryListProduit.OrderBy(x => x.Indice);
        }

        #region Supprimer
        /// <summary>
        /// Deletes the row for good, then renumbers the remaining products of the same kind in the
        /// family. TypeProduit is read before the delete. For client products the renumbered set
        /// covers the family across every user.
        /// </summary>
        public void SupprimerProduitDeBase(ProduitAbstrait produitAbstrait)
        {
            IQueryable<ProduitAbstrait> queryable = null;
            var typeProduit = produitAbstrait.TypeProduit;

            ContexteDb.Entry(produitAbstrait).State = EntityState.Deleted;
            ContexteDb.SaveChanges();

            if (typeProduit == "ProduitClient")
            {
                queryable = ContexteDb.Produits.OfType<ProduitClient>();
            }

            if (typeProduit == "Produit")
            {
                queryable = ContexteDb.Produits.OfType<Produit>();
            }
            if (typeProduit == "ProduitLocal")
            {
                queryable = ContexteDb.Produits.OfType<ProduitLocal>();
            }

            // The deleted entity's FamilleId and Indice are still readable in memory after
            // SaveChanges.
            CorrigerIndiceProduit(queryable.Where(x => x.FamilleId == produitAbstrait.FamilleId), produitAbstrait, null);
        }
        #endregion

        /// <summary>
        /// Loads a selection by Id and throws NonTrouveException when it is missing. When parentId
        /// owns the selection, it is returned at once. In every other case the callback decides.
        /// The method has no refusal path of its own: it returns the selection as soon as the
        /// callback returns, so any refusal must come from the callback throwing.
        /// </summary>
        public UtilisateurSelection VerifierDroitASelection(string selectionId, int? parentId, Action<UtilisateurSelection> verifierAutorisationSelection, bool lectureSeule)
        {
            var queryAvantTryCatch = ContexteDb.UtilisateurSelections.AsQueryable();
            if (lectureSeule)
            {
                queryAvantTryCatch = queryAvantTryCatch.AsNoTracking();
            }
            var e = queryAvantTryCatch.FirstOrDefault(x => x.Id == selectionId);
            if (e == null)
            {
                throw new NonTrouveException("La selection " + selectionId + " n'existe pas.");
            }

            //Si c'est le propriétaire parent qui vient choper la selection du sous-utilisateur => OK
            if (parentId != null && e.UtilisateurId == parentId) //Si c'est le propriétaire parent qui vient choper la selection du sous-utilisateur => OK
                return e;

            //sinon, on vérifie la délégation
            verifierAutorisationSelection(e);
            return e;
        }

        public int? PossesseurProduitClient(string id)
        {
            return ContexteDb.Produits.OfType<ProduitClient>().SingleOrDefault(x => x.Id == id)?.UtilisateurId; //SingleOrDefault pour ne pas lancer d'exception; si l'id n'existe pas => résultat null
        }


        /// <summary>
        /// Writes DateFin through SQL on the context's transaction and records one audit entry with
        /// the old and new dates as yyyy-MM-dd. The produit object is not changed, so its DateFin
        /// still holds the old value afterward.
        /// </summary>
        public void ModifierDateFinParDapper(Produit produit, DateTime dateFin)
        {
            var sql = @"Update Produits set DateFin=@DateFin where Id=@Id";
            
            var ancDate = produit.DateFin.ToString("yyyy-MM-dd");

            ContexteDb.SqlConnexion.Execute(sql, new { Id = produit.Id, DateFin = dateFin },ContexteDb.currentTran);

            //Pour l'audit
            ContexteDb.AjouterAuditPour(EventType.Modified, typeof(Produit).FullName, produit.Id,
                new List<ChampModifie>() { new ChampModifie("DateFin", ancDate, dateFin.Date.ToString("yyyy-MM-dd")) });
        }

        private void AjouterProduitEnBaseParDapper(Produit produit)
        {
            var champModifies = produit.Compare(null);
            string colonnes = "";
            colonnes += string.Join(",", champModifies.Select(x => x.Item1));
            colonnes += ",Discriminator";

            string valeurs = "";
            valeurs += string.Join(",", champModifies.Select(x => "@" + x.Item1));
            valeurs += ",'Produit'";

            string sql = $"INSERT INTO Produits ({colonnes}) VALUES ({valeurs})";

            object champValeur = Domaine.GenererObjetInsertUpdateDapper(champModifies);
            ContexteDb.SqlConnexion.Execute(sql, champValeur, ContexteDb.currentTran);

            //Pour l'audit
            ContexteDb.AjouterAuditPour(EventType.Added, typeof(Produit).FullName, produit.Id, champModifies);
        }

        /// <summary>
        /// Compares nouveau against ancien. When at least one field differs, Dapper.Contrib's
        /// Update writes nouveau to its row on the current transaction and the differences are
        /// audited. Returns whether a write happened. Nothing is written when the comparison finds
        /// no change.
        /// </summary>
        public bool ModifierProduitParDapper(Produit ancien, Produit nouveau)
        {
            var champModifies = nouveau.Compare(ancien);

            if (champModifies.Any())
            {
                ContexteDb.SqlConnexion.Update(nouveau, ContexteDb.currentTran);
                //Pour l'audit
                ContexteDb.AjouterAuditPour(EventType.Modified, typeof(Produit).FullName, nouveau.Id, champModifies);
                return true;
            }
            return false;
        }

        #region Familles
        /// <summary>
        /// Families are ordered by Nom. The active filter is applied before AsNoTracking, which
        /// does not change the result.
        /// </summary>
        public IOrderedQueryable<Famille> ObtenirFamilles(bool actifSeulement = false, bool lectureSeule = false)
        {
            IQueryable<Famille> queryFamilles = ContexteDb.Familles.AsQueryable();
            if (actifSeulement)
            {
                queryFamilles = queryFamilles.Where(x => x.Actif);
            }

            if (lectureSeule)
            {
                queryFamilles = queryFamilles.AsNoTracking();
            }
            return queryFamilles.OrderBy(x => x.Nom);
        }
        #endregion

        #region Gammes
        /// <summary>
        /// Adds the active filter on top of the read-only or tracked base query below.
        /// </summary>
        public IQueryable<Gamme> ObtenirGammes(bool actifSeulement, bool lectureSeule)
        {
            var query = ObtenirGammes(lectureSeule);
            if (actifSeulement)
            {
                query = query.Where(x => x.Actif);
            }

            return query;
        }

        public IQueryable<Gamme> ObtenirGammes(bool lectureSeule)
        {
            IQueryable<Gamme> queryGammes = ContexteDb.Gammes.AsQueryable();

            if (lectureSeule)
            {
                queryGammes = queryGammes.AsNoTracking();
            }

            return queryGammes;
        }
        #endregion

        #region Familles + Gammes
        /// <summary>
        /// Both queries run read-only and are loaded into memory. Families come first in the list,
        /// followed by ranges, each wrapped in FamilleOuGamme.
        /// </summary>
        public List<FamilleOuGamme> ObtenirFamillesEtGammes(bool actifSeulement)
        {
            var familles = ObtenirFamilles(actifSeulement, true).ToList()
                .Select(x => new FamilleOuGamme(x)).ToList();

            familles.AddRange(ObtenirGammes(actifSeulement, true).ToList()
                .Select(x => new FamilleOuGamme(x)).ToList());

            return familles;
        }
        #endregion

        /// <summary>
        /// On récupère les produits des gammes indiquées qui ont une date inhérente à la date d'activité indiquée.
        /// Si date d'activité indiquée à null, on ne filtre pas sur la date d'activité. Si idGammes indiquée à null, on ne sélectionne rien.
        /// Si idGammes indiqué à [-1], tous les produits des gammes seront récupérées sans tenir compte des idGammes
        /// </summary>
        /// <param name="idGammes"></param>
        /// <param name="dateActivite"></param>
        /// <param name="contexteDb"></param>
        /// <param name="lectureSeule"></param>
        /// <returns></returns>
        public static IQueryable<ProduitAbstrait> ObtenirProduitsGammes(List<int> idGammes, DateTime? dateActivite, bool lectureSeule, MercuDynContexte contexteDb)
        {
            if (idGammes == null)
            {
                return new List<ProduitAbstrait> { }.AsQueryable();
            }
            // Only the single-element list [-1] expands, and it expands to active ranges only. A
            // -1 mixed with other Ids is treated as an ordinary range Id.
            if (idGammes.Count == 1 && idGammes[0] == -1)
            {
                idGammes = contexteDb.Gammes.Where(x => x.Actif)
                    .Select(x => x.Id).ToList();
            }

            var pgs = contexteDb.ProduitGammes.Where(x => idGammes.Contains(x.GammeId));
            if (lectureSeule)
            {
                pgs = pgs.AsNoTracking();
            }
            // Distinct keeps a product linked to several of the ranges only once.
            IQueryable<ProduitAbstrait> query = pgs.Select(x => x.Produit).Distinct();

            // With a date, only active products whose date range includes it are kept, both bounds
            // inclusive. Without a date, inactive products are included.
            if (dateActivite != null)
            {
                query = query.Where(x => x.Actif && x.DateDebut <= dateActivite && x.DateFin >= dateActivite.Value);
            }

            return query;
        }

        /// <summary>
        /// Inserts the link row with the given Indice on the current transaction. No renumbering,
        /// tracking or audit follows.
        /// </summary>
        public void AffecterProduitGammeParDapper(ProduitGamme pg)
        {
            string sqlProdGamme = "INSERT INTO ProduitGammes (ProduitId, GammeId, Indice) VALUES (@ProduitId, @GammeId, @Indice);";
            ContexteDb.SqlConnexion.Execute(sqlProdGamme, new { pg.ProduitId, pg.GammeId, pg.Indice }, transaction: ContexteDb.currentTran);
        }
    }
}
