namespace ADFS_Plugin.MFA.Interfaces
{
    /// <summary>
    /// Interface that represents a class managing lifetime of a token
    /// </summary>
    public interface ITokenLifeTimeManager
    {
        /// <summary>
        /// Create a new lifetime of the Cookie in form of a timestampstring
        /// </summary>
        string GetForNewCookie();

        /// <summary>
        /// Validate if a input is currently valid
        /// </summary>
        bool IsValid(string input);
    }
}
