/*
 * Sends HTML email over SMTP. ParamEmail carries the recipients, subject, body, copies and named
 * attachment streams. EnvoiDeMail picks one of two preconfigured SMTP clients from
 * DefaultSmtpClient, builds a MailMessage in ConfigurationMessage and sends it, optionally with
 * files, streams or XML serializations of objects attached. The chosen client is kept in a shared
 * static field between building and sending, so each send method calls ConfigurationMessage just
 * before _client.Send.
 */
using IxneRo.Enumerations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Xml.Serialization;
using Newtonsoft.Json;
using NLog;

namespace IxneRo.Helpers
{
    /// <summary>
    /// Cci and CC hold semicolon-separated address lists and are set after construction;
    /// PiecesJointes starts empty and maps attachment file names to streams.
    /// </summary>
    public class ParamEmail
    {
        public string Cci;
        public string CC;

        public ParamEmail(string destinataires, string objet, string corpsHtml, ETypeSmtp typeSmtp = ETypeSmtp.Office)
        {
            Destinataires = destinataires;
            Objet = objet;
            CorpsHtml = corpsHtml;
            DefaultSmtpClient = typeSmtp;
            PiecesJointes = new Dictionary<string, MemoryStream>();
        }

        public string Destinataires { get; private set; }

        public string Objet { get; private set; }

        public string CorpsHtml { get; set; }

        public string ReplyTo { get; set; }

        public ETypeSmtp DefaultSmtpClient { get; set; }


        public Dictionary<string, MemoryStream> PiecesJointes { get; set; }

        /// <summary>
        /// Returns a fixed address chosen by machine name: one value for one named machine and
        /// another for every other machine.
        /// </summary>
        public static string EmailDebug
        {
            get
            {
                string email = "dev1@mail.example";
                if (Environment.MachineName== "DEVPC01")
                {
                    email = "dev2@mail.example";
                }
                return email;
            }
        }
    }

    public static class EnvoiDeMail
    {
        /// <summary>
        /// Clients, credentials and senders are built once, when the class is first used, from
        /// application settings; both clients use port 587.
        /// </summary>
        private static readonly SmtpClient ClientOffice = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpOffice"], 587);
        private static readonly SmtpClient ClientMailJet = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpMailJet"], 587);
        private static readonly NetworkCredential CredentialsOffice = new NetworkCredential("sender@mail.example", System.Configuration.ConfigurationManager.AppSettings["SmtpOfficeMotDePasse"]);
        private static readonly NetworkCredential CredentialsMailJet = new NetworkCredential(System.Configuration.ConfigurationManager.AppSettings["MailJetCleApi"], System.Configuration.ConfigurationManager.AppSettings["MailJetCleSecrete"]);
        private static readonly MailAddress FromOffice = new MailAddress(CredentialsOffice.UserName);
        private static readonly MailAddress FromMailJet = new MailAddress("noreply@mail.example", "Veltavik'pro", Encoding.UTF8);
        /// <summary>
        /// ConfigurationMessage sets these for the message it is building, and the send call that
        /// follows reads them.
        /// </summary>
        private static SmtpClient _client;
        private static NetworkCredential _credentials;
        private static MailAddress _from;

        public static string AdresseSupport => "support@mail.example";

        public static string AdresseLog => "logs@mail.example";

        /// <summary>
        /// Selects the client, credentials and sender for ETypeSmtp.Office or for any other value,
        /// turns SSL on and fills the message. Destinataires goes whole to To.Add, which parses a
        /// comma-separated list. Cci, CC and ReplyTo are split on ';' with empty entries dropped,
        /// so a doubled or trailing ';' adds nothing.
        /// </summary>
        private static MailMessage ConfigurationMessage(ParamEmail paramEmail)
        {
            if (paramEmail.DefaultSmtpClient == ETypeSmtp.Office)
            {
                _client = ClientOffice;
                _client.UseDefaultCredentials=false;
                _credentials = CredentialsOffice;
                _from = FromOffice;
            }
            else
            {
                _client = ClientMailJet;
                _credentials = CredentialsMailJet;
                _from = FromMailJet;
            }
            // Credentials are assigned on the shared client on every call, so the client keeps
            // whatever the last call chose.
            _client.Credentials = _credentials;
            _client.EnableSsl = true;

            var message = new MailMessage
            {
                From = _from,
                IsBodyHtml = true,
                Body = paramEmail.CorpsHtml,
                Subject = paramEmail.Objet
            };

            message.To.Add(paramEmail.Destinataires);

            if (!string.IsNullOrEmpty(paramEmail.Cci))
            {
                var cciStr = paramEmail.Cci.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in cciStr)
                {
                    message.Bcc.Add(item);
                }
            }

            if (!string.IsNullOrEmpty(paramEmail.CC))
            {
                var listCC = paramEmail.CC.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in listCC)
                {
                    message.CC.Add(item);
                }
            }

