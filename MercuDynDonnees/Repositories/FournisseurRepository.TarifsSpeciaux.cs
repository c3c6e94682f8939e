/*
 * Handles supplier tariff proposals and reference changes on the repository's database context.
 * Reference changes are kept for a supplier only when each of its depots carries the same change.
 * A proposal is checked by TesterSiPropositionEstValide, then EnregistrerPropositionTarif inserts
 * or updates it, puts it back to EnCreation unless told otherwise, and saves it.
 * EnvoyerPropositionTarifEnValidation then stores a JSON snapshot and moves it to AValider, and
 * ValiderPropositionTarif marks it Validee. Read helpers build VuePropositionTarif views from a
 * tariff, a product or a proposal, using AsNoTracking for read-only queries.
 */
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Vues.Fournisseur;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace MercuDynDonnees.Repositories
{
    public partial class FournisseurRepository : Repository
    {
        /// <summary>
        /// Builds the list to check with ObtenirNouvellesReferencesPour(depots, true) and hands it
        /// to the overload below.
        /// </summary>
        public List<Tuple<string, int, string, string>> ObtenirNouvellesReferencesParTarifPour(List<DepotFournisseur> depots)
        {
            return ObtenirNouvellesReferencesParTarifPour(depots, ObtenirNouvellesReferencesPour(depots, true).ToList());
        }

        public List<Tuple<string, int, string, string>> ObtenirNouvellesReferencesParTarifPour(List<DepotFournisseur> depots, List<ProduitExclusPourDepot> tarifsAControler)
        {
            var retour = new List<Tuple<string, int, string, string>>();
            // Entries with a blank new reference carry no change and are dropped before any
            // comparison.
            var tarifsDepotsAvecNouvellesReferences = tarifsAControler.Where(x => !string.IsNullOrWhiteSpace(x.NouvelleReference)).ToList();
            // Each supplier is handled once, even when it has several depots in the list; an empty
            // depots list gives an empty result.
            foreach (var fournisseur in depots.Select(x => x.FournisseurId).Distinct())
            {
                var depotsFournisseursIds = depots.Where(x => x.FournisseurId == fournisseur).Select(x => x.DepotFournisseurId).ToArray();
                // The supplier's first depot seeds the candidate set. Tuples compare by value, so
                // Except below matches entries from different depots that have equal product,
                // supplier, old reference and new reference.
                var tarifsSpeciaux = tarifsDepotsAvecNouvellesReferences.Where(x => x.DepotFournisseurId == depotsFournisseursIds[0]).Select(x => new Tuple<string, int, string, string>(x.ProduitId, x.FournisseurId, x.AncienneReference, x.NouvelleReference)).ToList();
                if (tarifsSpeciaux.Any())
                {
                    // Each further depot removes the candidates it does not also carry, so what
                    // remains is the intersection over all the supplier's depots. Example: depot A
                    // has changes for P1 and P2, depot B only for P1: P2 is removed and only P1 is
                    // returned. A supplier with one depot keeps all its entries.
                    for (var i = 1; i < depotsFournisseursIds.Length; i++)
                    {
                        var tarifsNonSpeciaux = tarifsSpeciaux.Except(tarifsDepotsAvecNouvellesReferences.Where(x => x.DepotFournisseurId == depotsFournisseursIds[i]).Select(x => new Tuple<string, int, string, string>(x.ProduitId, x.FournisseurId, x.AncienneReference, x.NouvelleReference)).ToList()).ToList();
                        if (tarifsNonSpeciaux.Any())
                        {
                            tarifsSpeciaux = tarifsSpeciaux.Except(tarifsNonSpeciaux).ToList();
                        }
                    }
                    if (tarifsSpeciaux.Any())
                    {
                        retour.AddRange(tarifsSpeciaux);
                    }
                }
            }
            return retour;
        }

        /// <summary>
        /// Validates a proposal, then inserts or updates it and saves. Returns the error object
        /// with IdProposition set, together with the saved entity. When validation fails, nothing
        /// is saved.
        /// </summary>
        public (ErreurPropositionTarif, PropositionTarif) EnregistrerPropositionTarif(PropositionTarif proposition, int utilisateurId, string fichierFicheTechnique, bool utilisateurAdmin, bool ignorerPourCloture = false, bool garderStatutIndique = false)
        {
            // With ignorerPourCloture, the full validation is skipped and only the duplicate-date
            // rule below is checked, starting from an empty error object.
            var erreur = ignorerPourCloture ? new ErreurPropositionTarif() : TesterSiPropositionEstValide(proposition, utilisateurId, fichierFicheTechnique);
            if (ignorerPourCloture)
            {
                // Another proposal with the same supplier, product and activation date blocks the
                // save. The proposal's own row is excluded, so saving it again does not conflict
                // with itself.
                if (ContexteDb.PropositionsTarifs.Any(x => x.DateActivationTarif == proposition.DateActivationTarif && x.FournisseurId == proposition.FournisseurId && x.ProduitId == proposition.ProduitId && x.Id != proposition.Id))
                {
                    erreur.DateActivation += "Une proposition existe déjà pour ce produit à cette date d'activation de tarif. Il faut sélectionner une autre date d'activation pour pouvoir créer une proposition.";
                }
            }
            // When validation fails, IdProposition is -1 and the returned proposal is null.
            var propositionId = -1;
            PropositionTarif propositionExistante = null;
            if (erreur.TarifValide)
            {
                propositionExistante = ContexteDb.PropositionsTarifs.SingleOrDefault(x => x.Id == proposition.Id);
                var ajouter = false;

                // An Id not found in the database means a new proposal, and the incoming object
                // itself becomes the entity to add.
                if (propositionExistante == null)
                {
                    propositionExistante = proposition;
                    ajouter = true;
                }
                else
                {
                    // Non-admin users cannot update when EstModifiable, read on the incoming
                    // object, is false. The exception aborts before anything is saved.
                    if (!proposition.EstModifiable && !utilisateurAdmin)
                    {
                        throw new IxneRo.Exceptions.Metier.ErreurMetierException("Cette proposition ne peut pas être modifiée.");
                    }
                    propositionExistante.DateActivationTarif = proposition.DateActivationTarif;
                    propositionExistante.Designation = proposition.Designation;
                    propositionExistante.FournisseurId = proposition.FournisseurId;
                    propositionExistante.Marque = proposition.Marque;
                    propositionExistante.PCB = proposition.PCB;
                    propositionExistante.PrixBase100 = proposition.PrixBase100;
                    propositionExistante.ProduitId = proposition.ProduitId;
                    propositionExistante.RaisonRefus = proposition.RaisonRefus;
                    // The reference is trimmed only on this update path; a new proposal is added
                    // with its reference as given.
                    propositionExistante.Reference = proposition.Reference?.Trim();
                    propositionExistante.FicheTech = proposition.FicheTech;
                    propositionExistante.RepartitionUpParUc = proposition.RepartitionUpParUc;
                    // For a link, backslashes become forward slashes, so a\b becomes a/b.
                    if (propositionExistante.EstLienFicheTech && propositionExistante.FicheTech != null)
                    {
                        propositionExistante.FicheTech = propositionExistante.FicheTech.Replace("\\", "/");
                    }
                }
                // Every save puts the proposal back to EnCreation, unless garderStatutIndique
                // keeps the status carried by the object.
                if (!garderStatutIndique)
                {
                    propositionExistante.SetStatut(EStatutPropositionTarif.EnCreation);
                }
                if (ajouter)
                {
                    ContexteDb.PropositionsTarifs.Add(propositionExistante);
                }
                // The Id is read after SaveChanges, so a new proposal reports the key assigned on
                // insert.
                ContexteDb.SaveChanges();
                propositionId = propositionExistante.Id;
            }
            erreur.IdProposition = propositionId;
            return (erreur, propositionExistante);
        }

        /// <summary>
        /// Base query for one supplier's proposals. Read-only callers get untracked entities, whose
        /// changes SaveChanges does not persist.
        /// </summary>
        private IQueryable<PropositionTarif> ObtenirPropositions(int fournisseurId, bool lectureSeule)
        {
            var retour = ContexteDb.PropositionsTarifs.Where(x => x.FournisseurId == fournisseurId);
            if (lectureSeule)
            {
                retour = retour.AsNoTracking();
            }
            return retour;
        }

        private IQueryable<PropositionTarif> ObtenirPropositions(int fournisseurId, string produitId, bool lectureSeule)
        {
            return ObtenirPropositions(fournisseurId, lectureSeule).Where(x => x.ProduitId == produitId);
        }

        /// <summary>
        /// Keeps only proposals activating strictly after the given date; one activating exactly on
        /// that date is excluded.
        /// </summary>
        private IQueryable<PropositionTarif> ObtenirPropositions(int fournisseurId, string produitId, DateTime date, bool lectureSeule)
        {
            return ObtenirPropositions(fournisseurId, produitId, lectureSeule).Where(x => x.DateActivationTarif > date);
        }

        /// <summary>
        /// Loads one proposal by Id, untracked when read-only, and returns null when none matches.
        /// </summary>
        private PropositionTarif ObtenirPropositionTarif(int propositionId, bool lectureSeule)
        {
            IQueryable<PropositionTarif> tarifsSpeciaux = ContexteDb.PropositionsTarifs.AsQueryable();
            if (lectureSeule)
            {
                tarifsSpeciaux = tarifsSpeciaux.AsNoTracking();
            }
            return tarifsSpeciaux.SingleOrDefault(x => x.Id == propositionId);
        }

        public VuePropositionTarif ObtenirPropositionTarif(int propositionId)
        {
            // Produit is loaded in the same query as the proposal. An unknown Id gives null rather
            // than an exception.
            var proposition = ContexteDb.PropositionsTarifs.Include(x => x.Produit).SingleOrDefault(x => x.Id == propositionId);
            if (proposition == null)
            {
                return null;
            }

            return VuePropositionTarif.DePropositionTarif(proposition);
        }

        /// <summary>
        /// Builds the view from a tariff and the supplier's technical sheet for that tariff's
        /// reference. A null tariff throws ArgumentNullException.
        /// </summary>
        public VuePropositionTarif ObtenirPropositions(Tarif tarif)
        {
            if (tarif == null)
            {
                throw new ArgumentNullException("Tarif inexistant");
            }
            var fiche = ObtenirFicheTechnique(tarif.Reference, tarif.FournisseurId, true, true);
            return new VuePropositionTarif(tarif, fiche);
        }

        public VuePropositionTarif ObtenirPropositions(string tarifId, bool avecPropositions)
        {
            // An unknown tariff Id gives null, instead of the exception thrown by the overload
            // above.
            var tarif = ObtenirTarif(tarifId, true, true);
            if (tarif == null)
            {
                return null;
            }
            var fiche = ObtenirFicheTechnique(tarif.Reference, tarif.FournisseurId, true, true);
            return new VuePropositionTarif(tarif, fiche);
        }

        public VuePropositionTarif ObtenirPropositions(int fournisseurId, string produitId)
        {
            // Uses the tariff in force today for this product and supplier, or a new empty Tarif
            // when there is none, so the call below never receives null.
            var tarif = ObtenirTarifPourProduitEtFournisseur(produitId, DateTime.Today, fournisseurId) ?? new Tarif(fournisseurId, produitId);
            return ObtenirPropositions(tarif);
        }

        public VuePropositionTarif ObtenirPropositions(int detailPropositionTarifId)
        {
            // Resolves a proposal Id to its product and supplier, then shows the tariff in force
            // today for them. An unknown proposal gives null.
            var propositionTarif = ObtenirPropositionTarif(detailPropositionTarifId, true);
            if (propositionTarif == null)
            {
                return null;
            }
            var tarif = ObtenirTarifPourProduitEtFournisseur(propositionTarif.ProduitId, DateTime.Today.Date, propositionTarif.FournisseurId) ?? new Tarif(propositionTarif.FournisseurId, propositionTarif.ProduitId);
            return ObtenirPropositions(tarif);
        }

        /// <summary>
        /// Marks a proposal Validee, and silently ignores an unknown Id. Passing sauverChangement
        /// false leaves the change pending, so a caller can save several changes together.
        /// </summary>
        public void ValiderPropositionTarif(int propositionId, bool sauverChangement = true)
        {
            var proposition = ContexteDb.PropositionsTarifs.SingleOrDefault(x => x.Id == propositionId);
            if (proposition != null)
            {
                proposition.SetStatut(EStatutPropositionTarif.Validee);
                if (sauverChangement)
                {
                    ContexteDb.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Collects messages per field in an ErreurPropositionTarif instead of stopping at the
        /// first fault. Besides checking the object, it queries the database and may resolve a host
        /// name and send an HTTP request. It also clears propositionTarif.Produit before returning.
        /// </summary>
        public ErreurPropositionTarif TesterSiPropositionEstValide(PropositionTarif propositionTarif, int utilisateurId, string fichierFicheTechnique)
        {
            var erreur = new ErreurPropositionTarif();
            if (propositionTarif.Statut == EStatutPropositionTarif.Refusee && string.IsNullOrWhiteSpace(propositionTarif.RaisonRefus))
            {
                erreur.RaisonRefus = "Une raison de refus est obligatoire en cas de refus.";
            }

            // Overwrites rather than appends to the missing-reason message, so a too-long reason
            // is reported on its own.
            if (propositionTarif.RaisonRefus?.Length > 200)
            {
                erreur.RaisonRefus = $"La longueur de la raison de refus ne doit pas dépasser {200} caractères. Elle en fait actuellement {propositionTarif.RaisonRefus.Length}. ";
            }

            // A refusal only needs a valid reason; the other fields are not checked for it.
            if (propositionTarif.Statut == EStatutPropositionTarif.Refusee)
            {
                return erreur;
            }
            // The date is compared with the current time, so a date earlier today already fails.
            if (propositionTarif.DateActivationTarif < DateTimeOffset.Now)
            {
                erreur.DateActivation = "La date d'activation du tarif doit être dans le futur. ";
            }
            if (string.IsNullOrWhiteSpace(propositionTarif.Designation))
            {
                erreur.Designation = "La désignation ne doit pas être vide.";
            }
            if (propositionTarif.PCB <= decimal.Zero)
            {
                erreur.PCB = "L'unité de vente doit être strictement supérieure à 0. ";
            }

            // Same duplicate rule as in EnregistrerPropositionTarif. The message is appended, so
            // it joins any past-date message.
            if (ContexteDb.PropositionsTarifs.Any(x => x.DateActivationTarif == propositionTarif.DateActivationTarif && x.FournisseurId == propositionTarif.FournisseurId && x.ProduitId == propositionTarif.ProduitId && x.Id != propositionTarif.Id))
            {
                erreur.DateActivation += "Une proposition existe déjà pour ce produit à cette date d'activation de tarif. Il faut sélectionner une autre date d'activation pour pouvoir créer une proposition.";
            }
            if (propositionTarif.PrixBase100 <= decimal.Zero)
            {
                erreur.PrixBase100 = "Le prix doit être strictement supérieur à 0";
            }

            if (propositionTarif.Marque?.Length > 30)
            {
                erreur.Marque = $"La longueur de la marque ne doit pas dépasser {30} caractères. Elle en fait actuellement {propositionTarif.Marque?.Length}. ";
            }
            if (propositionTarif.Reference?.Length > 20)
            {
                erreur.Reference = $"La longueur de la référence ne doit pas dépasser {20} caractères. Elle en fait actuellement {propositionTarif.Reference?.Length}. ";
            }
            // The product and its family are needed by the rules below. When they are not
            // supplied, they are loaded untracked with Famille included.
            if (propositionTarif.Produit?.Famille == null)
            {
                propositionTarif.Produit = ContexteDb.Produits.AsNoTracking().Include(x => x.Famille).SingleOrDefault(x => x.Id == propositionTarif.ProduitId);
            }
            if (propositionTarif.Produit == null)
            {
                erreur.Produit = "Une proposition de tarif doit être associé à un produit.";
            }
            else
            {
                // A family FEL product whose designation contains "(FR)" needs an origin of fr,
                // france, francaise, française or fra, in any letter case. A null brand counts as
                // empty and fails.
                if (propositionTarif.Produit.Famille.Code == "FEL" && propositionTarif.Produit.Designation.Contains("(FR)"))
                {
                    if (!((propositionTarif.Marque ?? string.Empty).ToLowerInvariant().Equals("fr") || (propositionTarif.Marque ?? string.Empty).ToLowerInvariant().Equals("france") || (propositionTarif.Marque ?? string.Empty).ToLowerInvariant().Equals("francaise") || (propositionTarif.Marque ?? string.Empty).ToLowerInvariant().Equals("française") || (propositionTarif.Marque ?? string.Empty).ToLowerInvariant().Equals("fra")))
                    {
                        erreur.Marque += "L'origine de ce tarif doit être française conformément à la désignation Veltavik'pro.";
                    }
                }
                else if (propositionTarif.Produit.Famille.Code != "FEL")
                {
                    // Only products outside family FEL require a reference, a unique reference and
                    // a technical sheet; FEL products skip these checks.
                    if (string.IsNullOrWhiteSpace(propositionTarif.Reference))
                    {
                        erreur.Reference += "Une proposition de tarif doit avoir une référence.";
                    }

                    // The uniqueness check spans every supplier managed by the user, looking only
                    // at proposals activating after today.
                    var fournisseursGeresParUtilisateur = ContexteDb.FournisseursGeresPar.Where(x => x.UtilisateurFournisseurId == utilisateurId).Select(x => x.FournisseurId).ToList();
                    var pasTrouve = true;
                    // pasTrouve turns false once any such proposal for another product uses the
                    // same reference, and the && short-circuit then stops running further queries.
                    // Example: reference R already used on product P2 by a managed supplier blocks
                    // R for P1.
                    fournisseursGeresParUtilisateur.ForEach(x => pasTrouve = pasTrouve && ContexteDb.PropositionsTarifs.AsNoTracking().Where(y => y.FournisseurId == x && y.ProduitId != propositionTarif.ProduitId && y.DateActivationTarif > DateTime.Today).All(y => y.Reference != propositionTarif.Reference));
                    if (!pasTrouve)
                    {
                        erreur.Reference += "Une proposition sur un autre produit est déjà associée à la même référence. Vous ne pouvez associer une référence qu'à un seul et même produit.";
                    }
                    // When no sheet is given, one must already exist in FichesTechniques for this
                    // reference and supplier.
                    if (string.IsNullOrWhiteSpace(propositionTarif.FicheTech))
                    {
                        if (!ContexteDb.FichesTechniques.Any(x => x.Reference == propositionTarif.Reference && x.FournisseurId == propositionTarif.FournisseurId))
                        {
                            erreur.FicheTech += "Une proposition de tarif doit avoir une fiche technique.";
                        }
                    }
                    else if (propositionTarif.EstLienFicheTech)
                    {
                        try
                        {
                            // A malformed address makes Uri throw, and the catch below reports it
                            // with the exception text.
                            var uri = new Uri(propositionTarif.FicheTech);
                            // Only http and https are accepted. The host is resolved first, and if
                            // any of its addresses is internal, no request is sent.
                            if ((uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || Dns.GetHostAddresses(uri.DnsSafeHost).Any(EstAdresseInterne))
                            {
                                erreur.FicheTech += "Le lien " + propositionTarif.FicheTech + " n'est pas valide. ";
                            }
                            else
                            {
                                // The link must answer within 15 seconds, and redirects are not
                                // followed to another address. An error status makes GetResponse
                                // throw WebException, which is reported below.
                                var request = (HttpWebRequest)WebRequest.Create(uri);
                                request.Timeout = 15000;
                                request.UserAgent = "MercuDyn";
                                request.AllowAutoRedirect = false;
                                // The response is only needed to prove that the link answers, so
                                // it is disposed at once.
                                request.GetResponse().Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            erreur.FicheTech += "Le lien " + propositionTarif.FicheTech + " n'est pas valide. " + ex.Message;
                        }
                    }
                    else
                    {
                        // For an uploaded file, only a non-empty path that does not exist is an
                        // error; no path at all passes.
                        if (!string.IsNullOrEmpty(fichierFicheTechnique) && !File.Exists(fichierFicheTechnique))
                        {
                            erreur.FicheTech += "Le fichier " + fichierFicheTechnique + " est introuvable";
                        }
                    }
                }
                // When the unit of quotation does not allow fractional quantities, a non-zero PCB
                // must be whole.
                if (!UCDef.PeutAvoirPCBNonEntier(propositionTarif.Produit.UC) && (propositionTarif.PCB != decimal.Zero))
                {
                    // The (int) cast truncates. 0.5 gives 0 and fails; 2.5 gives 2, and 2.5 % 2 =
                    // 0.5, so it fails; 3 gives 3 % 3 = 0 and passes.
                    if ((int)propositionTarif.PCB == 0 || ((propositionTarif.PCB % (int)propositionTarif.PCB) != decimal.Zero))
                    {
                        erreur.PCB += "L'unité de vente doit être entière pour l'unité de cotation '" + propositionTarif.Produit.UC + "'.";
                    }
                }
                // The product graph is detached from the proposal, so that adding the proposal to
                // the context later does not also add the product or its family.
                propositionTarif.Produit = null;
            }
            return erreur;
        }

        /// <summary>
        /// Returns true for addresses a sheet link must not reach: loopback, unspecified, private
        /// and link-local ranges.
        /// </summary>
        private static bool EstAdresseInterne(IPAddress adresse)
        {
            // An IPv4 address written as IPv6 (::ffff:a.b.c.d) is unwrapped so the IPv4 rules
            // below apply to it.
            if (adresse.IsIPv4MappedToIPv6)
            {
                adresse = adresse.MapToIPv4();
            }
            if (IPAddress.IsLoopback(adresse))
            {
                return true;
            }
            var octets = adresse.GetAddressBytes();
            if (adresse.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // Covers link-local, site-local, unique-local fc00::/7 (first byte 0xFC or 0xFD
                // once the low bit is masked) and the unspecified address ::.
                return adresse.IsIPv6LinkLocal || adresse.IsIPv6SiteLocal || (octets[0] & 0xFE) == 0xFC || adresse.Equals(IPAddress.IPv6Any);
            }
            return octets[0] == 0 || octets[0] == 10 || octets[0] == 127
                || (octets[0] == 100 && octets[1] >= 64 && octets[1] <= 127)
                || (octets[0] == 169 && octets[1] == 254)
                || (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31)
                || (octets[0] == 192 && octets[1] == 168);
        }

        /// <summary>
        /// Moves a proposal from EnCreation to AValider and records a snapshot in Historique. Any
        /// other status returns false and changes nothing. A missing Id throws.
        /// </summary>
        public bool EnvoyerPropositionTarifEnValidation(int propositionId)
        {
            var proposition = ContexteDb.PropositionsTarifs.SingleOrDefault(x => x.Id == propositionId);
            if (proposition == null)
            {
                throw new Exception($"La proposition d'Id {propositionId} n'existe pas.");
            }
            if (proposition.Statut == EStatutPropositionTarif.EnCreation)
            {
                // Historique holds a JSON list of earlier snapshots; a blank value starts a new
                // list.
                var historique = string.IsNullOrWhiteSpace(proposition.Historique) ? new List<PropositionTarif>() : JsonConvert.DeserializeObject<List<PropositionTarif>>(proposition.Historique);
                // Historique is cleared before serialization, so each snapshot does not nest the
                // whole earlier history inside itself.
                proposition.Historique = "";
                historique.Add(proposition);
                proposition.Historique = JsonConvert.SerializeObject(historique);

                // The status changes after serialization, so the snapshot records the proposal as
                // it was in EnCreation.
                proposition.SetStatut(EStatutPropositionTarif.AValider);
                ContexteDb.SaveChanges();
                return true;
            }
            return false;
        }
    }
}
