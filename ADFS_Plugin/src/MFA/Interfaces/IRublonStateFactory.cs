using System.Net;

namespace ADFS_Plugin.MFA.Interfaces
{
    public interface IRublonStateFactory
    {
        /// <summary>
        /// One state object per incoming listener request and signing-in user.
        /// </summary>
        IRublonState Create(HttpListenerRequest listenerRequest, string userName);
    }
}
