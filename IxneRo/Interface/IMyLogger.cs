/*
 * Logging contract with one method per level, from trace to fatal, each taking a ContexteLog. Only
 * the error and fatal levels take an exception, and LogError exists both with and without one.
 */
using System;
using IxneRo.Loggers;

namespace IxneRo.Interface
{
    /// <summary>
    /// Journalisation de l'application
    /// </summary>
    public interface IMyLogger
    {
        void LogTrace(string message, ContexteLog contexte);
        void LogDebug(string message, ContexteLog contexte);
        void LogInfo(string message, ContexteLog contexte);
        void LogWarning(string message, ContexteLog contexte);
        void LogError(string message, ContexteLog contexte);
        void LogError(string message, ContexteLog contexte, Exception exception);
        void LogFatal(string message, ContexteLog contexte, Exception exception);
    }
}
