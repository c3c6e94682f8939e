using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Text.RegularExpressions;
using IxneRo.Interface;
using System.Globalization;

namespace IxneRo
{
    public static class ConstantesGeneriques
    {
        public static DateTime DateFinParDefaut
        {
            get
            {
                return new DateTime(2099, 12, 31);
            }
        }
        public static DateTime DateDebutParDefaut
        {
            get
            {
                return new DateTime(2000, 1, 1);
            }
        }

        public static string NomFicheTechniqueIndisponible
        {
            get
            {
                return "indisponible.pdf";
            }
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// conversion de la date au format AAAAMMJJ
        /// et division en trois
        /// </summary>
        /// <param name="dateTarif">date d'un tarif</param>
        /// <returns>date du type DateTime</returns>
        public static DateTime VersDate(this string dateTarif)
        {
            // Expects at least eight digits: year in chars 0-3, month in 4-5, day in 6-7; anything
            // after is ignored. A shorter string or an impossible month or day throws
            // ArgumentOutOfRangeException, and non-digits throw FormatException.
            return new DateTime(Convert.ToInt32(dateTarif.Substring(0, 4)), Convert.ToInt32(dateTarif.Substring(4, 2)), Convert.ToInt32(dateTarif.Substring(6, 2)));
        }

        /// <summary>
        /// convertit une liste en "observable"
        /// </summary>
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> collection)
        {
            ObservableCollection<T> result = new ObservableCollection<T>();
            foreach (T t in collection)
                result.Add(t);
            return result;
        }

        /// <summary>
        /// La méthode string.Replace remplace toutes les occurrences de la chaine. Celle ci cherche la première occurrence et la remplace
        /// </summary>
        public static string ReplaceFirst(this string text, string search, string replace)
        {
            // An empty search is found at position 0, so replace is then put in front of the text.
            int pos = text.IndexOf(search);
            if (pos < 0)
            {
                return text;
            }
            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
        }

        /// <summary>
        /// convertir les virgules en points de la chaine
        /// </summary>
        public static string VersChaineDecimalPoint(this object valeur)
        {
            // Example: 1,5 becomes "1.5". A null value throws NullReferenceException.
            return valeur.ToString().Replace(",", ".");
        }

        /// <summary>
        /// supprimer les accents d'une chaine
        /// </summary>
        public static string EnleverAccents(this string accentedStr)
        {
            // Null and empty are returned unchanged.
            if (string.IsNullOrEmpty(accentedStr))
            {
                return accentedStr;
            }
            byte[] tempBytes = Encoding.GetEncoding("ISO-8859-8").GetBytes(accentedStr);
            return Encoding.UTF8.GetString(tempBytes);
        }

        public static int ObtenirNouvelIndice(this IEnumerable<IAvecIndice> liste)
        {
            // The nullable Max gives null on an empty list, so the first index is 1. Indices 3 and
            // 7 give 8.
            return liste.Max(i => (int?)i.Indice).GetValueOrDefault() + 1;
        }

        public static int ObtenirNouvelIndice(this IEnumerable<int> liste)
        {
            return liste.Max(i => (int?)i).GetValueOrDefault() + 1;
        }

        /// <summary>
        /// Sorts in place, so the argument must really be a List&lt;IAvecIndice&gt;; any other
        /// sequence throws InvalidCastException.
        /// </summary>
        public static void TrierParIndice(this IEnumerable<IAvecIndice> liste)
        {
            ((List<IAvecIndice>)liste).Sort((x, y) => x.Indice.CompareTo(y.Indice));
        }

        /// <summary>
        /// Extension permetant d'obtenir la description d'une énumération
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            Type type = value.GetType();
            // GetName returns null for a value with no named member, such as a combination of
            // flags. The result is then null, as it is for a member without a
            // DescriptionAttribute.
            string name = Enum.GetName(type, value);
            if (name != null)
            {
                System.Reflection.FieldInfo field = type.GetField(name);
                if (field != null)
                {
                    DescriptionAttribute attr =
                           Attribute.GetCustomAttribute(field,
                             typeof(DescriptionAttribute)) as DescriptionAttribute;
                    if (attr != null)
                    {
                        return attr.Description;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Permet d'obtenir la valeur d'une énumération à partir de sa description
        /// </summary>
        public static T GetValueFromDescription<T>(this string description)
        {
            Type type = typeof(T);
            if (!type.IsEnum) throw new InvalidOperationException();
            // A member with a DescriptionAttribute matches only on its description, and a member
            // without one matches on its name. The comparison is case-sensitive.
            foreach (System.Reflection.FieldInfo field in type.GetFields())
            {
                DescriptionAttribute attribute = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
                if (attribute != null)
                {
                    if (attribute.Description == description)
                        return (T)field.GetValue(null);
                }
                else
                {
                    if (field.Name == description)
                        return (T)field.GetValue(null);
                }
            }
            throw new ArgumentException("Description non trouvé pour enum " + type.FullName + ".", description);
        }

        /// <summary>
        /// Indique si le parametre est au bon format numérique
        /// </summary>
        public static bool EstNonNumerique(this string str, bool accepteDecimal = false)
        {
            string PatternMigrateNonNombre = "[^0-9]";
            if (accepteDecimal)
                PatternMigrateNonNombre = "[^0-9|\\,|\\.]";
            Regex regexMigrateNonNombre = new Regex(PatternMigrateNonNombre);
            // True when at least one character is outside the allowed set, so an empty string
            // counts as numeric. With accepteDecimal, commas and points are allowed anywhere and
            // any number of times.
            return (regexMigrateNonNombre.IsMatch(str));
        }

        /// <summary>
        /// Extension permettant de convertir un string vers une valeur decimal
        /// </summary>
        public static bool EssayerConvertir(this string value, out decimal sortie)
        {
            value = NormaliserSepDecimal(value);
            return decimal.TryParse(value, out sortie);
        }

        /// <summary>
        /// Permet de remplacer les sortes de separateur décimal par le sépateur approprié au contexte
        /// </summary>
        public static string NormaliserSepDecimal(this string valeur)
        {
            // Both '.' and ',' become the current culture's decimal separator: under a comma
            // culture "1.5" becomes "1,5". A value that also has a grouping separator, such as
            // "1,234.5", ends up with two separators, and EssayerConvertir returns false.
            var sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (sep != ".") valeur = valeur.Replace(".", sep);
            if (sep != ",") valeur = valeur.Replace(",", sep);
            return valeur;
        }
        
        /// <summary>
        /// Permet de convertir une liste générique vers une collection observable 
        /// </summary>
        public static ObservableCollection<T> ToObservableCollection<T>(this List<T> lst)
        {
            // Copies the list, so later changes to one do not reach the other. This overload is
            // picked over the IEnumerable one for List arguments.
            return new ObservableCollection<T>(lst);
        }

    }
}
