// Stand-in for the MFA SDK's exceptions (the SDK is on no registry): the types that the adapter catches,
// derives from and classifies.
namespace Rublon.Sdk.Core.Exception
{
    /// <summary>
    /// Any failure of the SDK.
    /// </summary>
    public class RublonException : System.Exception
    {
        public RublonException(string message) : base(message)
        {
        }

        public RublonException(string message, System.Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The system token or secret key is missing; thrown before any request.
        /// </summary>
        public class ConfigurationException : RublonException
        {
            public ConfigurationException(string message) : base(message)
            {
            }
        }
    }

    /// <summary>
    /// The service could not be reached: refused, timed out or unknown host.
    /// </summary>
    public class ConnectionException : RublonException
    {
        public ConnectionException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Finishing the callback failed; a failed request is its InnerException.
    /// </summary>
    public class CallbackException : RublonException
    {
        public CallbackException(string message) : base(message)
        {
        }

        public CallbackException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The service answered an error; the nested types are the errors it names.
    /// </summary>
    public class APIException : RublonException
    {
        public APIException(string message) : base(message)
        {
        }

        public class UserBypassedException : APIException
        {
            public UserBypassedException(string message) : base(message)
            {
            }
        }

        public class InvalidSignatureException : APIException
        {
            public InvalidSignatureException(string message) : base(message)
            {
            }
        }

        public class AccessTokenExpiredException : APIException
        {
            public AccessTokenExpiredException(string message) : base(message)
            {
            }
        }

        public class UnknownAccessTokenException : APIException
        {
            public UnknownAccessTokenException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// The service answered an HTTP status other than 200.
        /// </summary>
        public class InvalidCoreResponseHttpStatus : APIException
        {
            public InvalidCoreResponseHttpStatus(string message) : base(message)
            {
            }
        }
    }
}
