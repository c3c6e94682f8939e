using System;
using System.Collections.Generic;
using System.Linq;
using MercuDynDonnees.Modeles;
using Newtonsoft.Json;

namespace MercuDynDonnees.Vues
{
    /// <summary>
    /// The global settings of the application (table Parametres), with typed access to the ones
    /// the programs read. Each named property reads and writes the <see cref="Parametre"/> whose
    /// key is the property name, so saving <see cref="Parametres"/> saves what was set.
    /// </summary>
    public class ParametrageGlobal
    {
        public ParametrageGlobal()
        {
            Parametres = new List<Parametre>();
        }

        public ParametrageGlobal(List<Parametre> parametres)
        {
            Parametres = parametres ?? new List<Parametre>();
        }

        /// <summary> Tous les paramètres (clé / valeur) </summary>
        public List<Parametre> Parametres { get; set; }

        /// <summary> Titre affiché en tête des fenêtres du client </summary>
        [JsonIgnore]
        public string TitreApplication
        {
            get => Lire(nameof(TitreApplication));
            set => Ecrire(nameof(TitreApplication), value);
        }

        /// <summary> Adresse de base des fiches techniques </summary>
        [JsonIgnore]
        public string UrlFichesTechniques
        {
            get => Lire(nameof(UrlFichesTechniques));
            set => Ecrire(nameof(UrlFichesTechniques), value);
        }

        /// <summary> Adresse de base des documents spéciaux </summary>
        [JsonIgnore]
        public string UrlSpeciaux
        {
            get => Lire(nameof(UrlSpeciaux));
            set => Ecrire(nameof(UrlSpeciaux), value);
        }

        /// <summary> Un utilisateur peut créer plusieurs établissements ("1" ou "true") </summary>
        [JsonIgnore]
        public bool AutorisationMultiEtablissement
        {
            get
            {
                var valeur = Lire(nameof(AutorisationMultiEtablissement));
                return valeur == "1" || string.Equals(valeur, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The value of the setting, null when the key is absent.
        /// </summary>
        private string Lire(string cle)
        {
            return Parametres.FirstOrDefault(x => x.Cle == cle)?.Valeur;
        }

        /// <summary>
        /// Sets the value, adding the setting when the key is absent.
        /// </summary>
        private void Ecrire(string cle, string valeur)
        {
            var parametre = Parametres.FirstOrDefault(x => x.Cle == cle);
            if (parametre == null)
            {
                Parametres.Add(new Parametre { Cle = cle, Valeur = valeur });
            }
            else
            {
                parametre.Valeur = valeur;
            }
        }
    }
}
