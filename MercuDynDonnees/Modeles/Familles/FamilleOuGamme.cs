/*
 * Merges a Famille or a Gamme into one unmapped object that carries the fields common to both.
 * EstGamme records the source, because a family's FamilleId and a gamme's Id are both copied into
 * the same Id. The constructor that takes a FournisseurRefSurFamille fills only Id and
 * EstGamme=false, so Nom, Code and ConditionsRevisions stay null and Indice stays 0.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;

namespace MercuDynDonnees.Modeles.Familles
{
    [DebuggerDisplay("{Id} EstGamme:{EstGamme} {Nom}")]
    [NotMapped]
    public class FamilleOuGamme: ICommunFamilleGamme
    {
        public int Id { get; set; }

        public bool EstGamme { get; set; }

        public FamilleOuGamme()
        {

        }
        public FamilleOuGamme(int id, bool estGamme)
        {
            Id = id;
            EstGamme = estGamme;
        }

        public string Nom { get; set; }

        public string ConditionsRevisions { get; set; }

        /// <summary>
        /// The attribute is only metadata, so the empty and id constructors leave this false.
        /// </summary>
        [DefaultValue(1)]
        public bool FicheTechniqueObligatoire { get; set; }
        public string Code { get; set; }

        public int Indice { get; set; }

        public FamilleOuGamme(Modeles.Fournisseurs.FournisseurRefSurFamille frf):
            this(frf.FamilleId,false)
        {
        }
        public FamilleOuGamme(Famille f)
        {
            Id = f.FamilleId;
            EstGamme = false;
            Nom = f.Nom;
            Code = f.Code;
            ConditionsRevisions = f.ConditionsRevisions;
            FicheTechniqueObligatoire = f.FicheTechniqueObligatoire;
            Indice = f.Indice;
        }
        public FamilleOuGamme(Gamme g)
        {
            Id = g.Id;
            EstGamme = true;
            Nom = g.Nom;
            Code = g.Code;
            ConditionsRevisions = g.ConditionsRevisions;
            FicheTechniqueObligatoire = g.FicheTechniqueObligatoire;
            Indice = g.Indice;

        }
    }

}
