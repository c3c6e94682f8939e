/*
 * Wraps the REST access layer so that reads are served from a cache where possible and writes
 * clear the cached entries they affect. Most reads go through ObtenirCache, which stores results
 * in the process-wide MemoryCache.Default under a text key with an absolute expiry. Keys holding
 * an "-ET{id}-" or "-FA{nn}-" segment are also recorded in the static ClesCache list, so the
 * static ViderCachePour* methods can remove them by pattern. Two reads instead keep their results
 * in instance fields and reload once per calendar day, tracked in DateAccesDistant.
 * ForceMiseAjourSurProchaineOperation is a one-shot flag: the next cached read bypasses the cache
 * and then clears it.
 */
using IxneRo;
using System;
using System.Collections.Generic;
using System.Linq;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using System.Runtime.Caching;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Modeles.Familles;
using IxneRo.Infrastructure;
using MercuDynDonnees.Vues.Mercuriale;
using MercuDynDonnees.Vues.Utilisateur;
using MercuDynDonnees.Modeles.Infrastructure;
using IxneRo.Loggers;

namespace MercuDyn4.Classes.API
{
    public class CacheFirstAccess : RestAccess
    {
        /// <summary>
        /// Static and shared by every instance, like MemoryCache.Default. It lists only the keys
        /// stored with a SiMisEnCache callback, which is what the pattern removals search.
        /// </summary>
        static List<string> ClesCache = new List<string>();
        /// <summary>
        /// Prefixes of the per-product keys that ViderCachePourProduit removes; each must match the
        /// prefix used when the key is built, as "ProduitMinimum-" is in ObtenirProduitMinimum.
        /// </summary>
        private static List<string> SuffixeCleProduits = new List<string>()
        {
            "ProduitMinimum"
        };
        /// <summary>
        /// Prochaine opération à exécuter.
        /// </summary>
        public bool ForceMiseAjourSurProchaineOperation { get; set; } = false;

        /// <summary>
        /// Maps a category key to the local time it was last fetched from the service;
        /// DoitEtreRecharge reads it and MettreAjourDateAcces writes it.
        /// </summary>
        public Dictionary<string, DateTime> DateAccesDistant;
        private Dictionary<string, VueMercuriale> Mercuriales { get; set; } = new Dictionary<string, VueMercuriale>();

        private Dictionary<int, List<FournisseurMinimum>> FournisseursMinimumsParEtab { get; set; } = new Dictionary<int, List<FournisseurMinimum>>();
        private Dictionary<int, List<FournisseurAbstrait>> FournisseursTous { get; set; } = new Dictionary<int, List<FournisseurAbstrait>>();
        private List<Fournisseur> Fournisseurs { get; set; }
        private List<Famille> Familles { get; set; }
        private IList<Famille> FamillesPourCourant { get; set; }
        private Dictionary<int, FournisseurMinimum> FournisseursMinimums { get; set; } = new Dictionary<int, FournisseurMinimum>();
        public CacheFirstAccess(string login, string password, string baseUrl)
            : base(login, password, baseUrl)
        {
            DateAccesDistant = new Dictionary<string, DateTime>();
        }

        public override FournisseurMinimum ObtenirFournisseurMinimum(int fournisseurId)
        {
            string cle = "FournisseursMinimum-" + fournisseurId;
            // Cached per instance rather than in MemoryCache, and refreshed on the first call of
            // each day or when the one-shot flag is set.
            if (ForceMiseAjourSurProchaineOperation || DoitEtreRecharge(cle))
            {
                FournisseursMinimums[fournisseurId] = base.ObtenirFournisseurMinimum(fournisseurId);
                MettreAjourDateAcces(cle);
                ForceMiseAjourSurProchaineOperation = false;
            }
            else
            {
                var fonctionName = "CACHE " + string.Format(ConstantesURL.FournisseurMinimum, fournisseurId);
                Globals.Logger.LogDebug(
                 fonctionName
                ,
                   new ContexteLog(Globals.CurrentUser)
                 );
            }
            return FournisseursMinimums[fournisseurId];
        }

        public override List<FournisseurMinimum> ObtenirFournisseursMinimums(int? etabId)
        {
            // A null establishment becomes 0, so it shares the key "FournisseursMinimumsParEtab0"
            // with an explicit 0.
            var etabIdNonNull = etabId.GetValueOrDefault();
            var cle = "FournisseursMinimumsParEtab" + etabIdNonNull;
            // This key is never added to ClesCache and has no "-ET" segment, so ViderCachePourEtab
            // does not clear it; it lasts until its four-hour expiry.
            return ObtenirCache(cle, ExpireLe(DateTime.Now.AddHours(4))
              , string.Format(ConstantesURL.FournisseursMinimums, etabIdNonNull)
              , () => base.ObtenirFournisseursMinimums(etabIdNonNull));

        }
        public override ProduitMinimum ObtenirProduitMinimum(string produitId)
        {
            var cle = "ProduitMinimum-" + produitId;

            // Ten-minute expiry; the key is built as "ProduitMinimum-" plus the id so
            // ViderCachePourProduit can rebuild it from SuffixeCleProduits.
            return ObtenirCache(cle, ExpireLe(DateTime.Now.AddMinutes(10))
              , ConstantesURL.ObtenirProduitMinimum + produitId
              , () => base.ObtenirProduitMinimum(produitId));
        }

