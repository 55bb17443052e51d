/*
 * Exception raised when a Rublon callback reports cancellation; carries a message.
 */
using Rublon.Sdk.Core.Exception;

namespace ADFS_Plugin.Exceptions
{
    public class ADFSCallbackCanceledException : CallbackException
    {
        public ADFSCallbackCanceledException(string message) : base(message)
        {
        }
    }
}
