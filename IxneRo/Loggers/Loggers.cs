/*
 * Builds the application logger on top of NLog, falling back to a logger that discards everything
 * when setup throws. InitialiserLogs picks the folder, and InitLogger redirects every named file
 * target there, adding the machine name to the file name. Each Log method checks its level first;
 * EcrireLog then sends the event to NLog and copies errors to the Windows event log. If logging
 * throws, EcrireLog writes the failure to the Application event log instead.
 */
using System;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Configuration;
using IxneRo.Infrastructure;
using IxneRo.Exceptions;
using IxneRo.Interface;

namespace IxneRo.Loggers
{
    public class ContexteLog
    {
        public int UtilisateurId { get; private set; }

        public ContexteLog(IUtilisateurIdentity courant)
        {
            // -1 marks that no current user was given.
            UtilisateurId = courant != null ? courant.Id : -1;
        }
    }

    public static class LoggerTools
    {
        public static IMyLogger InitialiserLogs(string cheminTemporaireParDefaut)
        {
            string cheminConfig = ParametrageStandard.CheminLogsEnConfig;
            IMyLogger ret = null;
            // On that specific Windows domain and without a debugger, a fixed network share
            // replaces the configured path. The AppSettings value therefore applies only off that
            // domain or under a debugger.
            if (EstSurDomaineEntreprise && !System.Diagnostics.Debugger.IsAttached)
            {
                cheminConfig = @"\\logs.example\Logs\Mercudyn4";
            }

            try
            {
                // Any exception, including the missing-configuration one thrown by CreerLogger,
                // yields a NullLogger, so callers always get a usable IMyLogger.
                ret = NLogLogger.InitLogger(cheminConfig, cheminTemporaireParDefaut);
            }
            catch (Exception )
            {
                ret = new NullLogger();
            }

            return ret;
        }

        private static bool EstSurDomaineEntreprise
        {
            get
            {
                return Environment.UserDomainName == "EXEMPLE";
            }
        }
    }

    public class NLogLogger : IMyLogger
    {
        public static IMyLogger InitLogger(string cheminConfig, string cheminParDefaut)
        {
            NLogLogger retour = new NLogLogger();
            string cheminLog = cheminConfig;

            // An empty setting, or a folder that doesn't exist or can't be reached, falls back to
            // the caller's temporary path.
            if (string.IsNullOrEmpty(cheminLog) || !Directory.Exists(cheminLog))
                cheminLog = cheminParDefaut;

            retour.ChangerCheminLog(cheminLog);

            return retour;
        }

        NLog.Logger _log;
        string LoggerName { get; set; }

        /// <summary>
        /// InitLogger uses the parameterless path, so NLog must already have a configuration from
        /// its usual sources. Passing a config file replaces the global LogManager.Configuration,
        /// which affects every logger.
        /// </summary>
        private void CreerLogger(string name = null, string fichierConfig = null)
        {
            // -- determine the logger name
            LoggerName = name ?? string.Empty;

            // -- get a specifically named logger
            _log = string.IsNullOrEmpty(LoggerName) ? NLog.LogManager.GetCurrentClassLogger() : NLog.LogManager.GetLogger(LoggerName);

            if (string.IsNullOrEmpty(fichierConfig) == false)
                NLog.LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(fichierConfig, false);

            if (NLog.LogManager.Configuration == null)
                throw new Exception(@"Pas de configuration Nlog!");
        }

        /// <summary>
        /// Rewrites the global configuration, so it affects all loggers. It must run after a
        /// configuration exists.
        /// </summary>
        public  void ChangerCheminLog(string chemin)
        {
            // -- Changer le nom de fichier de chaque target
            foreach (var t in NLog.LogManager.Configuration.ConfiguredNamedTargets)
            {
                // Targets of other types, including wrapper targets, are left unchanged.
                var ft = t as NLog.Targets.FileTarget;
                if (ft != null)
                {
                    var filename = System.IO.Path.GetFileName(ft.FileName.ToString());
                    var fnnoex = System.IO.Path.GetFileNameWithoutExtension(filename);
                    // For example, "app.log" on machine SRV1 with chemin "D:\Logs" becomes
                    // "D:\Logs\app-SRV1.log", so machines sharing one folder write separate files.
                    // Any single quotes are stripped from the final path.
                    fnnoex += "-" + Environment.GetEnvironmentVariable("COMPUTERNAME") + System.IO.Path.GetExtension(filename);
                    ft.FileName = System.IO.Path.Combine(chemin, fnnoex).Replace("'","");
                }
            }
        }

        /// <summary>
        /// Constructeur avec un nom de logger et un fichier de configuration nlog
        /// </summary>
        public NLogLogger(string name, string fileName) { CreerLogger(name, fileName); }
        /// <summary>
        /// Constructeur avec nom de fichier de configuration de nlog
        /// </summary>
        public NLogLogger(string fileName) { CreerLogger(null, fileName); }
        /// <summary>
        /// Constructeur simple
        /// </summary>
        public NLogLogger() { CreerLogger(); }

        public void LogInfo(string text, ContexteLog contexte)
        {
            if (_log.IsInfoEnabled)
            {
                EcrireLog(NLog.LogLevel.Info, text, contexte);
            }
        }

        public void LogWarning(string text, ContexteLog contexte)
        {
            if (_log.IsWarnEnabled)
            {
                EcrireLog(NLog.LogLevel.Warn, text, contexte);
            }
        }

        public void LogError(string message, ContexteLog contexte)
        {
            if (_log.IsErrorEnabled)
            {
                EcrireLog(NLog.LogLevel.Error, message, contexte);
            }
        }

