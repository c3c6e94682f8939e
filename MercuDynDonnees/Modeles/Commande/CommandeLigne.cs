/*
 * Models one order line as an Entity Framework entity: either a product line tied to a supplier
 * tariff or, when ProduitId is null, a free comment line. Lines are built new, copied from another
 * line, or filled from a VueLigneCommande view row. ChangerTarif then takes the supplier, price,
 * packaging and VAT from a Tarif. Totals are computed on read, and GenererRequetesInsertion
 * renders a user's lines as INSERT text from a template.
 */
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Vues.Commande;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using MercuDynDonnees.Helpers;
using IxneRo.Helpers;
using IxneRo;
using MercuDynDonnees.Modeles.Tarifs;
using IxneRo.Interface;
using System.Linq;
using System.Data.Entity;

namespace MercuDynDonnees.Modeles.Commande
{
  [DebuggerDisplay("{Id} {Designation} {TotalHDT}")]
  [Serializable]
  [JsonObject(IsReference = true)]
  public class CommandeLigne : MyEntityData, ILigneCommande, IAvecIndice
  {

    [Obsolete("Pour WCF/EF")]
    public CommandeLigne() { }

    /// <summary>
    /// Gives the line a fresh GUID string as Id; price and quantity fields keep their defaults
    /// until ChangerTarif or a caller sets them.
    /// </summary>
    public CommandeLigne(string commandId, string designation, ETypeLigneCommande typeLigne)
    {
      Id = Guid.NewGuid().ToString();
      CommandeId = commandId;
      Designation = designation;
      TypeLigneCommande = typeLigne;
    }

    /// <summary>
    /// Copies the product, unit, position and VAT under a new Id, but not CommandeId, price, tariff
    /// or packaging, so the copy must be attached to an order and priced again; the supplier and
    /// requested quantity follow only on request.
    /// </summary>
    public CommandeLigne(CommandeLigne source, bool dupliquerQuantite, bool dupliquerTarifChoisi)
    {
      Id = Guid.NewGuid().ToString();
      TypeLigneCommande = source.TypeLigneCommande;
      ProduitId = source.ProduitId;
      UC = source.UC;
      Indice = source.Indice;
      TauxTVA = source.TauxTVA;
      if (dupliquerQuantite) QuantiteDemandee = source.QuantiteDemandee;
      if (dupliquerTarifChoisi) FournisseurId = source.FournisseurId;
      if (source.EstUnCommentaire) Designation = source.Designation;
    }

    public string CommandeId { get; set; }
    public int Indice { get; set; }

    [Required]
    [StringLength(120)]
    public string Designation { get; set; }

    public ETypeLigneCommande TypeLigneCommande { get; set; }

    [StringLength(40)]
    public string Marque { get; set; }

    [StringLength(20)]
    public string Reference { get; set; }

    [StringLength(20)]
    public string UC { get; set; }

    public decimal PCB { get; set; }
    public decimal QuantitePCB { get; set; }
    public decimal QuantiteDemandee { get; set; }
    public decimal PU { get; set; }
    public decimal TauxTVA { get; set; }




    public int? FournisseurId { get; set; }


    [ForeignKey("Produit")]
    public string ProduitId { get; set; }

    [ForeignKey("ProduitId")]
    public virtual ProduitAbstrait Produit { get; set; }


    public string TarifId { get; set; }

    [Display(Name = "Données JSON")]
    public string DonneesSupplementaires { get; set; }

    /// <summary>
    /// Parses DonneesSupplementaires on every read into a new dictionary, so edits to it are not
    /// written back; null or empty text yields an empty dictionary.
    /// </summary>
    [NotMapped, JsonIgnore, IgnoreDataMember, XmlIgnore]
    public Dictionary<string, string> DonneesSupplementairesJSon
    {
      get
      {
        if (string.IsNullOrEmpty(DonneesSupplementaires))
          return new Dictionary<string, string>();
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(DonneesSupplementaires);
      }
    }

    /// <summary>
    /// Reports one error bound to DonneesSupplementaires when the text is non-empty and
    /// Utils.IsValidJson rejects it; empty text passes.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
      var results = new List<ValidationResult>();

