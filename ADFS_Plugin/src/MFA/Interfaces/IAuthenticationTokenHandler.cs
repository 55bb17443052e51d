namespace ADFS_Plugin.MFA.Interfaces
{
    /// <summary>
    /// Interface that represent a class used to hash and unhash a provided input and create a new token for the AuthenticationSuccessToken
    /// </summary>
    public interface IAuthenticationTokenHandler
    {
        /// <summary>
        /// Get a payload from the previously created nonce
        /// </summary>
        string GetPayload(string tokenInput);

        /// <summary>
        /// Create a new token based on the provided payload. The token is created to be compatible with validation in GetPayload.
        /// </summary>
        string CreateTokenForPayload(string payload);
    }
}