        public override void ModifierIndiceProduitsClients(List<VueProduitSelectionne> produits)
        {
            // The cached entries are dropped before the service call, so the next read for any of
            // these products goes back to the service.
            foreach (var p in produits)
            {
                ViderCachePourProduit(p.ProduitId);
            }
            base.ModifierIndiceProduitsClients(produits);
        }
        public override void ModifierIndiceProduitsClients(List<string> ids, int deplacement)
        {
            foreach (var p in ids)
            {
                ViderCachePourProduit(p);
            }
            base.ModifierIndiceProduitsClients(ids, deplacement);
        }

        public override void ModifierIndiceProduitsLocaux(List<VueProduitSelectionne> produits)
        {
            foreach (var p in produits)
            {
                ViderCachePourProduit(p.ProduitId);
            }
            base.ModifierIndiceProduitsLocaux(produits);
        }
        public override RetourDomaine<bool> ModifierProduit(ProduitMinimum produit)
        {
            ViderCachePourProduit(produit.Id);
            return base.ModifierProduit(produit);
        }

        public override void SupprimerProduitLocal(string produitId)
        {
            ViderCachePourProduit(produitId);
            base.SupprimerProduitLocal(produitId);
        }

        public override RetourDomaine<bool> SupprimerProduitclient(string produitId)
        {
            ViderCachePourProduit(produitId);
            return base.SupprimerProduitclient(produitId);
        }

        public override List<FournisseurAbstrait> ObtenirFournisseurs(int etablissementId)
        {
            // The trailing dash keeps establishment 1 ("-ET1-") from matching establishment 12
            // ("-ET12-") in ViderCachePourEtab.
            var cle = string.Format("Fournisseurs-ET{0}-", etablissementId);
            return ObtenirCache(cle, ExpireLe(DateTime.Now.AddHours(8)), ConstantesURL.ObtenirFournisseurPourEtab + etablissementId.ToString(),
            () => base.ObtenirFournisseurs(etablissementId),
            () => ClesCache.Add(cle));
        }

        public override List<Fournisseur> ObtenirFournisseurs()
        {

            // Same daily reload as ObtenirFournisseurMinimum, but under the single category
            // "Fournisseurs".
            if (ForceMiseAjourSurProchaineOperation || DoitEtreRecharge("Fournisseurs"))
            {
                Fournisseurs = base.ObtenirFournisseurs();
                MettreAjourDateAcces("Fournisseurs");
                ForceMiseAjourSurProchaineOperation = false;
            }
            return Fournisseurs;
        }

        private void MettreAjourDateAcces(string categorie)
        {
            if (DateAccesDistant.ContainsKey(categorie))
            {
                DateAccesDistant[categorie] = DateTime.Now;
            }
            else
            {
                DateAccesDistant.Add(categorie, DateTime.Now);
            }
        }

        public override List<Famille> ObtenirFamillesPourEtab(int etabId)
        {
            var cle = string.Format("FamillesPourEtab-ET{0}-", etabId);
            return ObtenirCache(cle, ExpireLe(DateTime.Now.AddHours(8)), ConstantesURL.ObtenirFamillesPourEtab + etabId.ToString(),
            () => base.ObtenirFamillesPourEtab(etabId),
            () => ClesCache.Add(cle));
        }
        public override List<FamilleOuGamme> ObtenirFamillesEtGammesPourEtab(int etabId)
        {
            var cle = string.Format("FamillesEtGammesPourEtab-ET{0}-", etabId);
            return ObtenirCache(cle, ExpireLe(DateTime.Now.AddHours(8)), ConstantesURL.ObtenirFamillesEtGammesPourEtab + etabId.ToString(),
            () => base.ObtenirFamillesEtGammesPourEtab(etabId),
            () => ClesCache.Add(cle));
        }

