// Stand-in for the MFA SDK client (the SDK is on no registry). It does the real work over HTTP: each call
// POSTs a JSON body to the API address, signed in the X-Signature header, and reads the service's answer.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rublon.Sdk.Core.Exception;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Rublon.Sdk.TwoFactor
{
    /// <summary>
    /// The client through which the adapter starts a second factor.
    /// </summary>
    public interface IRublon
    {
        string SecretKey { get; }

        /// <summary>
        /// Starts a transaction and returns the address the user confirms it at.
        /// </summary>
        string Auth(AuthenticationParameters parameters);
    }

    /// <summary>
    /// Who signs in and where the service sends the user back.
    /// </summary>
    public class AuthenticationParameters
    {
        public string Username { get; set; }
        public string UserEmail { get; set; }
        public string CallbackUrl { get; set; }
    }

    /// <summary>
    /// The MFA service's client.
    /// </summary>
    public class Rublon : IRublon
    {
        /// <summary>
        /// The API address the adapter's settings fall back to.
        /// </summary>
        private const string DefaultApiServer = "https://staging-core.rublon.net";

        private readonly string apiServer;
        private readonly WebProxy proxy;

        public Rublon(string systemToken, string secretKey, string proxyHost, int proxyPort, string proxyUser, string proxyPassword, int proxyMode)
            : this(systemToken, secretKey, DefaultApiServer, proxyHost, proxyPort, proxyUser, proxyPassword, proxyMode)
        {
        }

        public Rublon(string systemToken, string secretKey, string apiServer, string proxyHost, int proxyPort, string proxyUser, string proxyPassword, int proxyMode)
        {
            SystemToken = systemToken;
            SecretKey = secretKey;
            this.apiServer = apiServer.TrimEnd('/');
            if (!string.IsNullOrEmpty(proxyHost))
            {
                proxy = new WebProxy(proxyHost, proxyPort);
                if (!string.IsNullOrEmpty(proxyUser))
                    proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword);
            }
        }

        public string SystemToken { get; }

        public string SecretKey { get; }

        public string Auth(AuthenticationParameters parameters)
        {
            return (string)Request("/api/transaction/init", new JObject {
                { "systemToken", SystemToken }, { "username", parameters.Username },
                { "userEmail", parameters.UserEmail }, { "callbackUrl", parameters.CallbackUrl } })["webURI"];
        }

        /// <summary>
        /// POSTs the signed body and returns the result of an OK answer; an ERROR answer throws the
        /// exception it names.
        /// </summary>
        internal JObject Request(string path, JObject body)
        {
            if (string.IsNullOrEmpty(SystemToken) || string.IsNullOrEmpty(SecretKey))
                throw new RublonException.ConfigurationException("The system token and the secret key must be set.");
            var content = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            var request = (HttpWebRequest)WebRequest.Create(apiServer + path);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.AllowAutoRedirect = false;
            request.Proxy = proxy;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SecretKey)))
                request.Headers["X-Signature"] = BitConverter.ToString(hmac.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            try
            {
                using (var stream = request.GetRequestStream())
                    stream.Write(content, 0, content.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new APIException.InvalidCoreResponseHttpStatus("Unexpected HTTP status " + (int)response.StatusCode);
                    return Parse(reader.ReadToEnd());
                }
            }
            catch (WebException exc) when (exc.Response is HttpWebResponse failed)
            {
                throw new APIException.InvalidCoreResponseHttpStatus("Unexpected HTTP status " + (int)failed.StatusCode);
            }
            catch (WebException exc)
            {
                throw new ConnectionException("The MFA service cannot be reached: " + exc.Message, exc);
            }
        }

        private static JObject Parse(string answer)
        {
            var reply = JObject.Parse(answer);
            var result = reply["result"] as JObject ?? new JObject();
            if ((string)reply["status"] == "OK")
                return result;
            var message = (string)result["errorMessage"];
            switch ((string)result["exception"])
            {
                case "UserBypassedException": throw new APIException.UserBypassedException(message);
                case "InvalidSignatureException": throw new APIException.InvalidSignatureException(message);
                case "AccessTokenExpiredException": throw new APIException.AccessTokenExpiredException(message);
                case "UnknownAccessTokenException": throw new APIException.UnknownAccessTokenException(message);
                default: throw new APIException(message);
            }
        }
    }
}
