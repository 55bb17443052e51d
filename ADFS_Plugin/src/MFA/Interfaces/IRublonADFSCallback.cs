namespace ADFS_Plugin.MFA.Interfaces
{
    /// <summary>
    /// Test if a given request is the rublonADFS callback (/adfs/portal/rublonADFS). 
    /// </summary>
    public interface IRublonADFSCallback
    {
        /// <summary>
        /// True when the current request is the plugin's own callback, in which case Call handles
        /// it.
        /// </summary>
        bool IsRublonCallbackRequest();
        void Call();
    }
}