            if (!string.IsNullOrEmpty(paramEmail.ReplyTo))
            {
                var replyTo = paramEmail.ReplyTo.Split(new [] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in replyTo)
                {
                    message.ReplyToList.Add(item);
                }
            }
                
            return message;
        }

        public static void EnvoiMail(ParamEmail paramEmail)
        {
            // Disposing the message also disposes its attachments and the streams behind them, so
            // PiecesJointes streams can't be read again after this call; each stream is read from
            // its current position.
            using (var message = ConfigurationMessage(paramEmail))
            {
                if (paramEmail.PiecesJointes.Any())
                {
                    foreach (var pj in paramEmail.PiecesJointes)
                    {
                        message.Attachments.Add(new Attachment(pj.Value, pj.Key));
                    }
                }
                _client.Send(message);
            }
        }

        public static void EnvoiMailAvecPieceJointe(string destinataire, string objet, string corpsHtml, string fichier)
        {
            EnvoiMailAvecPieceJointe(new ParamEmail(destinataire, objet, corpsHtml, ETypeSmtp.Office), fichier);
        }

        /// <summary>
        /// Sends only what ConfigurationMessage set; PiecesJointes is not attached here.
        /// </summary>
        public static void EnvoiMailSimple(ParamEmail paramEmail)
        {
            MailMessage message = ConfigurationMessage(paramEmail);
            _client.Send(message);

        }

        public static void EnvoiMailAvecPieceJointe(ParamEmail paramEmail, string fichier)
        {
            EnvoiMailAvecPiecesJointes(paramEmail, new List<string>() { fichier });
        }

        /// <summary>
        /// The given stream is attached under nomFichier and is disposed along with the message.
        /// </summary>
        public static void EnvoiMailAvecPieceJointe(ParamEmail paramEmail, MemoryStream stream, string nomFichier)
        {
            using (MailMessage message = ConfigurationMessage(paramEmail))
            {
                message.Attachments.Add(new Attachment(stream, nomFichier));
                _client.Send(message);
            }
        }

        public static void EnvoiMailAvecPiecesJointes(ParamEmail paramEmail, List<string> fichiers)
        {
            using (MailMessage message = ConfigurationMessage(paramEmail))
            {
                foreach (var fichier in fichiers)
                {
                    // Attachment opens each file by its path and takes the attachment name from
                    // it; a missing file throws before anything is sent.
                    message.Attachments.Add(new Attachment(fichier));
                }
                _client.Send(message);
            }
        }

        public static void EnvoiMailAvecPiecesJointes(ParamEmail paramEmail, Dictionary<string, MemoryStream> streams)
        {
            using (MailMessage message = ConfigurationMessage(paramEmail))
            {
                foreach (var fichier in streams)
                {
                    message.Attachments.Add(new Attachment(fichier.Value, fichier.Key));
                }
                _client.Send(message);
            }
        }

        /// <summary>
        /// Serializes param1 to XML and mails it as the only attachment; a null param1 sends the
        /// mail with no attachment.
        /// </summary>
        public static void EnvoyerSerialization<T1>(T1 param1, ParamEmail paramEmail)
        {
            Dictionary<string, MemoryStream> ms = new Dictionary<string, MemoryStream>();

            AjouterSerialization(param1, ms);

            EnvoiMailAvecPiecesJointes(paramEmail, ms);
        }

        /// <summary>
        /// Returns the serialization dictionary without sending anything; it is empty when param1
        /// is null, and the caller owns the stream.
        /// </summary>
        public static Dictionary<string, MemoryStream> ObtenirSerialization<T1>(T1 param1)
        {
            Dictionary<string, MemoryStream> ms = new Dictionary<string, MemoryStream>();

            AjouterSerialization(param1, ms);

            return ms;
        }

        /// <summary>
        /// Two parameters of the same type produce the same key, so the second AjouterSerialization
        /// call makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public static void EnvoyerSerialization<T1, T2, T3>(T1 param1, T2 param2, T3 param3, ParamEmail paramEmail)
        {
            Dictionary<string, MemoryStream> ms = new Dictionary<string, MemoryStream>();

            AjouterSerialization(param1, ms);
            AjouterSerialization(param2, ms);
            AjouterSerialization(param3, ms);

            EnvoiMailAvecPiecesJointes(paramEmail, ms);
        }

        /// <summary>
        /// Serializes with an XmlSerializer for the static type T, rewinds the stream so Attachment
        /// reads from its start, and keys it by the full type name plus ".xml", so type Foo in
        /// namespace Bar gives "Bar.Foo.xml"; null values add nothing.
        /// </summary>
        static void AjouterSerialization<T>(T param1, Dictionary<string, MemoryStream> ms)
        {
            if (param1 != null)
            {
                MemoryStream stream = new MemoryStream();
                XmlSerializer serializer = new XmlSerializer(typeof(T));

                serializer.Serialize(stream, param1);
                stream.Seek(0, SeekOrigin.Begin);
                ms.Add(typeof(T) + ".xml", stream);
            }
        }
    }
}
