/*
 * Lays out one landscape A3 Excel order sheet in which each selected supplier gets a three-column
 * block holding designation, packaging and quantity, with five blocks side by side per page.
 * Generer and GenererStream run GenererExcel, which builds one list of lines per supplier, sorts
 * the suppliers by name and writes each one through EcrireFournisseur, then pass the workbook to
 * Terminer. The writing position is shared state: Li is the absolute row and Col is the first
 * column of the current block. Their setters move on to the next block or the next page when a row
 * or column limit is passed. GenererEmail builds the same document and attaches it to an email.
 */
using GemBox.Spreadsheet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Vues.Commande;
using IxneRo.Helpers;
using MercuDynDonnees.Modeles.Fournisseurs;

namespace MercuDynDonnees.GenerationDocuments
{
    public class GenerateurBonCommandeA3 : GenerateurBonCommandeAbstrait, IGenerateurBonCommande, IGenerateurExcel
    {
        /// <summary>
        /// Page index starting at 1. The Col setter raises it when writing wraps past the last
        /// column, and Li uses it to turn the page-relative _li into an absolute row.
        /// </summary>
        private int _nbPage = 1;
        #region ATTRIBUTS
        /// <summary>
        /// Rows on a page are counted from 1 because row 0 holds the title. With 55 as the last
        /// row, _nbLignePage is 54.
        /// </summary>
        static int _departLigneProduit = 1;
        static int _derniereLignePage = 55;
        static int _derniereColonnePage = 14;
        static int _nbLignePage = _derniereLignePage - _departLigneProduit;
        /// <summary>
        /// Five supplier blocks of three columns fill columns 0 to 14, the width of one page.
        /// </summary>
        static int _nbColFourn = 5;
        private int _li;
        /// <summary>
        /// Absolute sheet row: for example, _li 5 on page 2 gives 5 + 55 = 60. Setting a value past
        /// the current page's last row does not store it; writing moves to the top of the next
        /// column block instead.
        /// </summary>
        public int Li
        {
            get { return _li + _derniereLignePage * (_nbPage -1); }
            set
            {
                if (value > (_derniereLignePage * _nbPage))
                {
                    reinitiliserLi();
                    return;
                }
                _li = value - _derniereLignePage * (_nbPage - 1);
            }
        }
        private int _col;
        public int Col
        {
            get { return _col; }
            set {
                
                // Past column 14 the next block starts at column 0 of a new page. Adding 4 to _li
                // makes that block start at relative row 5, the same start reinitiliserLi uses on
                // later pages.
                if (value > _derniereColonnePage)
                {
                    _col = 0;
                    _nbPage = _nbPage + 1;
                    _li = _li + 4;
                    return;
                }
                _col = value;
            }
        }
        protected ParametresBDC MesParametres => (ParametresBDC)Parametres;

        #endregion
        #region CONSTRUCTEUR

        public GenerateurBonCommandeA3(ParametresCommuns parametres) : base(parametres)
        {
        }