        public void LogError(string message, ContexteLog contexte, Exception exception)
        {
            // A null exception is logged as a plain error, without the stack frame text.
            if (exception == null)
            {
                LogError(message, contexte);
                return;
            }

            if (_log.IsErrorEnabled)
            {
                EcrireLog(NLog.LogLevel.Error, TexteException(message, exception), contexte, exception);

                // annote l'erreur pour ne pas la logguer dans l'api
                if (exception != null && (exception.Data.Contains("AEteLoguee") == false))
                    exception.Data.Add("AEteLoguee", true);
            }
        }

        private static string TexteException(string message, Exception exception)
        {
            if (exception == null)
            {
                return message;
            }
            // Frame 0 is where the exception was thrown. It is null when there is no stack trace,
            // and file and line are empty without debug symbols; the null-conditional calls leave
            // those placeholders blank.
            StackFrame frame = new StackTrace(exception, true).GetFrame(0);

            // remplacer chaîne vide par le nom de l'exception
            string newMessage = string.IsNullOrWhiteSpace(message) ?
                exception.GetType().ToString()
                : message;

            // For ExceptionVELTAVIK, MessageInterne is used instead of Message. Only the first
            // inner exception's message is appended.
            string ExceptionMsg = exception is ExceptionVELTAVIK ? (exception as ExceptionVELTAVIK).MessageInterne : exception.Message;

            if (exception.InnerException != null)
                ExceptionMsg += Environment.NewLine + exception.InnerException.Message;            

            // For example, this gives "Save failed", a newline, then " Timeout (Void Save()
            // C:\src\A.cs:42)"; the method comes before the file and line.
            return string.Format(
                "{0}" + Environment.NewLine + " {1} ({4} {2}:{3})",
                newMessage,
                ExceptionMsg,
                frame?.GetFileName(),
                frame?.GetFileLineNumber(),
                frame?.GetMethod()
                );
        }


        public void LogTrace(string message, ContexteLog contexte)
        {
            if (_log.IsTraceEnabled)
            {
                EcrireLog(NLog.LogLevel.Trace, message, contexte);
            }
        }

        public void LogDebug(string message, ContexteLog contexte)
        {
            if (_log.IsDebugEnabled)
            {
                EcrireLog(NLog.LogLevel.Debug, message, contexte);
            }
        }

        public void LogFatal(string message, ContexteLog contexte, Exception exception)
        {
            if (_log.IsFatalEnabled)
            {
                // Unlike LogError, a null exception still goes through TexteException, which then
                // returns the message unchanged.
                EcrireLog(NLog.LogLevel.Fatal, TexteException(message, exception), contexte, exception);

                // annote l'erreur pour ne pas la logguer dans l'api
                if (exception != null && (exception.Data.Contains("AEteLoguee") == false))
                    exception.Data.Add("AEteLoguee", true);
            }
        }


        private void EcrireLog(NLog.LogLevel logLevel, string message, ContexteLog contexte, Exception exALogguer = null)
        {
            try
            {
                // HtmlDecode turns entities such as "&amp;" back into "&" for NLog. The event log
                // copy below receives the undecoded message.
                NLog.LogEventInfo info = new NLog.LogEventInfo(logLevel, LoggerName, WebUtility.HtmlDecode(message)) { Exception = exALogguer };
                AjoutInfo(exALogguer, info, contexte);

                // Passing typeof(NLogLogger) lets NLog skip this class when resolving the call
                // site, so the real caller is reported.
                _log.Log(typeof(NLogLogger), info);

                if (logLevel == NLog.LogLevel.Error || logLevel == NLog.LogLevel.Fatal)
                    EventLog.WriteEntry(".NET Runtime", message, System.Diagnostics.EventLogEntryType.Error,1000);

            }
            catch (System.Exception ex)
            {
                // fallback loggage d'erreur -> section application event viewer
                using (EventLog eLog = new EventLog("Application"))
                {
                    eLog.Source = "Application";
                    // If writing to the Application log also fails, that exception propagates to
                    // the caller of the Log method.
                    eLog.WriteEntry(string.Format("Erreur sur Log{0} ", logLevel) + ex.Message + Environment.NewLine + ex.StackTrace + Environment.NewLine + "Log :" + Environment.NewLine + message, System.Diagnostics.EventLogEntryType.Information, 101, (Int16)1);
                }
            }
        }

        private void AjoutInfo(Exception exception, NLog.LogEventInfo info, ContexteLog contexte)
        {
            if (contexte != null)
            {
                var cont = (contexte as ContexteLog);
                // The UtilisateurId event property is added only when a context is given, for NLog
                // layouts to use.
                info.Properties.Add("UtilisateurId", cont.UtilisateurId);
            }
            info.Exception = exception;
        }
    }

    /// <summary>
    /// Every call does nothing. InitialiserLogs returns this logger when NLog setup fails, so
    /// logging calls stay valid but their messages are dropped.
    /// </summary>
    public class NullLogger : IMyLogger
    {
        public NullLogger()
        {
        }

        #region IMyLogger Membres

        public void LogInfo(string message, ContexteLog contexte) { }
        public void LogTrace(string message, ContexteLog contexte) { }
        public void LogWarning(string message, ContexteLog contexte) { }
        public void LogError(string message, ContexteLog contexte, Exception exception) { }
        public void LogError(string message, ContexteLog contexte) { }
        public void LogDebug(string message, ContexteLog contexte) { }

        public void LogFatal(string message, ContexteLog contexte, Exception exception) { }
        #endregion
    }
}
