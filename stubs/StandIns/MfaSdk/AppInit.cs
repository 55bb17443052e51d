// Stand-in for the MFA SDK's application-init request (the SDK is on no registry): it tells the service
// which version was installed and with which settings.
using Newtonsoft.Json.Linq;

namespace Rublon.Sdk.TwoFactor.API
{
    /// <summary>
    /// The request the installer sends once the adapter is registered.
    /// </summary>
    public class AppInit
    {
        private readonly Rublon client;
        private readonly string appVersion;
        private readonly string failMode;
        private readonly string sendUpn;
        private readonly string systemToken;

        public AppInit(Rublon client, string appVersion, string failMode, string sendUpn, string systemToken, string secretKey)
        {
            this.client = client;
            this.appVersion = appVersion;
            this.failMode = failMode;
            this.sendUpn = sendUpn;
            this.systemToken = systemToken;
        }

        public void Perform()
        {
            client.Request("/api/app/init", new JObject {
                { "systemToken", systemToken }, { "appVer", appVersion },
                { "params", new JObject { { "failMode", failMode }, { "sendUPN", sendUpn } } } });
        }
    }
}
