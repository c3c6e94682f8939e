using System.IO;
using System.Text.RegularExpressions;

namespace IxneRo.Helpers
{
    public static class FileSystemHelper
    {
        /// <summary>
        /// Renvoie un nom de fichier sans caractères spéciaux
        /// </summary>
        /// <param name="name">Chaine de caractère qui va devenir un nom de fichier</param>
        /// <param name="chaineDeRemplacement">Chaine de caractère à mettre à la place des caractères spéciaux</param>
        /// <returns>chaine</returns>
        public static string RendreNomFichierValide(this string name, string chaineDeRemplacement = "_")
        {
            var invalid = new string(Path.GetInvalidFileNameChars());
            // Escaping keeps '\' and other regex metacharacters literal inside the [] class.
            invalid = Regex.Escape(invalid);

            var invalidRegStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalid);

            return System.Text.RegularExpressions.Regex.Replace(name, invalidRegStr , chaineDeRemplacement);
        }


        /// <summary>
        /// Renvoie un nom de chemin de fichier sans caractères spéciaux
        /// </summary>
        /// <param name="name">Chaine de caractère qui va devenir un nom de fichier</param>
        /// <param name="chaineDeRemplacement">Chaine de caractère à mettre à la place des caractères spéciaux</param>
        /// <returns>chaine</returns>
        public static string RendreCheminValide(string name, string chaineDeRemplacement = "_")
        {
            var invalid = new string(Path.GetInvalidPathChars());
            invalid = Regex.Escape(invalid);

            var invalidRegStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalid);

            return System.Text.RegularExpressions.Regex.Replace(name, invalidRegStr, chaineDeRemplacement);
        }

        /// <summary>
        /// Renvoie un nom de fichier unique si le fichier existe déjà
        /// </summary>
        /// <param name="fileName">Nom de fichier</param>
        /// <returns>un nom de fichier valide</returns>
        public static string ObtenirNomFichierUnique(string fileName)
        {
            string extension = Path.GetExtension(fileName);
            int index = 0;

            while (File.Exists(fileName))
            {
                if (index == 0)
                    fileName = fileName.Substring(0, fileName.Length - extension.Length) + "(" + ++index + ")" + extension;
                else
                    fileName = fileName.Replace("(" + (index) + ")" + extension, "(" + ++index + ")" + extension);
            }
            return fileName;
        }
    }
}
