using ADFS_Plugin.MFA.Interfaces;
using ADFS_Plugin.Settings;
using Rublon.Sdk.TwoFactor;

namespace ADFS_Plugin.MFA
{
    /// <summary>
    /// Builds a Rublon SDK client from the current settings. Settings are reloaded on each Create,
    /// and a new client is returned every time.
    /// </summary>
    public class Rublon2FAFactory : IRublon2FAFactory
    {
        private readonly ISettingsProvider settingsProvider;

        public Rublon2FAFactory(ISettingsProvider _settingsProvider)
        {
            settingsProvider = _settingsProvider;
        }
        public IRublon Create()
        {
            ApplicationSettings settings = settingsProvider.LoadSettings();
            IRublon rublon2fa;
            // An empty or null ApiUrl selects the SDK constructor without a server address;
            // otherwise the given URL is passed through.
            if(string.IsNullOrEmpty(settings.ApiUrl))
            {
                rublon2fa =  new Rublon.Sdk.TwoFactor.Rublon(settings.SystemToken, settings.SecretKey, settings.ProxyHost, settings.ProxyPort, settings.ProxyUser, settings.ProxyPassword, settings.ProxyMode);
            }
            else
            {
                rublon2fa = new Rublon.Sdk.TwoFactor.Rublon(settings.SystemToken, settings.SecretKey, settings.ApiUrl, settings.ProxyHost, settings.ProxyPort, settings.ProxyUser, settings.ProxyPassword, settings.ProxyMode);
            }
            return rublon2fa;
        }
    }
}