      if (!string.IsNullOrEmpty(DonneesSupplementaires) && !Utils.IsValidJson(this.DonneesSupplementaires))
      {
        results.Add(new ValidationResult("Les données supplémentaires ne sont pas au format JSON", 
          new[] { "DonneesSupplementaires" }));
      }
      return results;
    }

    [JsonIgnore, IgnoreDataMember]
    public bool EstUnCommentaire
    {
      get
      {
        // Only null counts, so an empty-string ProduitId is treated as a product line.
        return this.ProduitId == null;
      }
    }


    [IgnoreDataMember, JsonIgnore, XmlIgnore]
    public virtual Modeles.Commande.Commande Commande { get; set; }

    [JsonIgnore, IgnoreDataMember, NotMapped]
    public decimal TotalHDT
    {
      get
      {
        // Recomputed on each read via MultiplicationPrix from PU and the requested quantity, so it
        // follows any later PU change.
        return PU.MultiplicationPrix(this.QuantiteDemandee);
      }
    }

    [JsonIgnore, IgnoreDataMember, NotMapped]
    public decimal TotalPCB
    {
      get
      {
        return PU.MultiplicationPrix(this.QuantitePCB);
      }
    }

    [JsonIgnore, IgnoreDataMember, NotMapped]
    public decimal TotalTTC
    {
      get
      {
        // Applies TauxTVA to the unit price before multiplying by the quantity, and only the final
        // amount goes through ArrondiVELTAVIK.
        return PU.ApplicationTva(TauxTVA).MultiplicationPrix(this.QuantiteDemandee).ArrondiVELTAVIK();
      }
    }

    /// <summary>
    /// Overwrites this line from a view row, Id included; CommandeId and the Produit navigation are
    /// left untouched.
    /// </summary>
    public void RemplirPar(VueLigneCommande ligne)
    {
      this.Id = ligne.Id;
      // The supplier's wording wins unless it is null or whitespace, in which case
      // DesignationVELTAVIK is used.
      this.Designation = string.IsNullOrWhiteSpace(ligne.DesignationFournisseur) ? ligne.DesignationVELTAVIK : ligne.DesignationFournisseur;
      this.Reference = ligne.Reference;
      this.FournisseurId = ligne.FournisseurId;
      this.Indice = ligne.Indice;
      this.ProduitId = ligne.ProduitId;
      this.PU = ligne.PrixUnitaire;
      this.TauxTVA = ligne.TauxTVA;
      this.PCB = ligne.PCB;
      this.Marque = ligne.Marque;
      this.QuantiteDemandee = ligne.QuantiteDemandee;
      this.QuantitePCB = ligne.QuantitePCB;
      this.UC = ligne.UC;
      this.TarifId = ligne.TarifId;
      this.DonneesSupplementaires = ligne.DonneesSupplementaires;
      this.TypeLigneCommande = ligne.TypeLigneCommande.GetValueFromDescription<ETypeLigneCommande>();
    }

    public void ChangerTarif(Tarif tarif, IUtilisateur user)
    {
      ChangerTarif(tarif, user.TauxId);
    }

    public void ChangerTarif(Tarif tarif, string mercu)
    {
      // A null tariff detaches the line from any supplier: every tariff-derived field is reset,
      // while ProduitId, Designation and QuantiteDemandee are kept.
      if (tarif == null)
      {
        FournisseurId = null;
        QuantitePCB = decimal.Zero;
        PCB = decimal.Zero;
        Marque = null;
        Reference = null;
        TarifId = null;
        PU = decimal.Zero;
        TauxTVA = decimal.Zero;
        return;
      }
      //17/07/2025 Par sécurité du tarif doit correspondre à l'intitulé
      if (tarif.ProduitId != ProduitId)
        throw new Exception("Changement de tarif impossible si changement de Produit");

      // From here every tariff-derived field is replaced, and ObtenirPrix picks the price for the
      // given mercu value.
      this.FournisseurId = tarif.FournisseurId;
      this.PU = tarif.ObtenirPrix(mercu);
      this.PCB = tarif.PCB;
      this.Marque = tarif.Marque;
      this.TarifId = tarif.Id;
      this.Reference = tarif.Reference;
      if (!string.IsNullOrEmpty(tarif.Designation))
      {
        this.Designation = tarif.Designation;
      }
      // Derived from the current QuantiteDemandee and the new PCB, so the requested quantity must
      // already be set for this value to be right.
      this.QuantitePCB = QuantiteDemandee.QuantiteSelonPCB(tarif.PCB);

      // VAT is taken from the tariff's product only when that product is loaded; otherwise a line
      // with a product keeps its previous rate.
      if (tarif.Produit != null)
      {
        this.TauxTVA = tarif.Produit.TauxTVA;
      }
      else
      {
        if (string.IsNullOrEmpty(ProduitId)) //si on a pas le produit ça ne veut pas dire que c'est 0
          this.TauxTVA = 0;
      }
    }

