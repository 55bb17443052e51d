using ADFS_Plugin.MFA.Interfaces;
using log4net;
using System;
using System.Globalization;
using System.Reflection;

namespace ADFS_Plugin.MFA
{
    /// <summary>
    /// Stamps tokens with the local time and decides whether a stamp is still within its lifetime.
    /// Stamps have one-second precision.
    /// </summary>
    public class TokenLifeTimeManager : ITokenLifeTimeManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private String timeFormat = "yyyyMMddHHmmss";

        /// <summary>
        /// The default is 28800 seconds (8 hours); the factory replaces it with the configured
        /// lifetime.
        /// </summary>
        public long TokenLifeTimeInSeconds { get; set; } = (long)TimeSpan.FromHours(8).TotalSeconds;

        public String GetForNewCookie()
        {
            return DateTime.Now.ToString(timeFormat);
        }

        public bool IsValid(string input)
        {
            try {
                // Both sides use local time, so the stamp and the check must run on the same clock
                // and zone.
                DateTime targetDateTime = DateTime.ParseExact(input, timeFormat,CultureInfo.InvariantCulture);
                var elapsedTime = DateTime.Now.Subtract(targetDateTime);
                // With 28800 s, a stamp of 09:00:00 is valid at 16:59:59, which is 28799 s later,
                // and invalid at 17:00:01.
                return TokenLifeTimeInSeconds >= elapsedTime.TotalSeconds;
            }
            catch (Exception ex)
            {
                log.Debug("Exception occurred, while trying to check time: '" + input + "'", ex);
                // Any text that does not parse in the exact format counts as expired, not as an
                // error.
                return false;
            }

        }
    }
}
