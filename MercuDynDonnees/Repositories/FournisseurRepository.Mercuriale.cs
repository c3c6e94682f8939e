using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Utilisateur;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace MercuDynDonnees.Repositories
{
    public partial class FournisseurRepository : Repository
    {
        /// <summary>
        /// Récupère les fournisseurs fournissant les famille/gamme
        /// </summary>
        /// <param name="avecFournisseurInactif">Si c'est pour mercuriale comparative, on affiche les inactifs avec l'indique comparative à jour</param>
        /// <param name="fournisseursExclus">Si c'est pour mercuriale comparative, on exclus les fournisseurs avec l'indique comparative à jour</param>
        /// <param name="pourMercuComp">By default en mercu comp est Actif et a des produits</param>
        public IList<Fournisseur> ObtenirPourMercuriale(FamilleOuGamme fam, int? etablissementId, Interfaces.IUtilisateur user, bool avecFournisseurInactif, List<int> fournisseursExclus, bool pourMercuComp)
        {
            string exclusion;

            // Without an establishment there are no per-establishment choices or user exclusions,
            // so the choice falls to the suppliers referenced on the families. Only in that branch
            // does avecFournisseurInactif take effect.
            if (etablissementId == null) return ObtenirFournisseursPourFamilleOuGamme(fam, avecFournisseurInactif, fournisseursExclus, pourMercuComp);
            

            var p = ContexteDb.ProduitGammes.AsNoTracking().Include(x => x.Produit).Where(x => x.GammeId == fam.Id);

            // A range spans several families, so it is reduced to the distinct families of its
            // products. A plain family stands for itself.
            var familles = fam.EstGamme ? p.Select(x => x.Produit.FamilleId).Distinct().ToList() : new List<int> { fam.Id };


            // pour chaque fournisseurs associés prendre le meilleur indice
            IEnumerable<EtablissementChoixFournisseur> prefs = ContexteDb.EtablissementChoixFournisseurs.AsNoTracking()
                                  .Include(a => a.Fournisseur)
                                  .Include(a => a.Fournisseur.Taux)
                                  .Include(a => a.Fournisseur.DepotFournisseurs)
                                  .Where(f => familles.Contains(f.FamilleId) && f.Actif && f.EtablissementId == etablissementId);

            // First throws when the establishment does not exist, before any supplier query is
            // run.
            var etab = ContexteDb.Etablissements.First(e => e.EtablissementId == etablissementId);
            // PeutLivrer is a method call on the entity, so the filter may not translate to SQL.
            // The preferences are loaded before it is applied.
            prefs = prefs.Where(x => x.Fournisseur.Actif && x.Fournisseur.PeutLivrer(etab));

            // This ordering by short name is overridden by the rank ordering below, which is
            // applied afterwards.
            prefs = prefs.OrderBy(m => m.Fournisseur.NomCourt);

            if (user == null)
            {
                // With no user given, the exclusion list comes from the user linked to the
                // establishment identified by etablissementId.
                exclusion = ContexteDb.Utilisateurs.AsNoTracking()
                          .Join(ContexteDb.Etablissements.Where(e => e.EtablissementId == etablissementId), u => u.UtilisateurId, e => e.UtilisateurId, (u, e) => u.ExcluFournisseur)
                          .First();
            }
            else
            {
                exclusion = user.ExcluFournisseur;
            }

            // A left join keeps suppliers that have no rank on these families. They sort last
            // through int.MaxValue. A supplier ranked on several families appears once per rank,
            // and Distinct later collapses the copies.
            IEnumerable<Fournisseur> fournisseursFromPref = prefs
                .GroupJoin(ContexteDb.FournisseurRefSurFamilles.AsNoTracking().Where(x => familles.Contains(x.FamilleId)),
                    pref => pref.FournisseurId,
                    f => f.FournisseurId,
                    (pref, fi) => new { pref, fi }
                )
                .SelectMany(c => c.fi.DefaultIfEmpty(),
                            (c, f) => new { c, f })
                .Where(c => !Utilisateur.EstExclus(exclusion, c.c.pref.Fournisseur.FournisseurId))
                .OrderBy(c => c.f == null ? int.MaxValue : c.f.Indice)
                .Select(c => c.c.pref.Fournisseur)
                .OfType<Fournisseur>();

            // fournisseursExclus must not be null here, because Contains is called on it without a
            // check.
            fournisseursFromPref = fournisseursFromPref.Where(x => !fournisseursExclus.Contains(x.FournisseurId));

            if (pourMercuComp) fournisseursFromPref = fournisseursFromPref.Where(x => x.AMercurialeComparative);

            // Distinct runs after the rank ordering, so a supplier's position is meant to follow
            // its first, lowest-ranked occurrence.
            return fournisseursFromPref.Distinct().ToList();
        }


        /// <summary>
        /// Récupère les fournisseurs fournissant les famille/gamme
        /// </summary>
        /// <param name="avecFournisseurInactif">Si c'est pour mercuriale comparative, on affiche les inactifs avec l'indique comparative à jour</param>
        /// <param name="fournisseursExclus">Si c'est pour mercuriale comparative, on exclus les fournisseurs avec l'indique comparative à jour</param>
        /// <param name="pourMercuComp">By default en mercu comp est Actif et a des produits</param>
        public IList<Fournisseur> ObtenirFournisseursPourFamilleOuGamme(FamilleOuGamme fam, bool avecFournisseurInactif, List<int> fournisseursExclus, bool pourMercuComp)
        {
            var famillesIds = new List<int>();

            if (fam.EstGamme)
            {
                var produitsGamme = ProduitRepository.ObtenirProduitsGammes(new List<int>() { fam.Id }, null, true, ContexteDb);
                famillesIds = produitsGamme.Select(x => x.FamilleId).Distinct().ToList();
            }
            else
            {
                famillesIds.Add(fam.Id);
            }

            var q = ContexteDb.FournisseurRefSurFamilles.AsNoTracking()
                .Include(x => x.Fournisseur)
                .Where(x => famillesIds.Contains(x.FamilleId));

            if (!avecFournisseurInactif) q = q.Where(x => x.Fournisseur.Actif);

            // The exclusion filter is only added when the list has entries. A null list still
            // throws on Any.
            if (fournisseursExclus.Any()) q = q.Where(x => !fournisseursExclus.Contains(x.FournisseurId));

            // Taux and DepotFournisseurs are loaded because callers use the supplier's rates and
            // depots.
            var fournisseurs = q.OrderBy(x => x.Indice).Select(x => x.Fournisseur).OfType<Fournisseur>()
                .Include(x => x.Taux)
                .Include(x => x.DepotFournisseurs);

            if (pourMercuComp) fournisseurs = fournisseurs.Where(x => x.AMercurialeComparative);

            return fournisseurs.AsEnumerable().GroupBy(x => x.FournisseurId).Select(g => g.First()).ToList();
        }
        
        /// <summary>
        /// Obtenir la liste des tarifs pour le produit du fournisseur
        /// </summary>
        /// <param name="taux">Le taux ex : Basse Saison, Normale Saison, 0%, etc..</param>
        public List<Vues.Mercuriale.VueDetailTarif> ObtenirPropositionTarifMercuPour(int familleId, int fournisseurId, string taux)
        {
            var vues = new List<Vues.Mercuriale.VueDetailTarif>();

            List<Modeles.Produit.Produit> produits = ContexteDb.Produits.AsNoTracking().OfType<Modeles.Produit.Produit>().Where(x => x.FamilleId == familleId && x.Actif)
                .OrderBy(x => x.Indice).ToList();

            var date = System.DateTimeOffset.Now.Date;

            // SingleOrDefault throws if the supplier has two values for the same rate. ftx is null
            // when none exists, and it is passed on as such.
            var ftx = ContexteDb.FournisseurTauxValeurs.AsNoTracking().SingleOrDefault(x => x.FournisseurId == fournisseurId && x.TauxId == taux);

            var tarifs = ContexteDb.Tarifs.AsNoTracking()
                                          .Where(x => x.FournisseurId == fournisseurId && x.Produit.FamilleId == familleId
                                                      && (x.DateFin >= date && x.DateDebut <= date))
                                          .OrderBy(x => x.ProduitId)
                                          .ToList();

            foreach (Modeles.Produit.Produit produit in produits)
            {
                // This throws if two price periods for one product both cover today.
                var tarif = tarifs.SingleOrDefault(x => x.ProduitId == produit.Id);
                if (tarif != null)
                {
                    // The rate is applied to the untracked copy only, so the stored price is never
                    // changed.
                    tarif.PrixAchat = TarifHelper.ApplicationTaux(tarif.PrixAchat, ftx);
                }

                // A view is built for every active product, even one with no current price, in
                // which case tarif is null.
                var vueDetailTarif = new Vues.Mercuriale.VueDetailTarif(tarif, produit);
                vues.Add(vueDetailTarif);
            }

            return vues;
        }

    }
}
