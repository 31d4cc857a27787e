/*
 * An exception type with the usual constructor set; each constructor passes its message, inner
 * cause or serialized state unchanged to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace ArcGISForCad.App
{
    public class AfcInitializationException : Exception
    {
        public AfcInitializationException()
        {
        }

        public AfcInitializationException(string message) : base(message)
        {
        }

        public AfcInitializationException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data through the base class.
        /// </summary>
        protected AfcInitializationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
