/*
 * Exercises the client code that runs without WPF by pointing CacheFirstAccess and RestAccess at
 * ServeurLocal, a local HttpListener that counts the requests reaching each path. Each cache test
 * asserts on those counts: one request means the second answer came from the cache, two means the
 * server was asked again. The constructor points Parametres at a fresh temporary folder and loads
 * it, and Dispose deletes that folder, so saved orders and preferences never touch the real user
 * files. MemoryCache.Default, Settings.Default and Parametres are shared by the whole process, so
 * the collection runs these tests one at a time and the ids are chosen apart from those of other
 * tests.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MercuDyn4;
using MercuDyn4.Classes.API;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Vues.Commande;
using Xunit;

namespace MercuDyn.Tests
{
    /// <summary>
    /// Apart from the other tests: the memory cache, the user settings and the preferences are
    /// shared by the whole process.
    /// </summary>
    [CollectionDefinition(nameof(ClientTests), DisableParallelization = true)]
    public class ClientTestsSeuls
    {
    }

    /// <summary>
    /// What of the client runs without WPF: the cache in front of the web API, the saved order in
    /// progress, the preferences and the entry of decimals.
    /// </summary>
    [Collection(nameof(ClientTests))]
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// A stand-in for the web API on 127.0.0.1 that counts the requests per path and answers
        /// an empty JSON list to GET (an empty product, no price list, no account) and nothing to POST.
        /// </summary>
        sealed class ServeurLocal : IDisposable
        {
            /// <summary>
            /// Bound to Url in the constructor and closed by Dispose, which is also what ends the
            /// Repondre loop.
            /// </summary>
            readonly HttpListener _ecoute = new HttpListener();
            /// <summary>
            /// Requests per path. A concurrent dictionary because Repondre writes from a
            /// thread-pool task while the test thread reads through Appels.
            /// </summary>
            readonly ConcurrentDictionary<string, int> _appels = new ConcurrentDictionary<string, int>();

            /// <summary>
            /// Base address ending in "/", as HttpListener requires of a prefix; the clients under
            /// test get it as their server URL.
            /// </summary>
            public string Url { get; }

            public ServeurLocal()
            {
                // Port 0 lets the system pick a free port. The TcpListener is stopped at once so
                // the port is free again for HttpListener to bind.
                var libre = new TcpListener(IPAddress.Loopback, 0);
                libre.Start();
                var port = ((IPEndPoint)libre.LocalEndpoint).Port;
                libre.Stop();
                Url = $"http://127.0.0.1:{port}/";
                _ecoute.Prefixes.Add(Url);
                _ecoute.Start();
                // The loop runs in the background, so the constructor returns with the listener
                // already started and any request that comes in waits to be served.
                Task.Run(Repondre);
            }

            /// <summary>
            /// Zero for a path never requested. The key has no leading slash, e.g.
            /// "famille/pourEtab/9302".
            /// </summary>
            public int Appels(string chemin) => _appels.TryGetValue(chemin, out var n) ? n : 0;

            void Repondre()
            {
                while (_ecoute.IsListening)
                {
                    HttpListenerContext contexte;
                    // Once Dispose closes the listener, GetContext throws and the task ends here
                    // instead of spinning.
                    try { contexte = _ecoute.GetContext(); }
                    catch (Exception) { return; }

                    // AbsolutePath leaves out the query string, so requests that differ only by
                    // query count under one path.
                    var chemin = contexte.Request.Url.AbsolutePath.TrimStart('/');
                    _appels.AddOrUpdate(chemin, 1, (_, n) => n + 1);
                    // Order matters: the exact "Inconnu" path is tested before the produitMinimum
                    // prefix so it gets null. Examples: "mercuriale/produitMinimum/P9301" gives
                    // "{}", an empty product; "mercuriale/9308/False/9301" gives "null";
                    // "famille/pourEtab/9301" gives "[]"; any method other than GET gets an empty
                    // body.
                    var corps = contexte.Request.HttpMethod != "GET" ? ""
                        : chemin == "mercuriale/produitMinimum/Inconnu" || chemin == "access/amercudyn" ? "null"
                        : chemin.StartsWith("mercuriale/produitMinimum/") ? "{}"
                        : chemin.StartsWith("mercuriale/") ? "null"
                        : "[]";
                    var octets = Encoding.UTF8.GetBytes(corps);
                    contexte.Response.ContentType = "application/json";
                    // The length is set before writing to the stream; Close then sends the
                    // response and frees the context.
                    contexte.Response.ContentLength64 = octets.Length;
                    contexte.Response.OutputStream.Write(octets, 0, octets.Length);
                    contexte.Response.Close();
                }
            }

            public void Dispose() => _ecoute.Close();
        }

        /// <summary>
        /// One folder per test instance; the "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        readonly string _dossier = Path.Combine(Path.GetTempPath(), "ClientTests-" + Guid.NewGuid().ToString("N"));

        public ClientTests()
        {
            Directory.CreateDirectory(_dossier);
            // Must come before Charger: the load, and every later Sauver, uses this path instead
            // of the user's file.
            Parametres.CheminFichier = Path.Combine(_dossier, "Parametres.json");
            Parametres.Charger();
        }

        /// <summary>
        /// Recursive, so the saved order and Parametres.json go with the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(_dossier, true);

        // Identifiants propres à ces tests : MemoryCache.Default est commun au processus.
        const int Etab = 9301, EtabVoisin = 93012, Famille = 9307;

        [Fact]
        public void Cache_sert_la_reponse_une_fois_recue()
        {
            using (var serveur = new ServeurLocal())
            {
                var acces = new CacheFirstAccess("login", "mdp", serveur.Url);
                // Etab + 1 (9302) gives this test a cache key that no other test fills.
                acces.ObtenirFamillesPourEtab(Etab + 1);
                acces.ObtenirFamillesPourEtab(Etab + 1);
                Assert.Equal(1, serveur.Appels("famille/pourEtab/" + (Etab + 1)));

                // Une mise à jour forcée repasse par le serveur une seule fois.
                acces.ForceMiseAjourSurProchaineOperation = true;
                // The forced call reaches the server and clears the flag; the next call is served
                // from the cache again, hence 2 and not 3.
                acces.ObtenirFamillesPourEtab(Etab + 1);
                acces.ObtenirFamillesPourEtab(Etab + 1);
                Assert.Equal(2, serveur.Appels("famille/pourEtab/" + (Etab + 1)));
                Assert.False(acces.ForceMiseAjourSurProchaineOperation);
            }
        }

        [Fact]
        public void Cache_changement_de_fournisseur_vide_la_famille_et_l_etablissement_seulement()
        {
            using (var serveur = new ServeurLocal())
            {
                // ViderSurChangementFournisseurAffecte is static, so the cache it empties is the
                // one this instance reads.
                var acces = new CacheFirstAccess("login", "mdp", serveur.Url);
                void ToutDemander()
                {
                    acces.ObtenirFamillesPourEtab(Etab);
                    acces.ObtenirFamillesPourEtab(EtabVoisin);
                    acces.ObtenirMercuriale(new FamilleOuGamme(Famille, false), EtabVoisin, null, false);
                    acces.ObtenirMercuriale(new FamilleOuGamme(Famille + 10, false), EtabVoisin, null, false);
                }

                // First pass: each of the four keys costs one request.
                ToutDemander();
                CacheFirstAccess.ViderSurChangementFournisseurAffecte(Famille, Etab);
                ToutDemander();

                // 2 = one request before the purge and one after: the families of establishment
                // 9301 and the price list of family 9307 were dropped, even though that price list
                // was asked for establishment 93012.
                Assert.Equal(2, serveur.Appels($"famille/pourEtab/{Etab}"));
                Assert.Equal(2, serveur.Appels($"mercuriale/{Famille}/False/{EtabVoisin}"));
                // L'établissement 93012 et la famille 9317 ne sont pas pris pour 9301 et 9307.
                Assert.Equal(1, serveur.Appels($"famille/pourEtab/{EtabVoisin}"));
                // 1 = still cached: the purge matches whole ids, so 93012, which begins with 9301,
                // and family 9317 are kept.
                Assert.Equal(1, serveur.Appels($"mercuriale/{Famille + 10}/False/{EtabVoisin}"));
            }
        }

        [Fact]
        public void Cache_distingue_une_gamme_d_une_famille_de_meme_id()
        {
            using (var serveur = new ServeurLocal())
            {
                var acces = new CacheFirstAccess("login", "mdp", serveur.Url);
                // Same id 9308, once as a family and once as a range; the flag shows up as
                // False/True in the path and must be part of the cache key, or the second call
                // would return the first answer.
                acces.ObtenirMercuriale(new FamilleOuGamme(9308, false), Etab, null, false);
                acces.ObtenirMercuriale(new FamilleOuGamme(9308, true), Etab, null, false);

                Assert.Equal(1, serveur.Appels($"mercuriale/9308/False/{Etab}"));
                Assert.Equal(1, serveur.Appels($"mercuriale/9308/True/{Etab}"));
            }
        }

        [Fact]
        public void Cache_modifier_un_produit_oublie_ce_produit()
        {
            using (var serveur = new ServeurLocal())
            {
                var acces = new CacheFirstAccess("login", "mdp", serveur.Url);
                acces.ObtenirProduitMinimum("P9301");
                acces.ObtenirProduitMinimum("P9301");
                // Posts to mercuriale/modif/produitMiniClient and drops P9301 from the cache, so
                // the next read asks the server again: 2 reads in total instead of 1.
                acces.ModifierProduit(new ProduitMinimum { Id = "P9301" });
                acces.ObtenirProduitMinimum("P9301");

                Assert.Equal(2, serveur.Appels("mercuriale/produitMinimum/P9301"));
                Assert.Equal(1, serveur.Appels("mercuriale/modif/produitMiniClient"));

                // Un produit que le serveur ne connaît pas rend null, qui n'est pas gardé
                Assert.Null(acces.ObtenirProduitMinimum("Inconnu"));
                Assert.Null(acces.ObtenirProduitMinimum("Inconnu"));
                Assert.Equal(2, serveur.Appels("mercuriale/produitMinimum/Inconnu"));
            }
        }

        [Fact]
        public void Cache_desactive_par_l_utilisateur_ne_garde_rien()
        {
            using (var serveur = new ServeurLocal())
            {
                var acces = new CacheFirstAccess("login", "mdp", serveur.Url);
                // Settings.Default is process-wide, so the finally puts it back; otherwise every
                // later test would run with the cache turned off.
                MercuDyn4.Properties.Settings.Default.NePasUtiliserCache = true;
                try
                {
                    acces.ObtenirFamillesPourEtab(Etab + 2);
                    acces.ObtenirFamillesPourEtab(Etab + 2);
                }
                finally
                {
                    MercuDyn4.Properties.Settings.Default.NePasUtiliserCache = false;
                }
                // Etab + 2 (9303): both calls reached the server because nothing was kept.
                Assert.Equal(2, serveur.Appels("famille/pourEtab/" + (Etab + 2)));
            }
        }

        [Fact]
        public void Gammes_du_produit_demandees_sur_le_chemin_du_produit()
        {
            using (var serveur = new ServeurLocal())
            {
                // RestAccess has no cache; only the path it builds is checked.
                new RestAccess("login", "mdp", serveur.Url).ObtenirGammesDuProduit("P9303");
                Assert.Equal(1, serveur.Appels("mercuriale/gammesDuProduit/P9303"));
            }
        }

        [Fact]
        public void Connexion_d_un_compte_que_le_serveur_ne_trouve_pas_rend_null()
        {
            using (var serveur = new ServeurLocal())
            {
                // The server body ("[]" to a GET, empty otherwise) holds no account, so the call
                // returns null. The expected path ends with "/", so the login is not in the path.
                Assert.Null(new RestAccess("inconnu", "mdp", serveur.Url).ConnexionApplication("WPF"));
                Assert.Equal(1, serveur.Appels("access/connectUser/"));
            }
        }

        static VueCommandeDetaillee CommandeAvecUneLigneAjoutee()
        {
            // One line built with the constructor counts as added (EstAjoutee), so the order has
            // changes waiting to be sent and SauverCommandeEnCours writes it.
            var commande = new VueCommandeDetaillee { CommandeId = "C1", NomCommande = "Semaine 12", EtablissementId = Etab };
            // A fractional quantity checks that the decimal survives the round trip through the
            // file.
            commande.LignesCommande.Add(new VueLigneCommande("Livrer avant 8h", 4, 1) { QuantiteDemandee = 2.5m });
            return commande;
        }

        [Fact]
        public void Commande_en_cours_sauvee_reprise_puis_supprimee()
        {
            Outils.SauverCommandeEnCours(CommandeAvecUneLigneAjoutee());
            // The saved order goes next to Parametres.json, i.e. into the folder the constructor
            // created.
            Assert.Equal(_dossier, Path.GetDirectoryName(Outils.NomCommandeSauvegardee));

            var reprise = Outils.ChargerCommandeSauvegardee();
            Assert.Equal("Semaine 12", reprise.NomCommande);
            var ligne = Assert.Single(reprise.LignesCommande);
            Assert.Equal(2.5m, ligne.QuantiteDemandee);
            // La ligne reste à envoyer au serveur.
            Assert.True(ligne.EstAjoutee);

            // After deletion the file is gone and loading returns null instead of throwing.
            Outils.SupprimerCommandeSauvegardee();
            Assert.False(File.Exists(Outils.NomCommandeSauvegardee));
            Assert.Null(Outils.ChargerCommandeSauvegardee());
        }

        [Fact]
        public void Commande_sans_modification_pas_sauvee()
        {
            var commande = CommandeAvecUneLigneAjoutee();
            // NettoyerSynchro clears the line's pending state; with nothing left to send, no file
            // is written.
            commande.LignesCommande[0].NettoyerSynchro();
            Outils.SauverCommandeEnCours(commande);
            Assert.False(File.Exists(Outils.NomCommandeSauvegardee));
        }

        [Fact]
        public void Parametres_sauves_puis_relus()
        {
            var date = new DateTime(2024, 3, 4, 10, 0, 5);
            Parametres.DernierLogin = "cuisine.centrale";
            Parametres.DateDerniereSynchro = date;
            Parametres.DernierIdEtablissement = 12;
            Parametres.Largeur = 1400;
            Parametres.LargeursDesignations[7] = 250.5;
            Parametres.ImprimerTitreCommande = "True";
            // Saved to the temporary Parametres.json set up by the constructor.
            Parametres.Sauver();

            // The in-memory values are overwritten or cleared before Charger, so each assertion
            // below proves the value came back from the file.
            Parametres.DernierLogin = "autre";
            Parametres.DateDerniereSynchro = null;
            Parametres.LargeursDesignations.Clear();
            Parametres.Charger();

            Assert.Equal("cuisine.centrale", Parametres.DernierLogin);
            Assert.Equal(date, Parametres.DateDerniereSynchro);
            // Depends on the date read back: with a valid date in DateDerniereSynchro the synchro
            // counts as valid.
            Assert.True(Parametres.AUneSynchroValide);
            Assert.Equal(12, Parametres.DernierIdEtablissement);
            Assert.Equal(1400, Parametres.Largeur);
            Assert.Equal(250.5, Parametres.LargeursDesignations[7]);
            Assert.Equal("True", Parametres.ImprimerTitreCommande);
        }

        [Fact]
        public void ConversionVersDecimal_accepte_point_et_virgule()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // fr-FR makes the comma the decimal separator, so "2.5" succeeds only if the point is
            // also accepted.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                Assert.True(Outils.ConversionVersDecimal("2.5", out var point));
                Assert.True(Outils.ConversionVersDecimal("2,5", out var virgule));
                Assert.Equal(2.5m, point);
                Assert.Equal(2.5m, virgule);
                // A text with both separators is refused rather than read as thousands plus
                // decimals; a word is refused too.
                Assert.False(Outils.ConversionVersDecimal("1,234.5", out _));
                Assert.False(Outils.ConversionVersDecimal("deux", out _));
            }
            finally
            {
                // Tests share threads, so the culture is put back even when an assertion fails.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
