using System.Net;

namespace ADFS_Plugin.MFA.Interfaces
{
    public interface IRublonStateFactory
    {
        /// <summary>
        /// One state object per incoming listener request.
        /// </summary>
        IRublonState Create(HttpListenerRequest listenerRequest);
    }
}
