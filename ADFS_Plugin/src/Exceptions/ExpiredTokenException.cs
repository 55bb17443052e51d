/*
 * Raised when a token's signature is valid but its timestamp is past its allowed lifetime;
 * serializable, with the standard exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace ADFS_Plugin.Exceptions
{
    [Serializable]
    public class ExpiredTokenException : Exception
    {
        public ExpiredTokenException()
        {
        }

        public ExpiredTokenException(string message) : base(message)
        {
        }

        public ExpiredTokenException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ExpiredTokenException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
