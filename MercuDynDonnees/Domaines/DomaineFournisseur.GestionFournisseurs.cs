/*
 * Covers the supplier domain's tariff mail, supplier creation, editing, deletion and family
 * referencing. The mail builds an HTML table of tariffs that started between a given date and now,
 * and sends it to the log address. The three public create methods all go through
 * CreerFournisseur, and the three edit methods all go through ModifierFournisseur, so each set of
 * rights checks sits in one place. All reads and writes use the shared ContexteDb, and each method
 * calls SaveChanges itself rather than leaving it to the caller.
 */
using IxneRo.Exceptions.Metier;
using IxneRo.Helpers;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Text;

namespace MercuDynDonnees.Domaines
{
    public partial class DomaineFournisseur : Domaine
    {
        /// <summary>
        /// Keeps non-deleted tariffs whose start date lies between depuisLe and now, sorted by
        /// date, then supplier name, then designation. Each tariff becomes one table row. The table
        /// is put into the embedded template and mailed to the log address, with cci as blind copy
        /// and replies sent to support.
        /// </summary>
        public void EnvoyerEmailGenerationTarif(string cci, DateTime depuisLe, string mercuriale)
        {
            var tarifs = ObtenirTarifs(null, lectureSeule: true).Include(x => x.Fournisseur).Include(x => x.Produit)
                .Where(x => x.DateDebut != null
                    && x.Deleted == false
                    && x.DateDebut >= depuisLe
                    && x.DateDebut <= DateTimeOffset.Now)
                .OrderBy(x => x.DateDebut)
                .ThenBy(x => x.Fournisseur.RaisonSociale)
                .ThenBy(x => x.Designation)
                .Select(x => new
                {
                    FournisseurId = x.FournisseurId,
                    ProduitId = x.ProduitId,
                    PrixAchat = x.PrixAchat,
                    Designation = x.Designation,
                    Reference = x.Reference,
                    DateDebut = x.DateDebut,
                    UC = x.Produit.UC
                });

            // Any runs its own query before the list is fetched. When no tariff matches, the
            // method returns and no mail is sent.
            if (!tarifs.Any())
            {
                return;
            }

            var tarifsList = tarifs.ToList();

            // Every supplier is loaded once, with its rates, so rows need no query each. Single
            // then throws if a tariff's supplier is missing from this list.
            var fournisseurs = ContexteDb.Fournisseurs.AsNoTracking().Include(x => x.Taux).ToList();

            var messageBuilder = new StringBuilder();
            messageBuilder.Append("<table style='border-collapse:collapse;border:1 px solid black'>");
            messageBuilder.AppendLine("<tr style='background-color:#A8A8A8'>");
            messageBuilder.Append($"<tH>Au</th><th>Ref.</th><th>Fournisseur</th><th>Désignation</th>");
            messageBuilder.AppendLine("<th style='text-align:center'>UC</th><th style=''>PU HT</TH>");
            messageBuilder.AppendLine("</tr>");
            foreach (var tarif in tarifsList)
            {
                var fournisseur = fournisseurs.Single(x => x.FournisseurId == tarif.FournisseurId);
                messageBuilder.AppendLine("<tr>");
                messageBuilder.Append(string.Format("<td>{0:dd/MM}</td><td style='text-align:center'>{1}</td><td style='text-align:center'>{2}</td><td>{3}</td>",
                    tarif.DateDebut, tarif.Reference, fournisseur.RaisonSociale, tarif.Designation));
                messageBuilder.AppendLine($"<td style='text-align:center'>{tarif.UC}</td>");
                // The price shown is the purchase price with the supplier's Complet rate applied,
                // then rounded by ArrondiVELTAVIK. Single throws unless the supplier has exactly
                // one Complet entry; CreerFournisseur adds that entry when it is missing.
                var prixComplet = TarifHelper.ApplicationTaux(tarif.PrixAchat, fournisseur.Taux.Single(tx => tx.TauxId == ETarifTaux.Complet.ToString()));
                var prix = prixComplet.ArrondiVELTAVIK();
                // The 0.00# format shows two or three decimals: 12.5 gives "12.50" and 12.345
                // gives "12.345".
                messageBuilder.AppendLine($"<td style='width:100px;text-align:right'>{prix:0.00#} €</td>");
                messageBuilder.AppendLine("</tr>");
            }
            messageBuilder.Append("</table>");

            // The template is read from an embedded resource by its full manifest name, so moving
            // or renaming the file breaks this lookup.
            var stream = new StreamReader(GenerateurExcel.GetResourceFileStream("MercuDynDonnees.GenerationDocuments.Modeles.Emails.MiseAJourTarif.html"));
            string message = stream.ReadToEnd();
            // The placeholder is replaced as literal text. If the template lacks it, the mail goes
            // out without the table.
            message = message.Replace("{{var:miseajourliste:\"\"}}", messageBuilder.ToString());

            EnvoiDeMail.EnvoiMailSimple(new ParamEmail(EnvoiDeMail.AdresseLog, objet: "Evolution des tarifs VELTAVIK'Pro", corpsHtml: message)
            {
                ReplyTo = EnvoiDeMail.AdresseSupport,
                Cci = cci
            });
        }

