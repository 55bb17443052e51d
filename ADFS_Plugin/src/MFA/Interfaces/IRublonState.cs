namespace ADFS_Plugin.MFA.Interfaces
{
    /// <summary>
    /// Manages the state of the Rublon MFA flow for the current browser.
    /// </summary>
    public interface IRublonState
    {
        /// <summary>
        /// Tracks the Rublon outcome per browser and user; SetBypassedByRublon records a skip, as distinct
        /// from a completed authentication.
        /// </summary>
        bool IsAuthenticatedWithRublon();
        void LogOutFromRublon();
        void SetAuthenticatedWithRublon();
        void SetBypassedByRublon();
    }
}
