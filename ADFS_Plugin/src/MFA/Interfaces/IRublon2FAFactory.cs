/*
 * Contract for creating IRublon two-factor clients on demand.
 */
using Rublon.Sdk.TwoFactor;

namespace ADFS_Plugin.MFA.Interfaces
{
    public interface IRublon2FAFactory
    {
        IRublon Create();
    }
}
