/*
 * RublonException subtype that carries only a caller-supplied message and nothing more.
 */
using Rublon.Sdk.Core.Exception;

namespace ADFS_Plugin.Exceptions
{
    public class CanNotGetUserDataException : RublonException
    {
        public CanNotGetUserDataException(string message) : base(message)
        {
        }
    }
}
