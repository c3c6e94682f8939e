/*
 * Unit tests for the IxneRo helpers. Each test calls one helper directly on in-memory data and
 * asserts its exact output. The areas covered are decimal rounding, index reordering on
 * IAvecIndice lists, the last business day of a month, a bounded queue, validation messages, the
 * mock identity service, temp folder setup and cleanup, the NLog fallback and reversible password
 * encryption. The only state the tests share is the process-wide NLog configuration; the folder
 * test gives its temp folder a unique name and deletes it itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using IxneRo;
using IxneRo.Exceptions;
using IxneRo.Helpers;
using IxneRo.Identite;
using IxneRo.Infrastructure;
using IxneRo.Interface;
using IxneRo.Loggers;
using Xunit;

namespace MercuDyn.Tests
{
    public class IxneRoTests
    {
        /// <summary>
        /// Minimal IAvecIndice implementation so the index helpers can be exercised on plain
        /// objects.
        /// </summary>
        class Element : IAvecIndice
        {
            public int Indice { get; set; }
        }

        /// <summary>
        /// Builds a list whose items carry the given indices in the given order; list position and
        /// Indice are independent, and the reordering tests rely on that.
        /// </summary>
        static List<Element> Elements(params int[] indices) => indices.Select(i => new Element { Indice = i }).ToList();

        [Fact]
        public void ArrondiVELTAVIK_arrondit_a_trois_et_six_decimales()
        {
            // Three decimals: the fourth digit 5 rounds 1.23456 up to 1.235, and 1.9999 carries
            // all the way to 2.000.
            Assert.Equal(1.235m, CalculsHelper.ArrondiVELTAVIK(1.23456m));
            Assert.Equal(2.000m, CalculsHelper.ArrondiVELTAVIK(1.9999m));
            Assert.Equal(1.234568m, CalculsHelper.ArrondiVELTAVIK6(1.2345678m));
        }

        [Fact]
        public void SurIndice_deplace_echange_et_renumerote()
        {
            var liste = Elements(1, 2, 3);
            // Moves change Indice values, not list positions: the item with Indice 1 moves down by
            // swapping with the holder of Indice 2, so positions read 2, 1, 3.
            SurIndice.DeplacementBas(new List<IAvecIndice> { liste[0] }, liste);
            Assert.Equal(new[] { 2, 1, 3 }, liste.Select(x => x.Indice));

            // liste[2] holds Indice 3; moving it up swaps it with the holder of Indice 2, which is
            // liste[0], giving 3, 1, 2.
            SurIndice.DeplacementHaut(new List<IAvecIndice> { liste[2] }, liste);
            Assert.Equal(new[] { 3, 1, 2 }, liste.Select(x => x.Indice));

            // Le dernier ne descend pas plus bas
            SurIndice.DeplacementBas(new List<IAvecIndice> { liste[0] }, liste);
            Assert.Equal(new[] { 3, 1, 2 }, liste.Select(x => x.Indice));

            // Renumbering follows list position rather than current Indice, since ordering by
            // Indice would have kept 3, 1, 2.
            SurIndice.RecalculerIndex(liste);
            Assert.Equal(new[] { 1, 2, 3 }, liste.Select(x => x.Indice));

            // Giving liste[2] Indice 1 pushes the others after it in their existing order, so
            // liste[0] becomes 2 and liste[1] becomes 3.
            SurIndice.DeplacerEltAIndice(liste, liste[2], 1);
            Assert.Equal(new[] { 2, 3, 1 }, liste.Select(x => x.Indice));
        }

        [Fact]
        public void Indices_nouvel_indice_et_tri()
        {
            // The next index is the maximum plus one, or 1 for an empty list; {3, 7} gives 8, so
            // gaps are not filled.
            Assert.Equal(1, new List<IAvecIndice>().ObtenirNouvelIndice());
            Assert.Equal(8, Elements(3, 7).Cast<IAvecIndice>().ObtenirNouvelIndice());

            var liste = Elements(3, 1, 2).Cast<IAvecIndice>().ToList();
            liste.TrierParIndice();
            Assert.Equal(new[] { 1, 2, 3 }, liste.Select(x => x.Indice));
            // Sorting is pinned to list-backed sequences: an array passed as the same interface
            // raises InvalidCastException.
            Assert.Throws<InvalidCastException>(() => Elements(2, 1).Cast<IAvecIndice>().ToArray().TrierParIndice());
        }

        /// <summary>
        /// In each case the month's last day is a Saturday, a Sunday, or a weekday in a leap
        /// February, so the result steps back one day, two days, or not at all.
        /// </summary>
        [Theory]
        [InlineData(2024, 8, 30)]  // le 31 août 2024 est un samedi
        [InlineData(2024, 3, 29)]  // le 31 mars 2024 est un dimanche
        [InlineData(2024, 2, 29)]  // année bissextile, un jeudi
        public void Date_dernier_jour_ouvre_du_mois(int annee, int mois, int jourAttendu)
        {
            // The day and time of the input are ignored and the result is a midnight date; the
            // second overload takes the month before the year and must agree with the first.
            Assert.Equal(new DateTime(annee, mois, jourAttendu), Date.ObtenirDernierJourOuvre(new DateTime(annee, mois, 10, 15, 30, 0)));
            Assert.Equal(new DateTime(annee, mois, jourAttendu), Date.ObtenirDernierJourOuvre(mois, annee));
        }

        [Fact]
        public void Date_mois_hors_limites_leve()
        {
            // Month 13 is rejected rather than rolled into the next year.
            Assert.Throws<ArgumentOutOfRangeException>(() => Date.ObtenirDernierJourOuvre(13, 2024));
        }

        [Fact]
        public void FixedSizedQueue_ne_garde_que_les_plus_recents()
        {
            // Capacity 2: the third Enqueue evicts the oldest item, 1, while the order stays
            // first-in first-out.
            var file = new FixedSizedQueue<int>(2);
            file.Enqueue(1);
            file.Enqueue(2);
            file.Enqueue(3);

            Assert.True(file.TryDequeue(out var premier));
            Assert.Equal(2, premier);
            Assert.True(file.TryDequeue(out var second));
            Assert.Equal(3, second);
            Assert.True(file.IsEmpty);
            // Once the queue is drained, TryDequeue reports false instead of throwing.
            Assert.False(file.TryDequeue(out _));
        }

        [Fact]
        public void ExceptionHelper_liste_chaque_erreur_sous_l_entete()
        {
            var message = ExceptionHelper.GenererMessageErreur(
                new List<ValidationResult> { new ValidationResult("Nom requis"), new ValidationResult("Prix négatif") }, "Produit 12");

            // The header is 'Erreur de validation sur ' followed by the label, and every line, the
            // last included, ends with Environment.NewLine.
            Assert.Equal("Erreur de validation sur Produit 12" + Environment.NewLine + "Nom requis" + Environment.NewLine + "Prix négatif" + Environment.NewLine, message);
            // A null label fails with NullReferenceException even when there are no errors to
            // list.
            Assert.Throws<NullReferenceException>(() => ExceptionHelper.GenererMessageErreur(new List<ValidationResult>(), null));
        }

        [Fact]
        public void MockServiceIdentite_roles_par_utilisateur()
        {
            // User 1 is a super-admin and may manage special items; ChangerUserId then switches
            // the simulated user on the same instance.
            var service = new MockServiceIdentite(1);
            Assert.True(service.EstSuperAdmin);
            Assert.True(service.PeutGererSpeciauxSurMercu);

            service.ChangerUserId(3);
            Assert.Equal(new[] { RolesDef.AdminMercu }, service.Roles);
            Assert.True(service.EstAdminSurMercu);
            Assert.False(service.EstSuperAdmin);

            service.ChangerUserId(4);
            Assert.Equal(new[] { RolesDef.UserMercu }, service.Roles);
            Assert.False(service.EstAdminSurMercu);

            service.ChangerUserId(2);
            // User 2 has no roles at all, and UtilisateurPrincipalId follows the last
            // ChangerUserId.
            Assert.Empty(service.Roles);
            Assert.False(service.PeutGererSpeciauxSurMercu);
            Assert.Equal(2, service.UtilisateurPrincipalId);
        }

        [Fact]
        public void MockServiceIdentite_refuse_un_nom_en_double()
        {
            IIdentityService service = new MockServiceIdentite(1);
            // The returned id is the key used by ObtenirIdentityPourUser.
            int id = service.CreerIdentite("jean", "secret", "jean@exemple.test", new List<string> { RolesDef.UserMercu }, null);

            Assert.Equal("jean", service.ObtenirIdentityPourUser(id).UserName);
            // Only the user name matters for the duplicate check: a different password, email and
            // empty role list still raise DuplicateNameException.
            Assert.Throws<System.Data.DuplicateNameException>(() => service.CreerIdentite("jean", "x", "y", new List<string>(), null));
        }

        [Fact]
        public void ParametrageStandard_cree_ses_dossiers_sous_le_temporaire()
        {
            // A fresh GUID in compact form keeps repeated or concurrent runs from sharing a
            // folder.
            var nomApp = "MercuDynTests-" + Guid.NewGuid().ToString("N");
            // The constructor itself creates the folder tree under the system temp path.
            var parametrage = new ParametrageStandard(nomApp);
            try
            {
                var racine = Path.Combine(Path.GetTempPath(), nomApp);
                Assert.Equal(racine, parametrage.CheminTemporaireApp);
                Assert.Equal(Path.Combine(racine, "Documents"), parametrage.CheminTemporaireDocuments);
                Assert.True(Directory.Exists(parametrage.CheminTemporaireLogs));
                Assert.True(Directory.Exists(parametrage.CheminTemporaireImages));

                var ancien = Path.Combine(parametrage.CheminTemporaireDocuments, "ancien.xlsx");
                var recent = Path.Combine(parametrage.CheminTemporaireDocuments, "recent.xlsx");
                File.WriteAllText(ancien, "a");
                File.WriteAllText(recent, "b");
                // Backdating the last access by eight days makes ancien stale, while recent keeps
                // the current time.
                File.SetLastAccessTime(ancien, DateTime.Now.AddDays(-8));

                // Cleanup deletes only the stale file, so the age cutoff falls between the current
                // time and eight days ago.
                parametrage.NettoyerDossiers();

                Assert.False(File.Exists(ancien));
                Assert.True(File.Exists(recent));
            }
            finally
            {
                // The recursive delete removes the whole tree even when an assertion has failed.
                Directory.Delete(parametrage.CheminTemporaireApp, true);
            }
        }

        [Fact]
        public void Logger_sans_configuration_NLog_devient_NullLogger()
        {
            // Clearing the process-wide NLog configuration is what makes InitialiserLogs fall
            // back, and it also affects any other test in the same process that uses NLog.
            NLog.LogManager.Configuration = null;
            var logger = LoggerTools.InitialiserLogs(Path.GetTempPath());

            Assert.IsType<NullLogger>(logger);
            // The call only has to complete without throwing, even with a null context and an
            // empty exception.
            logger.LogError("rien", new ContexteLog(null), new Exception());
        }

        [Fact]
        public void LocalPasswordReversible_retrouve_le_mot_de_passe()
        {
            var lpr = new LocalPasswordReversible();
            // A second instance decrypts the text, so the key does not depend on the instance that
            // encrypted it; accented characters also survive the round trip.
            var chiffre = lpr.EncryptToString("Mot de passe é");

            Assert.NotEqual("Mot de passe é", chiffre);
            Assert.Equal("Mot de passe é", new LocalPasswordReversible().DecryptString(chiffre));
        }
    }
}
