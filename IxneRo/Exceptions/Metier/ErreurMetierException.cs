/*
 * Defines an exception that collects one or more messages into a list and reports them together
 * through Message, joined by line breaks.
 */
using System;
using System.Collections.Generic;

namespace IxneRo.Exceptions.Metier
{
    [Serializable]
    public class ErreurMetierException : Exception
    {
        private readonly List<string> _erreurMetiers;
        public ErreurMetierException(string message)
        {
            _erreurMetiers = new List<string> { message };
        }

        public ErreurMetierException(List<string> messages)
        {
            // The messages are copied into a new list, so later changes to the caller's list do
            // not reach the exception; a null list makes AddRange throw.
            _erreurMetiers = new List<string>();
            _erreurMetiers.AddRange(messages);
        }

        /// <summary>
        /// For the messages "A" and "B" this returns "A", a line break, then "B"; the last two
        /// constructors leave the list null, so base.Message is returned instead.
        /// </summary>
        public override string Message { get { return _erreurMetiers == null ? base.Message : string.Join(Environment.NewLine, _erreurMetiers); } }

        public ErreurMetierException()
        {
        }

        public ErreurMetierException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
