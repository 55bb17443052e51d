/*
 * Helpers that sort SDK exceptions into two configuration failures. One is a bad secret key, shown
 * by a signature error. The other is a bad system token, shown by an API error with a set message.
 */
using ADFS_Plugin.Exceptions;
using Rublon.Sdk.Core.Exception;

namespace ADFS_Plugin.Exceptions
{
    public class ExceptionUtils
    {
        public static bool IsInvalidSecretKeyException(RublonException re)
        {
            if(re is Rublon.Sdk.Core.Exception.APIException.InvalidSignatureException)
            {
                return true;
            }
            return false;
        }
        public static bool IsInvalidSystemTokenException(RublonException re)
        {
            Rublon.Sdk.Core.Exception.APIException api = re as Rublon.Sdk.Core.Exception.APIException;
            // The message is lower-cased before comparing, so "Project Error" also matches.
            if(api !=null && api.Message.ToLower() == "project error")
            {
                return true;
            }
            return false;
        }
    }
}