        #endregion
        #region MÉTHODES PUIBLIQUES
        /// <summary>
        /// Permet d'imprimer le bon de commande contenu dans les objets VueCommandeDetaillee
        /// </summary>
        /// <param name="vueCommandes"></param>
        /// <param name="etablissement"></param>
        /// <param name="fournisseurs"></param>
        private void GenererExcel(List<VueCommandeDetaillee> vueCommandes, Etablissement etablissement, List<int> fournisseurs)
        {

            OuvrirExcel("BonCommandePaysageA3");

            ExcelFile.Worksheets[0].Name = "Commande";

            ExcelFile.Worksheets[0].Cells[0, 0].Value = etablissement.RaisonSociale;

            // Columns whose index is not a multiple of 3 are the packaging and quantity columns of
            // each block, so they are centred. The designation columns 0, 3, 6, 9 and 12 keep the
            // template alignment.
            for (int i = 0; i <= _derniereColonnePage; i++)
            {
                ExcelFile.Worksheets[0].Columns[i].Style.ShrinkToFit = true;
                if (i % 3 != 0) ExcelFile.Worksheets[0].Columns[i].Style.HorizontalAlignment = HorizontalAlignmentStyle.Center;
            }
            // reinitiliserLi sets _li to row 1 but also advances Col by 3, so Col is set back to 0
            // to start the first block at the left edge.
            reinitiliserLi();
            Col = 0;

            List<VueLignesCommandeFournisseur> toutesLesCommandeFournisseurs = GenererVueLignesCommandesFournisseur(vueCommandes, fournisseurs);
            //Tri par nom puisque l'objet n'existe plus pour la clé primaire
            toutesLesCommandeFournisseurs = toutesLesCommandeFournisseurs
                .OrderBy(x => x.VueCommandeFournisseur.NomFournisseur)
                .ToList();
            foreach (VueLignesCommandeFournisseur vueLigneFournisseur in toutesLesCommandeFournisseurs)
            {
                // With more than five suppliers, a block that would not fit below the current row
                // (its lines plus three rows, compared with 54) is sent to the next block. Adding
                // 54 pushes Li past the page's last row, so the Li setter calls reinitiliserLi.
                if ((Li != 0) && (toutesLesCommandeFournisseurs.Count > _nbColFourn) && (_li + vueLigneFournisseur.LignesCommande.Count + 3 > _nbLignePage))
                {
                    Li = Li + _nbLignePage;
                }
                EcrireFournisseur(vueLigneFournisseur, etablissement);
                // With five suppliers or fewer, every block fits across one page. After each
                // supplier, the same overflow sends the next one to its own column block, unless
                // some supplier has 51 lines or more.
                if ((Li != 0) && (toutesLesCommandeFournisseurs.Count <= _nbColFourn))
                {
                    if (toutesLesCommandeFournisseurs.Max(x => x.LignesCommande.Count) < _nbLignePage - 3)
                    {
                        Li = Li + _nbLignePage;
                    }
                }
            }
        }

        public void Generer(VueCommandeDetaillee vueCommande, Etablissement e)
        {
            // The file name joins a prefix, the order id and a timestamp running from day to
            // fraction of a second.
            var destination = Path.Combine(Parametres.CheminDocument, "MD4-BCA3" + vueCommande.CommandeId + DateTimeOffset.Now.ToString("ddhhmmssffff") + ".xlsx");
            var vues = new List<VueCommandeDetaillee>()
            {
                vueCommande
            };
            Generer(destination, vues, e);
        }
        public void Generer(string destination, List<VueCommandeDetaillee> vueCommandes, Etablissement etablissement)
        {
            GenererExcel(vueCommandes, etablissement, MesParametres.FournisseurIds);
            Terminer(destination);
        }

        public MemoryStream GenererStream(List<VueCommandeDetaillee> vueCommandes, Etablissement etablissement)
        {
            GenererExcel(vueCommandes, etablissement, MesParametres.FournisseurIds);
            return Terminer(Parametres.SortieEnPDF);
        }

        public MemoryStream GenererStream(VueCommandeDetaillee vueCommande, Etablissement etablissement)
        {
            var vues = new List<VueCommandeDetaillee>() { vueCommande };
            return GenererStream(vues, etablissement);
        }

        public ParamEmail GenererEmail(VueCommandeDetaillee vueCommande, Etablissement e, string sendTo, string copyTo, string replyTo, string message)
        {
            // Returns null without generating anything if the recipient, copy address, reply-to
            // address or message is blank.
            if (string.IsNullOrWhiteSpace(sendTo) || string.IsNullOrWhiteSpace(copyTo) || string.IsNullOrWhiteSpace(replyTo) || string.IsNullOrWhiteSpace(message))
            {
                return null;
            }
            Generer(vueCommande, e);
            var corpsMessage = new StreamReader(GenerateurExcel.GetResourceFileStream("MercuDynDonnees.GenerationDocuments.Modeles.Emails.EnvoiCommandesFournisseurs.html")).ReadToEnd();
            // The user's message replaces the template placeholder, with its line breaks turned
            // into HTML line-break tags.
            corpsMessage = corpsMessage.Replace("{{var:message:\"\"}}", message.Replace(Environment.NewLine, "<br/>"));
            var param = new ParamEmail(sendTo, e.RaisonSociale + " : Commande du " + DateTime.Today.Date.ToString("dd/MM/yyyy"), corpsMessage, IxneRo.Enumerations.ETypeSmtp.ServeurExterne);
            param.Cci = copyTo;
            param.ReplyTo = replyTo;
            param.DefaultSmtpClient = IxneRo.Enumerations.ETypeSmtp.ServeurInterne;
            // The attachment name is the result file's name with the order id replaced by the
            // order name between dashes. Its content is the stream that Terminer returns when
            // given the PDF flag.
            param.PiecesJointes.Add(Path.GetFileName(FichierResultat).Replace(vueCommande.CommandeId, "-" + vueCommande.NomCommande + "-"), Terminer(MesParametres.SortieEnPDF));
            return param;
        }
        #endregion
        #region MÉTHODES RIVÉES

