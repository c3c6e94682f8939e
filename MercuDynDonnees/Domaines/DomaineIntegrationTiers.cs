/*
 * Maps a user's application-level third parties to supplier and product codes, and builds HODIS
 * order payloads from stored orders. Third-party records are read and written directly through the
 * shared context, product codes are looked up through a repository created on first use, and
 * orders are loaded through a repository built on first access. TransformerPourHodis loads each
 * order and splits it by supplier. It looks up the HODIS supplier and article codes and collects
 * every missing match before throwing one exception that lists them all. GenererPourHodis picks an
 * establishment's orders waiting for HODIS and serialises the result to a stream.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using IxneRo.Exceptions.Metier;
using IxneRo.Helpers;
using IxneRo.Interface;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Integrations.Hodis;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.IntegrationTiers;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Repositories;
using MercuDynDonnees.Vues.Utilisateur;

namespace MercuDynDonnees.Domaines
{
    public class DomaineIntegrationTiers : Domaine
    {
        /// <summary>
        /// Backing field for CommandeRepository, filled on first read; the repository is given this
        /// domain's ContexteDb.
        /// </summary>
        private CommandeRepository _commandeRepository;

        private CommandeRepository CommandeRepository
        {
            get { return _commandeRepository ?? (_commandeRepository = new CommandeRepository(ContexteDb)); }
        }

        /// <summary>
        /// Wrapped in Lazy so the repository is only built when ObtenirEquivProduitPour is first
        /// called.
        /// </summary>
        private Lazy<TiersAppRepository> _tiersAppRepository;

        public DomaineIntegrationTiers(MercuDynContexte contexteDb, IIdentityService identiteService) : base(contexteDb,
            identiteService)
        {
            _tiersAppRepository = new Lazy<TiersAppRepository>(() => new TiersAppRepository(ContexteDb));
        }

        /// <summary>
        /// Ajoute un tiers applicatif
        /// </summary>
        /// <param name="id">ID du tiers applicatif</param>
        /// <param name="descriptif">Nom du tiers applicatif</param>
        public void AjouterTierApplicatif(string id, string descriptif)
        {
            // Saved at once, so each call is its own database round trip.
            var tiers = new TiersApplicatif(id, descriptif);
            ContexteDb.TiersApplicatifs.Add(tiers);
            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// Returns all third parties sorted by Id; with lectureSeule the context does not track
        /// them, so edits made to them are not saved by a later SaveChanges.
        /// </summary>
        public List<TiersApplicatif> ObtenirTiersApplicatifs(bool lectureSeule)
        {
            IQueryable<TiersApplicatif> query = ContexteDb.TiersApplicatifs;

            if (lectureSeule)
            {
                query = query.AsNoTracking();
            }

            return query.OrderBy(x => x.Id).ToList();
        }

        /// <summary>
        /// Id is read after SaveChanges, once the context has filled in the stored key of the new
        /// row.
        /// </summary>
        public int AjouterTierFournisseur(int idFournAgap, int utilisateurId, string tiersAppId, string fournisseurTiers)
        {
            var nouvFournisseur = new TiersFournisseur(tiersAppId, idFournAgap, utilisateurId, fournisseurTiers);
            ContexteDb.TiersFournisseurs.Add(nouvFournisseur);
            ContexteDb.SaveChanges();
            return nouvFournisseur.Id;
        }

        /// <summary>
        /// Filters on third-party code and user only; no ordering is applied, so rows come back in
        /// database order.
        /// </summary>
        public List<TiersFournisseur> ObtenirTiersFournisseurs(string codeTiers, int utilisateurId, bool lectureSeule)
        {
            IQueryable<TiersFournisseur> query =
                ContexteDb.TiersFournisseurs.Where(x => x.TiersApplicatifId == codeTiers && x.UtilisateurId == utilisateurId);
            if (lectureSeule)
            {
                query = query.AsNoTracking();
            }

            return query.ToList();
        }

        /// <summary>
        /// Insert-or-update keyed on supplier, AGAP product, user and third party; returns the Id
        /// of the row that was created or changed.
        /// </summary>
        public int AjouterOuModifierTiersProduit(string agapProduitId, int utilisateurId, string tiersAppId,
            string produitTiersId, int? fournisseurId)
        {
            var tiersProduit = ContexteDb.TiersProduits.FirstOrDefault(x =>
                x.FournisseurId == fournisseurId && x.AgapProduitId == agapProduitId && x.UtilisateurId == utilisateurId
                && x.TiersApplicatifId == tiersAppId);
            // With no matching row a new one is added; otherwise only the third-party product code
            // changes, since the other fields are the lookup key.
            if (tiersProduit == null)
            {
                tiersProduit = new TiersProduit(utilisateurId, tiersAppId, agapProduitId, produitTiersId, fournisseurId);
                ContexteDb.TiersProduits.Add(tiersProduit);
            }
            else
            {
                tiersProduit.ProduitTiersId = produitTiersId;
            }

            ContexteDb.SaveChanges();
            // For a new row this Id is only known after the SaveChanges above.
            return tiersProduit.Id;
        }


        /// <summary>
        /// Same filter and tracking rule as ObtenirTiersFournisseurs, no ordering.
        /// </summary>
        public List<TiersProduit> ObtenirTiersProduits(string codeTiers, int utilisateurId, bool lectureSeule)
        {
            IQueryable<TiersProduit> query =
                ContexteDb.TiersProduits.Where(x=>x.TiersApplicatifId == codeTiers && x.UtilisateurId == utilisateurId);
            if (lectureSeule)
            {
                query = query.AsNoTracking();
            }
            return query.ToList();
        }

        /// <summary>
        /// Récupère l'équivalence produit pour le système tiers
        /// </summary>
        /// <param name="codeTiers">ID du système tiers concerné</param>
        /// <param name="utilisateurId">Utilisateur ID concerné</param>
        /// <param name="produitId">ID Produit AGAP</param>
        /// <param name="fournisseurId">FournisseurId</param>
        /// <returns>L'ID du produit chez le tiers</returns>
        public string ObtenirEquivProduitPour(string codeTiers, int utilisateurId, string produitId,
            int? fournisseurId)
        {
            // TransformerPourHodis calls this with a null supplier id.
            return _tiersAppRepository.Value.ObtenirEquivProduitPour(codeTiers, utilisateurId, produitId, fournisseurId);
        }

        /// <summary>
        /// Transforme une commande MercuDyn en une commande exploitable par l'application HODIS
        /// </summary>
        /// <param name="commandeId">Commande concernée</param>
        /// <returns></returns>
        public CommandePourHodis TransformerPourHodis(string commandeId)
        {
            // Wraps the single id in a one-element list and uses the list overload.
            return TransformerPourHodis(new List<string>{commandeId});
        }
        
        /// <summary>
        /// Transforme une commande MercuDyn en une commande exploitable par l'application HODIS
        /// </summary>
        /// <param name="commandeIds">Commande concernée</param>
        /// <returns></returns>
        public CommandePourHodis TransformerPourHodis(List<string> commandeIds)
        {
            // Root payload; one commandes_hodis entry is added for each order and supplier pair
            // that has a HODIS supplier match.
            var cdeHodis = new CommandePourHodis { version = 1, provenance = "Mercudyn4" };
            //Memorise les erreurs de type (UT non parametree, etc.)
            var erreurs = new List<string>();

            // Missing matches are recorded without leaving the loop, so every gap across all
            // orders is reported in one exception.
            foreach (var commandeId in commandeIds)
            {
                var commande = CommandeRepository.ObtenirCommande(commandeId, avecProduit: true, avecEtat: false);
                // Store and UF codes come from the establishment's extra data; the UF code is
                // reused in the breakdown of each line of this order.
                var idHodisMag = commande.Etablissement.DonneesSupplementairesJSon["HODIS-MAG"];
                var idHodisUf = commande.Etablissement.DonneesSupplementairesJSon["HODIS-UF"];
                //Récupère la liste de fournisseurs concernés par la commande
                foreach (var cdf in commande.DetailFournisseurs)
                {
                    // One HODIS order per supplier, started with the establishment's store code.
                    var cmdHodis = new commandes_hodis(idHodisMag);

                    //Pour ce fournisseur, on récupère l'équivalence Hodis avant de remplir les lignes de commande
                    var cmLignesFourn = commande.LignesProduitsValides.Where(x => x.FournisseurId == cdf.FournisseurId);
                    // The supplier match is looked up for the principal user, not for the owner of
                    // the order.
                    var tiersFourn = ObtenirEquivFournisseurPour("HODIS", cdf.FournisseurId,
                        IdentiteService.UtilisateurPrincipalId);
                    if (tiersFourn == null)
                    {
                        erreurs.Add(
                            $"Aucune correspondance avec Hodis n'a été trouvée pour le fournisseur {cdf.Fournisseur.NomCourt}");
                        // The whole supplier is skipped: no header, no lines, and nothing is added
                        // to the payload for it.
                        continue;
                    }

                    //Remplit les informations d'entete
                    cmdHodis.Remplir(commande, tiersFourn.FournisseurTiersId, cdf);

                    //Remplir les lignes
                    foreach (var cmLigneFourn in cmLignesFourn)
                    {
                        // Created before the article check; when no HODIS code is found it is
                        // simply dropped.
                        var ligne = new ligne();

                        //Demande l'équivalent Hodis pour chaque ligne demandée par l'établissement
                        var codeArticleHodis = ObtenirEquivProduitPour(
                            "HODIS",
                            IdentiteService.UtilisateurPrincipalId,
                            cmLigneFourn.ProduitId,
                            null
                        );
                        // A missing article code skips only this line; the other lines still run,
                        // but the final exception means no partial payload is returned.
                        if (codeArticleHodis == null)
                        {
                            erreurs.Add(
                                $"Pas de code article HODIS pour {cmLigneFourn.Designation} dans {commande.Nom}");
                        }
                        else
                        {
                            ligne.code_article = codeArticleHodis;
                            // Designation cut to at most 25 characters: a 40-character name keeps
                            // its first 25, a 10-character name stays whole.
                            ligne.designation = cmLigneFourn.Designation.Substring(0,
                                Math.Min(25, cmLigneFourn.Designation.Length));
                            ligne.prix_unitaire_ht = IxneRo.Helpers.CalculsHelper.ArrondiVELTAVIK(cmLigneFourn.PU);
                            ligne.taux_tva = cmLigneFourn.Produit.TauxTVA;
                            ligne.unite = cmLigneFourn.Produit.UC;
                            ligne.quantite = cmLigneFourn.QuantiteDemandee;
                            // Incl.-VAT amount is the HT total with the product's VAT rate applied
                            // by ApplicationTva, then rounded to 2 decimals.
                            ligne.montant_ttc =
                                Math.Round(cmLigneFourn.TotalHDT.ApplicationTva(cmLigneFourn.Produit.TauxTVA), 2);

                            // The whole line quantity and amounts go to the single UF of the
                            // establishment.
                            ligne.ventilation_par_uf = new Ventilation_par_uf(idHodisUf,
                                ligne.quantite, cmLigneFourn.TotalHDT, ligne.montant_ttc);
                            cmdHodis.lignes.Add(ligne);

                        }
                    }

                    // Header total sums the already rounded line amounts, so it matches the lines:
                    // 10.01 + 5.50 gives 15.51.
                    cmdHodis.entete.montant_cde_ttc =
                        Math.Round(cmdHodis.lignes.Sum(x => (decimal)x.montant_ttc), 2);
                    cdeHodis.commande_hodis.Add(cmdHodis);
                }
            }

            // Any recorded error discards the whole payload; the exception carries every message.
            if (erreurs.Any())
            {
                throw new ErreurIntegrationException(erreurs);
            }

            return cdeHodis;
        }

        /// <summary>
        /// SingleOrDefault returns null when no match exists and throws if more than one row
        /// matches the user, supplier and third party.
        /// </summary>
        private TiersFournisseur ObtenirEquivFournisseurPour(string idTiers, int fournisseurId, int utilisateurId)
        {
            return ContexteDb.TiersFournisseurs.SingleOrDefault(x =>
                x.UtilisateurId == utilisateurId && x.AgapFournisseurId == fournisseurId && x.TiersApplicatifId == idTiers);
        }

        /// <summary>
        /// Renseigne la liste des informations fournisseurs avec les infos tiers applicatifs
        /// </summary>
        /// <param name="liste">Liste d'informations fournisseurs classée par établissement de la vue échange AGORA</param>
        /// <param name="appTiersId">Nom du tiers applicatif</param>
        /// <param name="userIdPourInfoTiers">Utilisateur ID concerné</param>
        public List<VueModifierInfoFournisseurParEtab> RenseignerInfoFournisseurs(
            List<EtablissementInfoFournisseur> liste,
            string appTiersId, int userIdPourInfoTiers)
        {
            // Loads all of the user's matches for this third party in one query, then pairs them
            // in memory with each entry instead of querying per row.
            var retour = new List<VueModifierInfoFournisseurParEtab>();
            var tiersFournisseurs =
                ContexteDb.TiersFournisseurs.Where(x => x.UtilisateurId == userIdPourInfoTiers && x.TiersApplicatifId == appTiersId).ToList();
            foreach (var info in liste)
            {
                var vueMod = new VueModifierInfoFournisseurParEtab(info);
                // The first match is used; without one, TiersApplicatifFournisseurId keeps
                // whatever value the view constructor gave it.
                var infoTiers = tiersFournisseurs.FirstOrDefault(x => x.AgapFournisseurId == info.FournisseurId);
                if (infoTiers != null)
                {
                    vueMod.TiersApplicatifFournisseurId = infoTiers.FournisseurTiersId;
                }

                retour.Add(vueMod);
            }

            return retour;
        }

        /// <summary>
        /// Renseigne la liste des informations fournisseurs avec les infos tiers applicatifs
        /// </summary>
        /// <param name="eif">Information fournisseur de la vue échange AGORA</param>
        /// <param name="tiersApplicatifId">Nom du tiers applicatif</param>
        /// <param name="userIdPourInfoTiers">Utilisateur ID concerné</param>
        public VueModifierInfoFournisseurParEtab RenseignerInfoFournisseurs(EtablissementInfoFournisseur eif, string tiersApplicatifId, int userIdPourInfoTiers)
        {
            // Single-entry variant queries the database directly; with no match the
            // null-conditional leaves the supplier code null.
            var infoTiers = ContexteDb.TiersFournisseurs.FirstOrDefault(x =>
                x.UtilisateurId == userIdPourInfoTiers && x.TiersApplicatifId == tiersApplicatifId && x.AgapFournisseurId == eif.FournisseurId);
            return new VueModifierInfoFournisseurParEtab(eif)
            {
                TiersApplicatifFournisseurId = infoTiers?.FournisseurTiersId
            };
        }

        /// <summary>
        /// Génère le fichier structuré JSON pour Hodis
        /// </summary>
        /// <param name="etabId">Etablissement concerné</param>
        /// <returns>JSON structuré</returns>
        public MemoryStream GenererPourHodis(int etabId)
        {
            try
            {
                // Ids of orders in the open HODIS-pending state, limited to the given
                // establishment.
                var liste = CommandeRepository.ObtenirCommandesAvecEtatOuvert(ConstantesEtatsCommandes.PourHodis)
                    .Where(x => x.EtablissementId == etabId)
                    .Select(x => x.Id).ToList();
                if (!liste.Any())
                {
                    // Returns null rather than an empty stream when nothing is waiting, so callers
                    // must check for null.
                    return null;
                }

                // TransformerPourHodis can throw ErreurIntegrationException for missing matches;
                // that passes through the catch below.
                var jsonStructure = TransformerPourHodis(liste).Serialiser();
                return jsonStructure;
            }
            catch (Exception e)
            {
                // Writes the exception to the console, then the bare throw rethrows it with its
                // original stack trace.
                Console.WriteLine(e);
                throw;
            }
        }
    }
}
