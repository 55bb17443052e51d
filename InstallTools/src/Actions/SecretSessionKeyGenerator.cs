/*
 * Produces a random secret session key: 40 bytes from the cryptographic random generator,
 * Base64-encoded into 56 characters that end in "==", because 40 bytes leave one byte over a
 * multiple of three.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace InstallTools.Actions
{
    public class SecretSessionKeyGenerator
    {

        public static String GenerateKey()
        {
            return new SecretSessionKeyGenerator().Generate();

        }
        internal string Generate()
        {
            
            var randomBytes = new byte[40]; 
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(randomBytes);
            }
            return Convert.ToBase64String(randomBytes);
        }
    }
}