        public int CreerFournisseurStandard(Fournisseur f)
        {
            return CreerFournisseur(f);
        }

        public int CreerIndustriel(Industriel i)
        {
            return CreerFournisseur(i);
        }

        /// <summary>
        /// Only admins may create non-local suppliers. Names must be unique among suppliers of the
        /// matching type, and local suppliers must pass their own validation. Rate entries that are
        /// missing are added before the supplier is saved, and the key is then returned.
        /// </summary>
        private int CreerFournisseur(FournisseurAbstrait f)
        {
            var local = f as FournisseurLocal;
            if (local == null && !IdentiteService.EstAdminSurMercu) throw new UnauthorizedAccessException();

            var nouveauStandard = f as Fournisseur;
            if (nouveauStandard != null)
            {
                // The name check only queries suppliers of the same type as the new one.
                if (ContexteDb.Fournisseurs.OfType<Fournisseur>().Any(x => x.RaisonSociale == nouveauStandard.RaisonSociale))
                {
                    throw new ErreurMetierException("Il y a déjà un fournisseur avec cette raison sociale : " + nouveauStandard.RaisonSociale);
                }
            }

            var nouveauIndustriel = f as Industriel;
            if (nouveauIndustriel != null)
            {
                if (ContexteDb.Fournisseurs.OfType<Industriel>().Any(x => x.RaisonSociale == nouveauIndustriel.RaisonSociale))
                {
                    throw new ErreurMetierException("Il y a déjà un fournisseur avec cette raison sociale : " + nouveauIndustriel.RaisonSociale);
                }
            }

            if (local != null)
            {
                // Every validation message from the local supplier is passed in a single
                // exception, so nothing is saved.
                if (local.ErreurValidationMetier.Any()) throw new ErreurMetierException(local.ErreurValidationMetier.ToList());
            }

            //creation des entrées taux si elles n'existent pas
            if (f.Taux == null)
                f.Taux = new List<FournisseurTauxValeur>();

            // Each rate from ObtenirListeTaux that is absent from f.Taux gets a new entry, and
            // rates already given keep their values. SingleOrDefault throws if f.Taux holds two
            // entries with the same rate id.
            foreach (var td in ObtenirListeTaux().ToList())
            {
                var existe = f.Taux.SingleOrDefault(x => x.TauxId == td.TauxId);
                if (existe == null)
                {
                    existe = new FournisseurTauxValeur(0, td.TauxId, 1);
                    f.Taux.Add(existe);
                }
            }
            ContexteDb.Fournisseurs.Add(f);
            ContexteDb.SaveChanges();

            // Returns FournisseurId as it stands after SaveChanges has stored the entity.
            return f.FournisseurId;
        }

        public int CreerFournisseurLocal(FournisseurLocal f)
        {
            return CreerFournisseur(f);
        }

        /// <summary>
        /// Checks that the id belongs to a local supplier, then hands over to SupprimerFournisseur.
        /// That method still demands admin rights and no order lines, so a non-admin is refused
        /// even here.
        /// </summary>
        public void SupprimerFournisseurLocal(int flId)
        {
            var fournisseurLocal = ContexteDb.Fournisseurs
                .OfType<FournisseurLocal>()
                .FirstOrDefault(x => x.FournisseurId == flId);

            if (fournisseurLocal == null)
            {
                throw new NonSupprimableException("Ce fournisseur n'est pas un fournisseur local");
            }

            SupprimerFournisseur(flId);
        }

        public void ModifierFournisseurStandard(Fournisseur f)
        {
            ModifierFournisseur(f);
        }

        public void ModifierIndustriel(Industriel f)
        {
            ModifierFournisseur(f);
        }

