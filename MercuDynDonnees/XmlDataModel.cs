/*
 * Defines the XML shapes of HF_DOCUMENT files whose repeated DATA elements carry either prices or
 * supplier rates. The same classes also carry table and key annotations for entity mapping. Two
 * root classes share the element name HF_DOCUMENT, and both item classes use DATA, so the class
 * chosen for deserialization decides how a file is read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Serialization;

namespace MercuDynDonnees
{
    [XmlRoot(ElementName = "HF_DOCUMENT")]
    public class HF_Document
    {
        /// <summary>
        /// Because XmlElement is on the list, each DATA element sits directly under the root with
        /// no wrapping element.
        /// </summary>
        [XmlElement("DATA")]
        public List<XmlTarif> Tarifs { get; set; }
    }

    [XmlRoot(ElementName = "DATA")]
    [Table("Tarifs")]
    public class XmlTarif
    {
        [Key]
        [XmlElement(ElementName = "Id")]
        public string Id { get; set; }

        /// <summary>
        /// DateDebut and DateFin are non-nullable DateTime values, so a missing element leaves them
        /// at DateTime's default.
        /// </summary>
        [XmlElement(ElementName = "DateDebut")]
        public DateTime DateDebut { get; set; }
        [XmlElement(ElementName = "DateFin")]
        public DateTime DateFin { get; set; }
        [XmlElement(ElementName = "Designation")]
        public string Designation { get; set; }
        [XmlElement(ElementName = "FournisseurId")]
        public string FournisseurId { get; set; }
        /// <summary>
        /// With IsNullable set, a null Marque is written as an empty element marked nil instead of
        /// being left out.
        /// </summary>
        [XmlElement(ElementName = "Marque", IsNullable = true)]
        public string Marque { get; set; }
        [XmlElement(ElementName = "PCB")]
        public decimal PCB { get; set; }
        [XmlElement(ElementName = "PrixAchat")]
        public decimal PrixAchat { get; set; }
        [XmlElement(ElementName = "ProduitId")]
        public string ProduitId { get; set; }
        [XmlElement(ElementName = "Reference")]
        public string Reference { get; set; }
        [XmlElement(ElementName = "TypeTarif")]
        public int TypeTarif { get; set; }
        [XmlElement(ElementName = "RepartitionUpParUc")]
        public string RepartitionUpParUc { get; set; }
    }



    [XmlRoot(ElementName = "DATA")]
    [Table("FournisseurTauxValeurs")]
    public class XmlTauxFournisseur
    {
        /// <summary>
        /// FournisseurId and TauxId together form a composite key, ordered 0 then 1.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        [XmlElement(ElementName = "FournisseurId")]
        public int FournisseurId { get; set; }

        [XmlElement(ElementName = "TauxId")]
        [Key, Column(Order = 1)]
        public string TauxId { get; set; }

        [XmlElement(ElementName = "Taux")]
        public decimal Taux { get; set; }
    }

    /// <summary>
    /// Here FournisseurId is an int, while XmlTarif stores it as a string.
    /// </summary>
    [XmlRoot(ElementName = "HF_DOCUMENT")]
    public class HF_DOCUMENTTauxFournissuer
    {
        [XmlElement(ElementName = "DATA")]
        public List<XmlTauxFournisseur> TauxFournisseurs { get; set; }
    }
}
