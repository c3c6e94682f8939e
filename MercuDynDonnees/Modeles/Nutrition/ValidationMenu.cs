/*
 * Stores a menu sent for checking and its corrected text, tied to AdherentId and DietId. CorrigeLe
 * stays null until a correction date is set.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MercuDynDonnees.Modeles.Nutrition
{
    public class ValidationMenu
    {
        [Key]
        public int Id { get; set; }

        public int AdherentId { get; set; }

        public int DietId { get; set; }

        public string MenuEnvoye { get; set; }

        public string MenuCorrige { get; set; }

        public DateTimeOffset? CorrigeLe { get; set; }

        public ValidationMenu() { }
    }
}