    public override string ToString()
    {
      return $"CommandeLigne {Id} PID: {ProduitId} FID:{FournisseurId}";
    }

    public static string GenererRequetesInsertion(MercuDynContexte contexte, string sql, int utilisateurId)
    {
      var cmdRequete = new StringBuilder(500000); //Prenons large :)
      foreach (CommandeLigne ligne in contexte.CommandeLignes.AsNoTracking().Where(x => x.Commande.UtilisateurId == utilisateurId))
      {
        cmdRequete.Append(ligne.RemplirSqlTemplateInsertion(sql));
      }
      return cmdRequete.ToString();
    }

    /// <summary>
    /// Substitutes each field into its numbered placeholder through the helper that matches its
    /// type, and ends with a newline so that concatenated statements stay separate.
    /// </summary>
    private string RemplirSqlTemplateInsertion(string baseQuery)
    {
      string cmdRequete = baseQuery;
      cmdRequete = cmdRequete.RemplacerParametreChaine("@0", Id);
      cmdRequete = cmdRequete.RemplacerParametreChaine("@1", CommandeId);
      cmdRequete = cmdRequete.RemplacerParametreEntier("@2", Indice);
      cmdRequete = cmdRequete.RemplacerParametreChaine("@3", Designation);
      cmdRequete = cmdRequete.RemplacerParametreEntier("@4", (int)TypeLigneCommande);
      cmdRequete = cmdRequete.RemplacerParametreChaine("@5", Marque);
      cmdRequete = cmdRequete.RemplacerParametreChaine("@6", Reference);
      cmdRequete = cmdRequete.RemplacerParametreChaine("@7", UC);
      cmdRequete = cmdRequete.RemplacerParametreDecimal("@8", PCB);
      cmdRequete = cmdRequete.RemplacerParametreDecimal("@9", QuantitePCB);
      cmdRequete = cmdRequete.RemplacerParametreDecimal("@10", QuantiteDemandee);
      cmdRequete = cmdRequete.RemplacerParametreDecimal("@11", PU);
      cmdRequete = cmdRequete.RemplacerParametreDecimal("@12", TauxTVA);
      cmdRequete = cmdRequete.RemplacerParametreEntier("@13", FournisseurId);
      cmdRequete = cmdRequete.RemplacerParametreChaine("@14", ProduitId);
      cmdRequete = cmdRequete.RemplacerParametreChaine("@15", TarifId);
      cmdRequete = cmdRequete.RemplacerParametreChaine("@16", DonneesSupplementaires);
      // For a line that is not deleted, both the @17 value and the [Deleted] column are cut from
      // the template, so the template must write each with a leading comma and no space.
      if (Deleted == false)
      {
        cmdRequete = cmdRequete.Replace(",@17", "").Replace(",[Deleted]", "");
      }
      else
      {
        cmdRequete = cmdRequete.RemplacerParametreBool("@17", Deleted);
      }
      return cmdRequete + Environment.NewLine;
    }

    /// <summary>
    /// Joins the local time down to hundred-thousandths of a second with the user, establishment
    /// and index; an index of 0 becomes a random value from 100 to 198, so user 5, establishment 2
    /// and index 0 could end in -5-2-137.
    /// </summary>
    internal static string GenererId(int utilisateurId, int etablissementId, int indice)
    {
      if (indice == 0) indice = new Random().Next(99) + 100;
      return $"{DateTimeOffset.Now:yyMMddHHmmssfffff}-{utilisateurId}-{etablissementId}-{indice}";
    }
  }
}
