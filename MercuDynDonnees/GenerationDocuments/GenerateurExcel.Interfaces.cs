/*
 * Contracts for Excel document generators. The base gives the Excel, PDF and result file paths.
 * The order-form generator writes one or more detailed orders for an establishment to a file or a
 * memory stream, or builds email settings for sending one order.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net.Mail;
using IxneRo.Helpers;
using GemBox.Spreadsheet;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Inventaire;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Properties;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Inventaire;
using MercuDynDonnees.Vues.Utilisateur;

namespace MercuDynDonnees.GenerationDocuments
{
  public interface IGenerateurExcel
  {
    string DestinationExcel { get; }
    string DestinationPDF { get; }
    string FichierResultat { get; }
  }
  public interface IGenerateurBonCommande:IGenerateurExcel
  {
    void Generer(VueCommandeDetaillee vueCommande, Etablissement e);
    void Generer(string fichier, List<VueCommandeDetaillee> commandes, Etablissement etablissement);
    MemoryStream GenererStream(List<VueCommandeDetaillee> vueCommandes, Etablissement etablissement);
    MemoryStream GenererStream(VueCommandeDetaillee vueCommande, Etablissement etablissement);
    /// <summary>
    /// Builds email settings for a single order, with its recipients, copy and reply addresses, and
    /// message text.
    /// </summary>
    ParamEmail GenererEmail(VueCommandeDetaillee vueCommande, Etablissement e, string sendTo, string copyTo,
      string replyTo, string message);
  }
}
