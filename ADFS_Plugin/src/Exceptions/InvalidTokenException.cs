/*
 * Raised when a token is null, not three parts, or its signature mismatches.
 */
using System;

namespace ADFS_Plugin.Exceptions
{
    public class InvalidTokenException:Exception
    {
        public InvalidTokenException(string message):base(message)
        {

        }
    }
}