        private List<VueLignesCommandeFournisseur> GenererVueLignesCommandesFournisseur(List<VueCommandeDetaillee> vues, List<int> fournisseurs)
        {
            var retour = new List<VueLignesCommandeFournisseur>();
            foreach (VueCommandeDetaillee vue in vues)
            {
                if (vue.NbLignes > 0)
                {
                    // Each order that has lines appends " - " and its name to the title cell,
                    // which already holds the establishment name.
                    PremiereFeuille.Cells[0, 0].Value = PremiereFeuille.Cells[0, 0].Value?.ToString() + " - " + vue.NomCommande;
                    var fournisseursDuClient = vue.FournisseursPourImpression;
                    // A null id list keeps all of the order's suppliers; otherwise only suppliers
                    // whose id is listed are kept.
                    var fournisseursSelectionnes = fournisseurs == null ? fournisseursDuClient : fournisseursDuClient.Where(x => fournisseurs.Contains(x.FournisseurId)).ToList();
                    // Only suppliers with a valid depot are kept. Because OrderBy is stable, the
                    // second OrderBy makes the name the main key and leaves the desired delivery
                    // date as the tie-break.
                    fournisseursSelectionnes = fournisseursSelectionnes
                        .Where(x => x.EstDepotValide)
                        .OrderBy(x => x.DateLivraisonSouhaitee)
                        .OrderBy(x => x.NomFournisseur)
                        .ToList();
                    // Throws when no supplier remains for an order that has lines, so a single
                    // such order stops the whole document.
                    if (!fournisseursSelectionnes.Any())
                    {
                        throw new InvalidOperationException("Aucun fournisseur n'est selectionné");
                    }
                    if (fournisseursSelectionnes.Count > 0)
                    {
                        foreach (VueCommandeFournisseur fourn in fournisseursSelectionnes)
                        {

                            // Each supplier keeps its comment lines and its lines with a positive
                            // requested quantity. They are sorted by designation when TrierAlpha
                            // is set and by Indice otherwise.
                            retour.Add(new VueLignesCommandeFournisseur(fourn, MesParametres.TrierAlpha ? vue.LignesCommande.Where(x => x.FournisseurId == fourn.FournisseurId && (x.EstUnCommentaire || x.QuantiteDemandee > 0)).OrderBy(x => x.Designation).ToList() : vue.LignesCommande.Where(x => x.FournisseurId == fourn.FournisseurId && (x.EstUnCommentaire || x.QuantiteDemandee > 0)).OrderBy(x => x.Indice).ToList()));
                        }
                    }
                }
            }
            return retour;
        }