        /// <summary>
        /// Not recorded in ClesCache, so no pattern removal clears it; only the flag or the
        /// eight-hour expiry refreshes it.
        /// </summary>
        public override List<Famille> ObtenirFamilles()
        {
            var cle = "Familles";
            return ObtenirCache(cle, ExpireLe(DateTime.Now.AddHours(8)), ConstantesURL.ObtenirFamilles,
            () => base.ObtenirFamilles());
        }
        public override List<FamilleOuGamme> ObtenirFamillesEtGammes()
        {
            var cle = "FamillesEtGammes";
            return ObtenirCache(cle, ExpireLe(DateTime.Now.AddHours(8)), ConstantesURL.ObtenirFamillesEtGammes,
            () => base.ObtenirFamillesEtGammes());
        }
        public override DonneesMercuriale ObtenirMercuriale(FamilleOuGamme famille, int etablissementId, DateTime? dateMercuriale, bool sansFournisseurs)
        {
            // A missing date becomes the text "null", so requests without a date share one cache
            // entry per family, establishment and flag.
            var date = dateMercuriale.HasValue ? dateMercuriale.Value.ToString("yyyyMMdd") : "null";
            // {0:00} pads the family id to two digits, so family 7 gives "-FA07-". This must stay
            // the same as the pattern in ViderCachePourFamille. A range and a family with the same
            // id are kept apart by -G.
            var cle = string.Format("Mercuriale-FA{0:00}-G{4}-ET{1}-{2}-{3}", famille.Id, etablissementId, date, sansFournisseurs, famille.EstGamme);
            // The log text lists only family, establishment and date, although the key also
            // includes the range and sansFournisseurs values.
            return ObtenirCache(cle, ExpireLe(DateTime.Now.AddHours(8)), ConstantesURL.ObtenirMercuriale + string.Format("{0}/{1}/{2}", famille.Id, etablissementId, date),
            () => base.ObtenirMercuriale(famille, etablissementId, dateMercuriale, sansFournisseurs),
            () => ClesCache.Add(cle));
        }

        /// <summary>
        /// Pour vider le cache des Mercuriales et pour forcer le rafraîchissement au prochain appel au service.
        /// </summary>
        /// <param name="familleId">La famille ciblée par la mise à jour.</param>
        /// <param name="etabId">L'établissement ciblée par la mise à jour.</param>
        public static void ViderSurChangementFournisseurAffecte(int familleId, int etabId)
        {
            // Removes every recorded key for the establishment, then every recorded key for the
            // family, including family lists and suppliers of that establishment.
            ViderCachePourEtab(etabId);
            ViderCachePourFamille(familleId);
        }

        private bool DoitEtreRecharge(string categorie)
        {
            DateTime lastAccess;
            if (!DateAccesDistant.TryGetValue(categorie, out lastAccess))
            {
                return true;
            }
            // Compares calendar dates only, so data fetched at 23:50 is reloaded at 00:10, whereas
            // data fetched at 00:10 lasts until midnight.
            return lastAccess.Date != DateTime.Now.Date;
        }
        private void ViderCachePourProduit(string produitId)
        {
            // Builds the key as prefix, dash and id; with the one prefix this removes
            // "ProduitMinimum-" plus the id. Removing an absent key has no effect.
            SuffixeCleProduits.ForEach(x => MemoryCache.Default.Remove(x + "-" + produitId));
        }
        public static void ViderCachePourFamille(int id)
        {
            // {0:00} gives at least two digits, so id 7 searches for "-FA07-" and id 123 for
            // "-FA123-".
            EnleveListeDuCache(ClesCache.Where(x => x.IndexOf(string.Format("-FA{0:00}-", id)) >= 0).ToList());
        }
        private static void EnleveListeDuCache(List<string> liste)
        {
            // The list must be materialised before this loop, because RemoveAll below modifies
            // ClesCache.
            foreach (var cleTrouvee in liste)
            {
                MemoryCache.Default.Remove(cleTrouvee);
            }
            // RemoveAll removes every copy of a listed key, including duplicates added when an
            // expired entry was cached again.
            ClesCache.RemoveAll(liste.Contains);
        }
        public static void ViderCachePourEtab(int id)
        {
            EnleveListeDuCache(ClesCache.Where(x => x.IndexOf(string.Format("-ET{0}-", id), StringComparison.Ordinal) >= 0).ToList());
        }
        private CacheItemPolicy ExpireLe(DateTime dateExpiration)
        {
            // Converts the local time to an offset using the machine's local offset, giving an
            // absolute expiry; for example, AddHours(8) at 09:00 expires at 17:00.
            return new CacheItemPolicy() { AbsoluteExpiration = new DateTimeOffset(dateExpiration) };
        }

        private T ObtenirCache<T>(string cle, CacheItemPolicy cip, string logSiCache, Func<T> funcAction, Action SiMisEnCache = null)
        {
            // The flag applies to one operation only: the entry is dropped so the code below
            // reloads it, and the flag is reset here.
            if (ForceMiseAjourSurProchaineOperation)
            {
                MemoryCache.Default.Remove(cle);
                ForceMiseAjourSurProchaineOperation = false;
            }
            T result;
            if (MemoryCache.Default.Contains(cle))
            {
                Outils.LoggerAppelService("CACHE " + logSiCache);
                // The cast assumes each key always holds the same type; a key shared by two result
                // types would throw InvalidCastException.
                result = (T)MemoryCache.Default[cle];
            }
            else
            {
                result = funcAction();
                // Null results are never stored, so a null response is fetched again on each call.
                // When NePasUtiliserCache is set, nothing is stored and the key is not recorded.
                if (!Properties.Settings.Default.NePasUtiliserCache && result != null)
                {
                    MemoryCache.Default.Set(cle, result, cip);
                    if (SiMisEnCache != null)
                        SiMisEnCache();
                }
            }
            return result;
        }
    }
}
