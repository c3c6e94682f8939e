/*
 * Defines an exception that stores a second, trimmed message in MessageInterne, kept apart from
 * the Message shown by the base class.
 */
using System;

namespace IxneRo.Exceptions
{
    [Serializable]
    public class ExceptionVELTAVIK : Exception
    {
        public string MessageInterne { get; set; }
        public ExceptionVELTAVIK(string message, string messageInterne, Exception innerException) : base(message, innerException)
        {
            // Trim is called on messageInterne, so it must not be null; the other constructors
            // leave MessageInterne null.
            MessageInterne = messageInterne.Trim();
        }

        public ExceptionVELTAVIK()
        {
        }

        public ExceptionVELTAVIK(string message)
            : base(message)
        {
        }

        public ExceptionVELTAVIK(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
