using ADFS_Plugin.ADFSAdapters;
using ADFS_Plugin.Exceptions;
using ADFS_Plugin.MFA.Interfaces;
using System;
using System.Security.Cryptography;
using System.Text;

namespace ADFS_Plugin.MFA
{
    /// <summary>
    /// Issues and checks tokens of the form base64(payload)|timestamp|base64(HMAC-SHA256 of the
    /// first two parts). The MAC covers the encoded payload and the timestamp together, so neither
    /// can change without failing verification. TokenLifeTimeManager writes the timestamp on
    /// creation and judges it on reading. Key and TokenLifeTimeManager must be set before use.
    /// </summary>
    public class HMACSha256AuthenticationTokenHandler : IAuthenticationTokenHandler
    {
        /// <summary>
        /// Must be a character absent from base64 text and from the digit-only timestamp, or
        /// splitting breaks; '|' meets both.
        /// </summary>
        public char Delimiter { get; set; } = '|';
        /// <summary>
        /// Kept as UTF-8 bytes; setting null throws, since Encoding.GetBytes rejects null.
        /// </summary>
        public string Key
        {
            get
            {
                return Encoding.UTF8.GetString(keyInBytes);
            }
            set
            {
                keyInBytes = Encoding.UTF8.GetBytes(value);
            }
        }

        public ITokenLifeTimeManager TokenLifeTimeManager { get; set; }

        private byte[] keyInBytes = new byte[1];

        public string CreateTokenForPayload(string input)
        {
            string base64PayloadPart = Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
            string cleanOutput = base64PayloadPart + Delimiter + TokenLifeTimeManager.GetForNewCookie();
            string macPart = ComputeMAC(cleanOutput);
            return cleanOutput + Delimiter + macPart;
        }

        private String ComputeMAC(String cleanInput)
        {
            // A new HMACSHA256 instance is created for each call.
            HMACSHA256 hmacsha256 = new HMACSHA256(keyInBytes);
            byte[] cleanInputBytes = StringToBytesArray(cleanInput);
            byte[] hash = hmacsha256.ComputeHash(cleanInputBytes);
            return BytesToBase64String(hash);
        }

        private String BytesToBase64String(byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        private static byte[] StringToBytesArray(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        public String GetPayload(string token)
        {
            if (token == null)
            {
                throw new InvalidTokenException("Token is null");
            }

            // A valid token splits into exactly three parts; any extra delimiter makes the count
            // wrong and the token is rejected.
            string[] split = token.Split(Delimiter);

            if (split.Length != 3)
            {
                throw new InvalidTokenException("Token format is invalid");
            }

            string bodyTokenPart = split[0];
            string timeTokenPart = split[1];
            string macPart = split[2];
            string signedBodyToVerify = bodyTokenPart + Delimiter + timeTokenPart;
            string recalculatedMacPart = ComputeMAC(signedBodyToVerify);

            // The signature is checked before the timestamp, so an edited timestamp is reported as
            // invalid, not as expired.
            if (!CallbackUrlBuilder.Equal(StringToBytesArray(recalculatedMacPart), StringToBytesArray(macPart)))
            {
                throw new InvalidTokenException("Token content and signature does not match");
            }

            // Runs only after the MAC matches, so the timestamp checked is the one that was
            // signed.
            if (!TokenLifeTimeManager.IsValid(timeTokenPart))
            {
                throw new ExpiredTokenException();
            }
            
            // The payload is decoded only after both checks pass.
            byte[] decodedToken = Convert.FromBase64String(bodyTokenPart);
            return Encoding.UTF8.GetString(decodedToken);
        }
    }
}
