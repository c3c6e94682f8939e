/*
 * Builds purchase-order workbooks from an Excel template. Each order, and within it each selected
 * supplier, gets its own worksheet copied from the template's first sheet and filled with the
 * establishment and supplier headers, totals and the supplier's order lines, spread over as many
 * printed pages as needed. GenererExcel reads the page geometry from named cells of the template
 * into the shared layout fields, then calls RemplirFichier for each order. RemplirFichier copies
 * the sheets and calls EcrireFournisseur, which writes the headers, has CreerPages duplicate them
 * for the extra pages, and then writes the lines. The template sheet is removed at the end, so
 * only supplier sheets reach Terminer's output, and GenererEmail attaches that output to an email.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using IxneRo.Enumerations;
using IxneRo.Helpers;
using GemBox.Spreadsheet;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Commande;

namespace MercuDynDonnees.GenerationDocuments
{
    /// <summary>
    /// Layout fields below are read from the template by GenererExcel and RemplirFichier and used
    /// by EcrireFournisseur and CreerPages, so those two only work after GenererExcel has set them.
    /// </summary>
    public class GenerateurBonCommande : GenerateurBonCommandeAbstrait, IGenerateurBonCommande, IGenerateurExcel
    {
        /// <summary>
        /// Establishment whose name, address and supplier contact data fill every sheet of the
        /// current run.
        /// </summary>
        Etablissement _etablissement;

        /// <summary>
        /// Value of the template's DebutLigneProduit cell; the first product line is written on row
        /// index _departLigneProduit - 1 of each page.
        /// </summary>
        int _departLigneProduit;
        /// <summary>
        /// Product lines that fit on the first page; RemplirFichier may enlarge it by the height of
        /// the CadreACopier frame.
        /// </summary>
        int _nbLignesPremierePage;
        /// <summary>
        /// Product lines assumed per later page when counting pages; set by RemplirFichier.
        /// </summary>
        int _nbLignesApresPremierePage;
        /// <summary>
        /// Last row and column indexes of one printed page, taken from the CelluleBasDroite range;
        /// a page therefore spans _derniereLignePage + 1 rows.
        /// </summary>
        int _derniereLignePage;
        int _derniereColonnePage;
        /// <summary>
        /// First row of the DebutControleReception block, used as the anchor where the CadreACopier
        /// frame is pasted.
        /// </summary>
        int _ligneControleReception;
        /// <summary>
        /// Row and column of the page-number cell relative to a page's first row, so later pages
        /// write their number at the same offset.
        /// </summary>
        int _colPagination;
        int _ligPagination;


        /// <summary>
        /// The constructor only accepts ParametresBDC, which it passes to the base, so this cast
        /// matches what was supplied there.
        /// </summary>
        protected ParametresBDC MesParametres => (ParametresBDC)Parametres;

        public GenerateurBonCommande( ParametresBDC parametres ) : base( parametres )
        {
        }

        /// <summary>
        /// Fills one workbook for all given orders; the supplier id filter is passed on to
        /// RemplirFichier, where null or an empty list keeps every eligible supplier.
        /// </summary>
        void GenererExcel( List<VueCommandeDetaillee> vueCommandes, Etablissement e, List<int> fournisseurs )
        {
            _etablissement = e;


            // The template's first sheet stays at index 0 while filling, because every supplier
            // sheet is copied from it and CreerPages reads page blocks from it.
            OuvrirExcel( "BonCommandePaysage" );

            // Both values are read from the template sheet, not from the copies, since
            // EcrireFournisseur overwrites these named cells on each copy.
            _nbLignesPremierePage = GetIntValue( ExcelFile.Worksheets[0], "NbLignesParPage" );
            _departLigneProduit = GetIntValue( ExcelFile.Worksheets[0], "DebutLigneProduit" );

            // The bottom-right cell marks the end of one printed page; its row and column bound
            // every page block that CreerPages copies.
            var rPage = ExcelFile.Worksheets[0].NamedRanges["CelluleBasDroite"].Range;

            _derniereLignePage = rPage.LastRowIndex;
            _derniereColonnePage = rPage.LastColumnIndex;
            _ligneControleReception = ExcelFile.Worksheets[0].NamedRanges["DebutControleReception"].Range.FirstRowIndex;

            _colPagination = ExcelFile.Worksheets[0].NamedRanges["Pagination"].Range.FirstColumnIndex;
            _ligPagination = ExcelFile.Worksheets[0].NamedRanges["Pagination"].Range.FirstRowIndex;

            // Each order adds one sheet per supplier to the same workbook, so several orders
            // produce one file.
            foreach( var vc in vueCommandes )
            {
                RemplirFichier( vc, fournisseurs );
            }

            var opt = ExcelFile.Worksheets[0].PrintOptions;
            opt.TopMargin = 0.2;
            opt.BottomMargin = 0.2;
            opt.LeftMargin = 0.2;
            opt.RightMargin = 0.2;
            opt.VerticalCentered = false;


            // Removes the template sheet so the result holds only the supplier sheets built from
            // it.
            ExcelFile.Worksheets.Remove( 0 );

            // Gives every row of every remaining sheet the same height.
            foreach( var ws in ExcelFile.Worksheets )
            {
                foreach( var r in ws.Rows )
                {
                    r.Height = 354;
                }
            }
        }

        /// <summary>
        /// Writes the generated workbook to the given file path through Terminer.
        /// </summary>
        public void Generer( string destination, List<VueCommandeDetaillee> vueCommandes, Etablissement e )
        {
            GenererExcel( vueCommandes, e, MesParametres.FournisseurIds );
            Terminer( destination );
        }

        /// <summary>
        /// Builds the workbook and returns it in memory; SortieEnPDF is passed to Terminer.
        /// </summary>
        public MemoryStream GenererStream( List<VueCommandeDetaillee> vueCommandes, Etablissement e )
        {
            GenererExcel( vueCommandes, e, MesParametres.FournisseurIds );
            return Terminer( Parametres.SortieEnPDF );
        }

        public MemoryStream GenererStream( VueCommandeDetaillee vueCommande, Etablissement e )
        {
            return GenererStream( new List<VueCommandeDetaillee> { vueCommande }, e );
        }


        /// <summary>
        /// The file name joins "MD4-BC", the order id and the current time formatted as day,
        /// 12-hour hour, minutes, seconds and ten-thousandths of a second, e.g. order 42 gives
        /// "MD4-BC42" followed by those digits and ".xlsx".
        /// </summary>
        public void Generer( VueCommandeDetaillee vueCommande, Etablissement e )
        {
            var destination = Path.Combine( Parametres.CheminDocument, "MD4-BC" + vueCommande.CommandeId + DateTimeOffset.Now.ToString( "ddhhmmssffff" ) + ".xlsx" );
            Generer( destination, new List<VueCommandeDetaillee> { vueCommande }, e );
        }

        public void Generer( string fichier, VueCommandeDetaillee vcd, Etablissement etablissement )
        {
            Generer( fichier, new List<VueCommandeDetaillee> { vcd }, etablissement );
        }

        /// <summary>
        /// Adds one sheet per chosen supplier of the order, in supplier name order, and fills each
        /// through EcrireFournisseur.
        /// </summary>
        void RemplirFichier( VueCommandeDetaillee vueCommande, List<int> fournisseurs )
        {
            // Keeps suppliers whose depot is valid, plus any inactive supplier whatever its depot
            // state.
            var fournisseursVoulus = vueCommande.FournisseursPourImpression.Where( x => x.EstDepotValide || !x.EstActif ).ToList();

            // A non-empty id list narrows the selection; null or an empty list leaves it
            // unchanged.
            if( fournisseurs != null && fournisseurs.Any() )
                fournisseursVoulus = fournisseursVoulus.Where( x => fournisseurs.Contains( x.FournisseurId ) ).ToList();

            fournisseursVoulus = fournisseursVoulus.OrderBy( x => x.NomFournisseur ).ToList();

            // Throws when the filters leave no supplier, so an order never produces zero sheets
            // silently.
            if( !fournisseursVoulus.Any() )
                throw new InvalidOperationException( "Aucun fournisseur n'est selectionné" );

            // The CadreACopier frame is both pasted into the template here and copied onto later
            // pages by CreerPages.
            var nrCadreFournisseur = ExcelFile.Worksheets[0].NamedRanges["CadreACopier"];

            // When the reception control is not printed, the frame is pasted over the control area
            // of the template and its rows are added to every page's capacity; otherwise only
            // later pages gain those rows. E.g. 20 template lines and a 6-row frame give 26 lines
            // per page in the first case, and 20 then 26 in the second.
            if( !MesParametres.ImprimerControleAReception )
            {
                nrCadreFournisseur.Range.CopyTo( ExcelFile.Worksheets[0], _ligneControleReception - 1, 0 );
                // Counted from the template's own number on every call, so that each order of
                // the same GenererExcel run gets the same page capacity.
                _nbLignesPremierePage = GetIntValue( ExcelFile.Worksheets[0], "NbLignesParPage" ) + nrCadreFournisseur.Range.Height;
                _nbLignesApresPremierePage = _nbLignesPremierePage;
            }
            else
                _nbLignesApresPremierePage = _nbLignesPremierePage + nrCadreFournisseur.Range.Height;

            // The local copy of i is what the name-filtering lambda captures.
            for( int i = 0; i < fournisseursVoulus.Count; i++ )
            {
                var i1 = i;
                // Counts existing sheets whose name starts with this supplier's name, so a
                // repeated supplier (another order of the run) gets a suffix: a second "Durand"
                // sheet becomes "Durand 1", a third "Durand 2".
                var nombre = ExcelFile.Worksheets.Where( x => x.Name.StartsWith( fournisseursVoulus[i1].NomFournisseur ) ).ToList().Count;
                var nom = nombre > 0 ? fournisseursVoulus[i1].NomFournisseur + " " + nombre : fournisseursVoulus[i1].NomFournisseur;

                // Copies the template, which already holds any frame pasted above, then looks the
                // new sheet up by its name; Single throws unless exactly one sheet has it.
                ExcelFile.Worksheets.AddCopy( nom, ExcelFile.Worksheets[0] );
                EcrireFournisseur( vueCommande, fournisseursVoulus[i], ExcelFile.Worksheets.Where( x => x.Name == nom ).Single() );
            }
        }
        /// <summary>
        /// Fills one supplier sheet: header fields first, then the page count and page copies, then
        /// the lines. Headers are written before CreerPages so the copied page headers repeat the
        /// same supplier data.
        /// </summary>
        void EcrireFournisseur( VueCommandeDetaillee vue, VueCommandeFournisseur detailFournisseur, ExcelWorksheet ws )
        {
            //Rech le fournisseur  dans la liste de l'etablissement pour avoir les infos de coordonnees
            var infoFournisseur = _etablissement.InfoFournisseurs.SingleOrDefault( x => x.FournisseurId == detailFournisseur.FournisseurId );
            // Keeps this supplier's comment lines and lines with a positive quantity, sorted by
            // designation when TrierAlpha is set, else by their Indice order.
            var lignes = MesParametres.TrierAlpha ? vue.LignesCommande.Where( x => x.FournisseurId == detailFournisseur.FournisseurId && (x.EstUnCommentaire || x.QuantiteDemandee > 0) ).OrderBy( x => x.Designation ).ToList()
                                                  : vue.LignesCommande.Where( x => x.FournisseurId == detailFournisseur.FournisseurId && (x.EstUnCommentaire || x.QuantiteDemandee > 0) ).OrderBy( x => x.Indice ).ToList();

            if( MesParametres.ImprimerTitreCommande )
                ws.HeadersFooters.DefaultPage.Footer.LeftSection.Content += vue.NomCommande;

            // On the copy, the cell that held the line count in the template shows the
            // establishment name, and the DebutLigneProduit cell is cleared.
            EcrireRange( ws, "NbLignesParPage", _etablissement.RaisonSociale );

            EcrireRange( ws, "DebutLigneProduit", null );

            // Falls back from the establishment's depot name to the depot name on the order, then
            // to the supplier name.
            EcrireRange( ws, "RaisonSocialeDepot", infoFournisseur?.DepotFournisseur?.RaisonSociale ?? detailFournisseur.NomDepot ?? detailFournisseur.NomFournisseur );
            EcrireRange( ws, "CodeClient", infoFournisseur?.CodeClient ?? "" );

            EcrireRange( ws, "Adresse1", _etablissement.Adresse1 );
            EcrireRange( ws, "Adresse2", _etablissement.Adresse2 );
            EcrireRange( ws, "Adresse3", _etablissement.Adresse3 );
            EcrireRange( ws, "CPVille", _etablissement.CodePostalVille );
            EcrireRange( ws, "TelephoneEtab", _etablissement.Tel );
            EcrireRange( ws, "ContactEtab", _etablissement.Contact );

            // Builds the seller phone and fax text: phone "0601" and fax "0102" give "0601  Fax :
            // 0102"; with no fax the trailing spaces are trimmed, leaving "0601".
            var f = infoFournisseur?.Fax?.Trim() ?? "";
            if( !string.IsNullOrWhiteSpace( f ) )
                f = "Fax : " + f;
            if( !string.IsNullOrWhiteSpace( infoFournisseur?.TelVendeur ) )
                f = infoFournisseur.TelVendeur + "  " + f;

            EcrireRange( ws, "FaxDepot", f.Trim() );
            EcrireRange( ws, "TelDepot", infoFournisseur?.Tel ?? "" );

            // The supplier's order number is inserted only when present; the date is always the
            // print date from the parameters.
            if( String.IsNullOrWhiteSpace( detailFournisseur.BonDeCommande ) )
                EcrireRange( ws, "DateCommande", "Commande du " + MesParametres.DateImpression.ToString( "dd/MM/yyyy" ) );
            else
                EcrireRange( ws, "DateCommande", "Commande " + detailFournisseur.BonDeCommande + " du " + MesParametres.DateImpression.ToString( "dd/MM/yyyy" ) );

            if( !String.IsNullOrWhiteSpace( detailFournisseur.Validation ) )
                EcrireRange( ws, "NumeroEngagement", "N° Engagement : " + detailFournisseur.Validation );

            if( detailFournisseur.DateLivraisonSouhaitee != null )
                EcrireRange( ws, "DateLivraison", "Livraison le " + detailFournisseur.DateLivraisonSouhaitee.Value.ToString( "dd/MM/yyyy" ) );
            else
                EcrireRange( ws, "DateLivraison", "Livraison le  ___/___/_____" );

            // Comment lines are excluded from the count: 1 gives "1 ligne", 0 or 3 give "0 lignes"
            // or "3 lignes".
            var nbLignesFiltrees = lignes.Count( x => !x.EstUnCommentaire );
            var nbLigneText = nbLignesFiltrees + (nbLignesFiltrees == 1 ? " ligne" : " lignes");

            EcrireRange( ws, "NbLignes", nbLigneText );

            EcrireRange( ws, "TOTALHDT", PreparerMontant( detailFournisseur.TotalHDT, true ) );

            if( MesParametres.ImprimerTVA )
                EcrireRange( ws, "TOTALTTC", "TTC : " + PreparerMontant( lignes.Sum( x => x.TotalTTC ), true ) );

            // When no establishment data exists for the supplier, only the common comment and a
            // trailing space remain.
            string observations = _etablissement.CommentairePourToutFournisseur + " " + infoFournisseur?.Commentaire;

            EcrireRange( ws, "Observations", observations );

            // The first page holds _nbLignesPremierePage lines and later pages
            // _nbLignesApresPremierePage, comment lines included. E.g. 20 and 30 with 55 lines: 35
            // remain, Ceiling(35 / 30) = 2, so 3 pages.
            int nbPages = 1;

            if( lignes.Count > _nbLignesPremierePage )
            {
                var nbLignesRestantes = lignes.Count - _nbLignesPremierePage;
                nbPages += (int)Math.Ceiling( Convert.ToDecimal( nbLignesRestantes ) / _nbLignesApresPremierePage );
            }

            // The first extra page starts on the row right after the template's page block.
            Dictionary<int, dynamic> mem = CreerPages( nbPages, _derniereLignePage + 1, ws );
            var numPage = 1;

            ws.HeadersFooters.DefaultPage.Footer.CenterSection.Content += String.Format( "{0} / {1}", numPage, nbPages );

            // Writing starts at page 1's first product row, which is mem[1].DebutPageY.
            int row = _departLigneProduit - 1;

            for( var i2 = 0; i2 < lignes.Count; i2++ )
            {
                VueLigneCommande ligne = lignes[i2];

                // Designation goes in column 2, merged with column 3.
                EcrireDesignation( ws, 2, row, ligne.DesignationFournisseur );
                if( ligne.TypeLigneCommande == "ProduitClient" )
                    MettreEnItalique( ws, "ColDesignation", row );

                EcrireRange( ws, "ColRef", row, ligne.Reference );

                // Comment lines show only the values that are set (positive or non-blank),
                // quantity without forced decimals; product lines show every column with two
                // decimals.
                if( lignes[i2].EstUnCommentaire )
                {
                    if( ligne.QuantiteDemandee > 0 )
                        EcrireRange( ws, "ColQte", row, ligne.QuantiteDemandee.ToString( "0.#" ) );

                    if( ligne.PrixUnitaire > 0 )
                        EcrireRange( ws, "ColPU", row, TarifHelper.PrixAffiche( ligne.PrixUnitaire ) );

                    if( ligne.TotalHDT > 0 )
                        EcrireRange( ws, "ColTotal", row, PreparerMontant( ligne.TotalHDT, false ) );

                    if( !String.IsNullOrWhiteSpace( ligne.UC ) )
                        EcrireRange( ws, "ColUC", row, ligne.UC );
                }
                else
                {
                    EcrireRange( ws, "ColRef", row, ligne.Reference );
                    EcrireRange( ws, "ColFamille", row, ligne.Famille );
                    EcrireMarque( ws, 4, row, ligne.Marque );
                    EcrireRange( ws, "ColUC", row, ligne.UC );
                    EcrireRange( ws, "ColQte", row, ligne.QuantiteDemandee.ToString( "0.00" ) );
                    EcrireRange( ws, "ColPU", row, TarifHelper.PrixAffiche( ligne.PrixUnitaire ) );
                    EcrireRange( ws, "ColTotal", row, PreparerMontant( ligne.TotalHDT, false ) );
                }
                

                // When row reaches the current page's FinPageY, writing moves to the product area
                // of the next page and its number is written there; past the last page nothing
                // moves.
                row++;

                if( row == mem[numPage].FinPageY )
                {
                    numPage++;
                    if( numPage <= mem.Count )
                    {
                        row = mem[numPage].DebutPageY + (_departLigneProduit - 1);

                        Ecrire( ws, _colPagination, _ligPagination + mem[numPage].DebutPageY, String.Format( "{0} / {1}", numPage, nbPages ) );
                    }
                }
                else
                {
                    // After the last line of a page that is not full, borders are drawn on each
                    // remaining row up to FinPageY, columns 0 to 9, then the last written row is
                    // redrawn with false. A last line that exactly fills the page takes the branch
                    // above and skips this.
                    if( i2 == lignes.Count - 1 )
                    {
                        int yUntilBottom = 0;
                        // E.g. FinPageY 40 and row 35 draw rows 35 to 39.
                        while( yUntilBottom < mem[numPage].FinPageY - row )
                        {
                            for( var col = 0; col <= 9; col++ )
                                DessinerBordures( ws, row + yUntilBottom, col, true );
                            yUntilBottom++;
                        }

                        for( var col = 0; col <= 9; col++ )
                            DessinerBordures( ws, row - 1, col, false );
                    }
                }
            }

            // Puts a single space in column 9 on the end row of the page where writing stopped;
            // skipped when the last line exactly filled the last page, since numPage then exceeds
            // the page count.
            if( numPage <= mem.Count )
                Ecrire( ws, 9, mem[numPage].FinPageY, " " );

            
        }

        /// <summary>
        /// Returns each page's first row (DebutPageY) and end row (FinPageY), keyed from 1, and
        /// copies the header, body and frame blocks for pages 2 and later below the first page.
        /// </summary>
        Dictionary<int, dynamic> CreerPages( int nbPages, int y, ExcelWorksheet ws )
        {
            // The header block comes from the filled sheet so it carries supplier data; the body
            // and frame come from the template so they are blank.
            var crFournisseurHaut = ws.Cells.GetSubrangeAbsolute( 0, 0, _departLigneProduit - 1, _derniereColonnePage );
            var crTypeBordereauLigneDroite = ExcelFile.Worksheets[0].Cells.GetSubrangeAbsolute( _departLigneProduit, 0, _derniereLignePage, _derniereColonnePage );
            var crControleReception = ExcelFile.Worksheets[0].NamedRanges["CadreACopier"];

            var mem = new Dictionary<int, dynamic>();

            // Page 1 ends after its line capacity; later pages end on the row where the next page
            // block starts.
            mem.Add( 1, new { DebutPageY = _departLigneProduit - 1, FinPageY = (_departLigneProduit - 1) + _nbLignesPremierePage } );

            for( var i = 2; i <= nbPages; i++ )
            {
                mem.Add( i, new { DebutPageY = y, FinPageY = y + _derniereLignePage + 1 } );

                // Pastes the header rows, the product area and the reception frame at the same
                // offsets they have on the first page.
                crFournisseurHaut.CopyTo( ws, y, 0 );
                crTypeBordereauLigneDroite.CopyTo( ws, y + _departLigneProduit, 0 );
                crControleReception.Range.CopyTo( ws, y + _ligneControleReception - 1, 0 );

                // A page break at the block start makes each copy print as its own page, and the
                // row above gets a thin black bottom border.
                ws.HorizontalPageBreaks.Add( y );

                ws.Rows[y - 1].Style.Borders.SetBorders( MultipleBorders.Bottom, SpreadsheetColor.FromName( ColorName.Black ), LineStyle.Thin );

                y = y + _derniereLignePage + 1;
            }

            return mem;
        }

        /// <summary>
        /// Merges columns x and x + 1 on row y; texte must not be null, since its Length is read to
        /// turn on shrink-to-fit above 33 characters.
        /// </summary>
        protected void EcrireDesignation( ExcelWorksheet ws, int x, int y, String texte )
        {
            ws.Cells.GetSubrangeAbsolute( y, x, y, x + 1 ).Merged = true;
            ws.Cells[y, x].Value = texte;

            if( texte.Length > 33 )
                ws.Cells[y, x].Style.ShrinkToFit = true;
        }

        /// <summary>
        /// The brand cell always shrinks to fit, whatever the text length.
        /// </summary>
        protected void EcrireMarque( ExcelWorksheet ws, int x, int y, String texte )
        {
            ws.Cells[y, x].Value = texte;
            ws.Cells[y, x].Style.ShrinkToFit = true;
        }

        /// <summary>
        /// Returns null unless all four address and message strings are non-blank; otherwise builds
        /// the order in memory and wraps it in an email with the message in an HTML template.
        /// </summary>
        public ParamEmail GenererEmail( VueCommandeDetaillee vueCommande, Etablissement e, string sendTo, string copyTo, string replyTo, string message )
        {
            if( String.IsNullOrWhiteSpace( sendTo ) || String.IsNullOrWhiteSpace( copyTo ) || String.IsNullOrWhiteSpace( replyTo ) || String.IsNullOrWhiteSpace( message ) )
                return null;

            var stream = GenererStream( vueCommande, e );

            // The body template is an embedded resource; its message placeholder token is replaced
            // below.
            var s = new StreamReader( GetResourceFileStream( "MercuDynDonnees.GenerationDocuments.Modeles.Emails.EnvoiCommandesFournisseurs.html" ) ).ReadToEnd();

            // The message is HTML-encoded first, then each Environment.NewLine becomes a line
            // break tag.
            s = s.Replace( "{{var:message:\"\"}}", WebUtility.HtmlEncode( message ).Replace( Environment.NewLine, "<br/>" ) );

            // The copy address goes to blind copy; the subject is the establishment name and
            // today's date, and the attachment extension follows SortieXlsx, then SortieXls, then
            // SortieEnPDF, with none if all are false.
            var pm = new ParamEmail( sendTo, String.Format( "{0} : Commande du {1:dd/MM/yyyy}", e.RaisonSociale, DateTimeOffset.Now.Date ), s, ETypeSmtp.Principal )
            {
                Cci = copyTo,
                ReplyTo = replyTo,
                DefaultSmtpClient = ETypeSmtp.Secondaire,
                PiecesJointes = { { "MD4-BC-" + vueCommande.NomCommande + DateTimeOffset.Now.ToString( "-ddhhmmssffff" ) + (Parametres.SortieXlsx ? ".xlsx" : Parametres.SortieXls ? ".xls" : Parametres.SortieEnPDF ? ".pdf" : ""), stream } }
            };

            return pm;
        }
    }
}
