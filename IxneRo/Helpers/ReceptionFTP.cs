/*
 * Checks whether a file exists on an FTP server by asking for its size; a BaseUri without a
 * trailing '/' is fixed on the caller's object.
 */
using System;
using System.IO;
using System.Net;

namespace IxneRo.Helpers
{
    public static class ReceptionFTP
    {
        public static bool EstPresent(string nomFichier, ParametresFTP pf)
        {
            if (!pf.BaseUri.EndsWith("/"))
                pf.BaseUri += "/";

            FtpWebRequest request;
            request = WebRequest.Create(pf.BaseUri + nomFichier) as FtpWebRequest;

            request.Credentials = new NetworkCredential(pf.Login, pf.Password);
            request.Method = WebRequestMethods.Ftp.GetFileSize;
            try
            {
                request.GetResponse().Close();
            }
            catch (WebException ex)
            {
                // A 550 reply (ActionNotTakenFileUnavailable) means the file is absent, so false
                // is returned; any other failure, including one with no FTP response, is rethrown.
                FtpWebResponse reponse = ex.Response as FtpWebResponse;
                if (reponse != null && reponse.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    return false;
                }
                throw;
            }
            // Reaching this point means the size request succeeded, so the file exists.
            return true;
        }
    }
}