        private void EcrireFournisseur(VueLignesCommandeFournisseur vue, Etablissement etablissement)
        {
            // Single throws unless the establishment has exactly one info record for this
            // supplier.
            var eif = etablissement.InfoFournisseurs.Single(x => x.FournisseurId == vue.VueCommandeFournisseur.FournisseurId);
            // If fewer rows remain on the page than the header and depot rows need, plus the
            // contact row when it will be written, the block starts in the next column block. For
            // example, Li 54 on page 1 leaves 1 row, which is less than 2.
            if (_derniereLignePage * _nbPage - Li < 2 + (PeutInsererContact(eif) ? 1 : 0))
            {
                reinitiliserLi();
            }
            // The header, depot and optional contact rows get a solid light grey fill across the
            // block's three columns.
            PremiereFeuille.Cells.GetSubrangeAbsolute(Li, Col, Li + 1 + (PeutInsererContact(eif) ? 1 : 0), Col + 2).Style.FillPattern.SetPattern(FillPatternStyle.Solid, SpreadsheetColor.FromArgb(222, 222, 222), SpreadsheetColor.FromArgb(222, 222, 222));
            PremiereFeuille.Cells[Li, Col].Value = vue.VueCommandeFournisseur.NomFournisseur;
            PremiereFeuille.Cells[Li, Col + 1].Value = "Cdnt";
            PremiereFeuille.Cells[Li, Col + 2].Value = "Qté";
            // Dotted borders are drawn only from the second page on.
            if (_nbPage > 1) SetBorder(PremiereFeuille);
            Li = Li + 1;
            PremiereFeuille.Cells[Li, Col].Value = vue.VueCommandeFournisseur.NomDepot;
            InsererDate(PremiereFeuille, vue.VueCommandeFournisseur);
            if (_nbPage > 1) SetBorder(PremiereFeuille);
            Li = Li + 1;
            InsererContact(PremiereFeuille, eif);
            // Any increment of Li can roll over. When a line would pass the page's last row, the
            // setter moves to the next column block, and the remaining lines continue there
            // without a header.
            foreach (VueLigneCommande unVue in vue.LignesCommande)
            {
                PremiereFeuille.Cells[Li, Col].Value = unVue.Designation;
                PremiereFeuille.Cells[Li, Col + 1].Value = unVue.UC;
                PremiereFeuille.Cells[Li, Col+2].Value = unVue.QuantitePCBTexte;
                if (_nbPage > 1) SetBorder(PremiereFeuille);
                Li = Li + 1;
            }
            if (_nbPage > 1) SetBorder(PremiereFeuille);
            // One empty row separates this block from the next supplier written below it.
            Li = Li + 1;
        }

        private void InsererContact(ExcelWorksheet ws, EtablissementInfoFournisseur eif)
        {
            if (PeutInsererContact(eif))
            {
                // The contact row spans all three columns and reads client code, contact name and
                // phone joined by " - ". It is only written when all three are filled.
                ws.Cells.GetSubrangeAbsolute(Li, Col, Li, Col + 2).Merged = true;
                var text = "";
                if (!string.IsNullOrEmpty(eif.CodeClient)) text = eif.CodeClient;
                if (!string.IsNullOrEmpty(eif.NomContactTelevendeur)) text = text + " - " + eif.NomContactTelevendeur;
                if (!string.IsNullOrEmpty(eif.TelVendeur)) text = text + " - " + eif.TelVendeur;
                if (_nbPage > 1) SetBorder(ws);
                ws.Cells[Li, Col].Value = text;
                Li = Li + 1;
            }
        }

        public Boolean PeutInsererContact(EtablissementInfoFournisseur eif)
        {
            // True only when the client code, sales contact name and phone are all non-empty.
            return (!string.IsNullOrEmpty(eif.CodeClient) && !string.IsNullOrEmpty(eif.TelVendeur) && !string.IsNullOrEmpty(eif.NomContactTelevendeur));
        }

        private void SetBorder(ExcelWorksheet ws)
        {
            // Draws dotted dark grey outside borders on the three cells of the current row.
            ws.Cells[Li, Col].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.DarkGray), LineStyle.Dotted);
            ws.Cells[Li, Col + 1].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.DarkGray), LineStyle.Dotted);
            ws.Cells[Li, Col + 2].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.DarkGray), LineStyle.Dotted);
        }

        private void InsererDate(ExcelWorksheet ws, VueCommandeFournisseur vue)
        {
            if (vue.DateLivraisonSouhaitee.HasValue)
            {
                // The date spans the packaging and quantity columns of the depot row, with
                // shrink-to-fit turned off for that cell.
                ws.Cells.GetSubrangeAbsolute(Li, Col + 1, Li, Col + 2).Merged = true;
                ws.Cells[Li, Col + 1].Style.ShrinkToFit = false;
                ws.Cells[Li, Col + 1].Value = vue.DateLivraisonSouhaitee.Value.ToShortDateString();
            }
        }

        public void reinitiliserLi()
        {
            // A block's top row is 1 on the first page and 5 on later pages. Moving Col by 3 goes
            // to the next block. Past column 14, the Col setter starts a new page and adds 4 to
            // _li, which gives 5 for the first block of page 2.
            _li = _departLigneProduit + ((_nbPage > 1) ? 4 : 0);
            Col +=3;
        }
        #endregion
    }
}
