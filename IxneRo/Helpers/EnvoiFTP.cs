/*
 * Uploads a stream as a file to an FTP server, using the base URI, login, password and binary-mode
 * flag carried by ParametresFTP.
 */
using System.IO;
using System.Net;

namespace IxneRo.Helpers
{
    public class ParametresFTP
    {
        public string BaseUri { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public bool UseBinary { get; set; }

        public ParametresFTP()
        {

        }

        public ParametresFTP(string baseUri, string login, string password, bool useBinary)
        {
            BaseUri = baseUri;
            Login = login;
            Password = password;
            UseBinary = useBinary;
        }
    }

    public static class EnvoiFTP
    {
        /// <summary>
        /// Permet l'envoi d'un fichier en FTP
        /// </summary>
        public static void Envoyer(MemoryStream ms, string nomFichier, ParametresFTP pf)
        {
            // Appends the missing '/' on the caller's ParametresFTP itself, so the change persists
            // on that object.
            if (!pf.BaseUri.EndsWith("/"))
                pf.BaseUri += "/";

            FtpWebRequest reqFTP;
            // A URI whose scheme isn't ftp makes Create return another request type, and the as
            // cast then gives null.
            reqFTP = WebRequest.Create(pf.BaseUri + nomFichier) as FtpWebRequest;

            reqFTP.Credentials = new NetworkCredential(pf.Login, pf.Password);
            reqFTP.Method = WebRequestMethods.Ftp.UploadFile;
            reqFTP.UseBinary = pf.UseBinary;

            using (Stream str = reqFTP.GetRequestStream())
            {
                // CopyTo starts at the stream's current position, so ms must be rewound after
                // writing or nothing before that position is uploaded.
                ms.CopyTo(str);
                str.Flush();
                str.Close();
            }
        }
    }
}