        public void ModifierFournisseurLocal(FournisseurLocal f)
        {
            ModifierFournisseur(f);
        }

        /// <summary>
        /// Allowed for admins, or for the current user when FournisseursGeresPar links them to this
        /// supplier.
        /// </summary>
        private void ModifierFournisseur(FournisseurAbstrait f)
        {
            if (!IdentiteService.EstAdminSurMercu && !EstGerant(f))
            {
                throw new UnauthorizedAccessException();
            }

            // Attach followed by the Modified state writes every scalar property of the passed
            // object, so callers must send a fully populated entity. Attach throws if the context
            // already tracks another instance with the same key.
            ContexteDb.Fournisseurs.Attach(f);
            ContexteDb.Entry(f).State = EntityState.Modified;
            ContexteDb.SaveChanges();
        }

        private bool EstGerant(FournisseurAbstrait fournisseur)
        {
            return ContexteDb.FournisseursGeresPar
                .Any(x => x.UtilisateurFournisseurId == IdentiteService.IdentityUserId
                    && x.FournisseurId == fournisseur.FournisseurId);
        }

        public void SupprimerFournisseur(int fournisseurId)
        {
            if (!IdentiteService.EstAdminSurMercu) throw new UnauthorizedAccessException();

            // A supplier referenced by any order line cannot be deleted. The actual removal is
            // left to FournisseurRep.
            if (ContexteDb.CommandeLignes.Any(x => x.FournisseurId == fournisseurId) )
            {
                throw new NonSupprimableException("Ce fournisseur a été utilisé dans une commande ");
            }
            FournisseurRep.SupprimerFournisseur(fournisseurId);
        }

        /// <summary>
        /// When lectureseule is true, entities come back untracked. The query is deferred and runs
        /// only when the caller enumerates it.
        /// </summary>
        public IOrderedQueryable<FournisseurRefSurFamille> FamillesReferenceesPar(int fournisseurId, bool lectureseule)
        {
            IQueryable<FournisseurRefSurFamille> query = ContexteDb.FournisseurRefSurFamilles.Include(x => x.Famille);
            if (lectureseule)
            {
                query = query.AsNoTracking();
            }
            return query.Where(x => x.FournisseurId == fournisseurId)
                .OrderBy(x => x.Famille.Nom);
        }

        /// <summary>
        /// Makes the supplier's referenced families match familleIdList. Non-admins may only do
        /// this for local suppliers. A null list counts as empty and removes every referencing.
        /// </summary>
        public void RemplacerReferencementFamillesPar(IList<int> familleIdList, int fournisseurId)
        {
            //par defaut on ne peut changer les référencements que pour les fournisseurs locaux
            var fournisseur = ObtenirFournisseur(fournisseurId, false, lectureSeule: false);
            if (!(fournisseur is FournisseurLocal) && !IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();

            if (familleIdList == null)
            {
                familleIdList = new List<int>();
            }

            var actuels = ContexteDb.FournisseurRefSurFamilles
                .Where(x => x.FournisseurId == fournisseurId)
                .ToList();

            if (actuels.Any())
            {
                //Pour les familles déselectionnées on enlève de la table EtablissementChoixFournisseurs les entrées associées aux établissements
                var enleves = actuels.Where(x => familleIdList.All(y => y != x.FamilleId)).ToList();
                if (enleves.Any())
                {
                    foreach (var enleve in enleves)
                    {
                        var etsConcernes = ContexteDb.EtablissementChoixFournisseurs.Where(x => x.FournisseurId == enleve.FournisseurId && x.FamilleId == enleve.FamilleId);
                        ContexteDb.EtablissementChoixFournisseurs.RemoveRange(etsConcernes);
                    }
                    ContexteDb.FournisseurRefSurFamilles.RemoveRange(enleves);
                    // Removals are saved before additions, so a failure while adding leaves the
                    // removals committed.
                    ContexteDb.SaveChanges();
                }
            }

            if (familleIdList.Any())
            {
                // New ids are compared against the list loaded before the removals, so families
                // that were kept are not added twice.
                var ajouts = familleIdList.Where(id => !actuels.Any(x => x.FamilleId == id)).ToList();

                if (ajouts.Any())
                {
                    foreach (var famId in ajouts)
                    {
                        ContexteDb.FournisseurRefSurFamilles.Add(new FournisseurRefSurFamille(famId, fournisseurId));
                    }

                    ContexteDb.SaveChanges();
                }
            }
        }
    }
}
