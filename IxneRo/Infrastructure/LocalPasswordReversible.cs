/*
 * Encrypts and decrypts strings with AES, using a 32-byte key and a 16-byte IV that PBKDF2 derives
 * once per instance from the machine name and the Windows user name. Text therefore decrypts back
 * only where both names match the ones it was encrypted under.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace IxneRo.Infrastructure
{
    /// <summary>
    /// Chiffrement réversible d'un mot de passe conservé sur ce poste, pour cet utilisateur
    /// (clé dérivée du nom du poste et de l'utilisateur Windows)
    /// </summary>
    public class LocalPasswordReversible
    {
        readonly byte[] _cle;
        readonly byte[] _iv;

        public LocalPasswordReversible()
        {
            using (var derivation = new Rfc2898DeriveBytes(Environment.MachineName + "|" + Environment.UserName, Encoding.UTF8.GetBytes("MercuDyn4-Local"), 1000))
            {
                // The key and the IV are consecutive output of one derivation, so swapping these
                // two calls would change both values and make strings stored earlier unreadable.
                _cle = derivation.GetBytes(32);
                _iv = derivation.GetBytes(16);
            }
        }

        public string EncryptToString(string texte)
        {
            using (var aes = Aes.Create())
            using (var transform = aes.CreateEncryptor(_cle, _iv))
            {
                // Null is encrypted as an empty string, which still yields one padded block.
                byte[] octets = Encoding.UTF8.GetBytes(texte ?? string.Empty);
                return Convert.ToBase64String(transform.TransformFinalBlock(octets, 0, octets.Length));
            }
        }

        public string DecryptString(string texteChiffre)
        {
            using (var aes = Aes.Create())
            using (var transform = aes.CreateDecryptor(_cle, _iv))
            {
                // Throws on null or text that is not Base64.
                byte[] octets = Convert.FromBase64String(texteChiffre);
                return Encoding.UTF8.GetString(transform.TransformFinalBlock(octets, 0, octets.Length));
            }
        }
    }
}
