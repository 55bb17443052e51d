// Stand-in for the MFA SDK's callback handler (the SDK is on no registry): it turns the state and access
// token the service sent back into the confirmed user name.
using Newtonsoft.Json.Linq;
using Rublon.Sdk.Core.Exception;

namespace Rublon.Sdk.TwoFactor
{
    /// <summary>
    /// Finishes a transaction from the values the service's callback carried.
    /// </summary>
    public abstract class RublonCallback
    {
        private readonly IRublon rublon;

        protected RublonCallback(IRublon rublon)
        {
            this.rublon = rublon;
        }

        protected abstract string GetState();
        protected abstract string GetAccessToken();
        protected abstract void HandleCancel();
        protected abstract void HandleError();
        protected abstract void UserAuthenticated(string userId, JObject response);

        /// <summary>
        /// State "ok" asks the service who confirmed the access token; "error" and anything else end
        /// in HandleError and HandleCancel. A failed request reaches the caller inside CallbackException.
        /// </summary>
        public virtual void Call()
        {
            var state = GetState();
            if (state == "ok")
            {
                var client = (Rublon)rublon;
                JObject result;
                try
                {
                    result = client.Request("/api/transaction/credentials", new JObject {
                        { "systemToken", client.SystemToken }, { "accessToken", GetAccessToken() } });
                }
                catch (RublonException exc)
                {
                    throw new CallbackException("Unable to get the credentials: " + exc.Message, exc);
                }
                UserAuthenticated((string)result["username"], result);
            }
            else if (state == "error")
            {
                HandleError();
            }
            else
            {
                HandleCancel();
            }
        }
    }
}
