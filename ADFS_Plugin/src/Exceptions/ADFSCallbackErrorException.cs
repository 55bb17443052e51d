/*
 * Exception for a Rublon callback in the error state, with a fixed message.
 */
using Rublon.Sdk.Core.Exception;

namespace ADFS_Plugin.Exceptions
{
    public class ADFSCallbackErrorException : CallbackException
    {
        public ADFSCallbackErrorException() : base("Rublon callback state is error")
        {
        }
    }
}
