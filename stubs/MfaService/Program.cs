// Stand-in for the MFA service, which cannot be reached from here. It speaks the protocol of the SDK
// stand-in on loopback: the API over http, and the page where a user confirms over https.
// Arguments: API port, confirm-page port, system token, secret key, then the user names it bypasses.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace MfaService
{
    class Program
    {
        /// <summary>
        /// Open transactions: access token to user name and callback address; each token is used once.
        /// </summary>
        private static readonly Dictionary<string, string[]> transactions = new Dictionary<string, string[]>();

        static void Main(string[] args)
        {
            string apiPort = args[0], confirmPort = args[1], systemToken = args[2], secretKey = args[3];
            var bypassed = new HashSet<string>(args.Skip(4), StringComparer.OrdinalIgnoreCase);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + apiPort + "/api/");
            listener.Prefixes.Add("https://127.0.0.1:" + confirmPort + "/confirm/");
            listener.Start();
            Console.WriteLine("MFA service stand-in: API on http://127.0.0.1:" + apiPort + "/api/, confirm pages on https://127.0.0.1:" + confirmPort + "/confirm/");
            while (true)
            {
                var http = listener.GetContext();
                try
                {
                    if (http.Request.Url.AbsolutePath.StartsWith("/confirm/"))
                        Confirm(http);
                    else
                        Answer(http.Response, Api(http.Request, systemToken, secretKey, bypassed, confirmPort));
                }
                catch (Exception exc)
                {
                    Console.WriteLine(exc);
                    http.Response.StatusCode = 500;
                }
                http.Response.Close();
            }
        }

        /// <summary>
        /// Where a user confirms: back to the callback address with the state and the token; ?deny
        /// sends the state error instead.
        /// </summary>
        private static void Confirm(HttpListenerContext http)
        {
            var token = http.Request.Url.AbsolutePath.Substring("/confirm/".Length);
            string[] transaction;
            transactions.TryGetValue(token, out transaction);
            if (transaction == null)
            {
                http.Response.StatusCode = 404;
                return;
            }
            var state = http.Request.Url.Query.Contains("deny") ? "error" : "ok";
            var callback = transaction[1];
            http.Response.Redirect(callback + (callback.Contains("?") ? "&" : "?") + "rublonState=" + state + "&rublonToken=" + token);
        }

        private static JObject Api(HttpListenerRequest request, string systemToken, string secretKey, ISet<string> bypassed, string confirmPort)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            Console.WriteLine(request.Url.AbsolutePath + " " + body);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
                if (request.Headers["X-Signature"] != BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", "").ToLowerInvariant())
                    return Error("InvalidSignatureException", "Invalid signature");
            var call = JObject.Parse(body);
            if ((string)call["systemToken"] != systemToken)
                return Error("APIException", "Project error");
            switch (request.Url.AbsolutePath)
            {
                case "/api/transaction/init":
                    var user = (string)call["username"];
                    if (bypassed.Contains(user))
                        return Error("UserBypassedException", "User bypassed");
                    var bytes = new byte[24];
                    using (var random = RandomNumberGenerator.Create())
                        random.GetBytes(bytes);
                    var token = BitConverter.ToString(bytes).Replace("-", "");
                    transactions[token] = new[] { user, (string)call["callbackUrl"] };
                    return Ok(new JObject { { "webURI", "https://127.0.0.1:" + confirmPort + "/confirm/" + token } });
                case "/api/transaction/credentials":
                    var accessToken = (string)call["accessToken"] ?? "";
                    string[] transaction;
                    if (transactions.TryGetValue(accessToken, out transaction))
                        transactions.Remove(accessToken);
                    if (transaction == null)
                        return Error("UnknownAccessTokenException", "Unknown access token");
                    return Ok(new JObject { { "username", transaction[0] } });
                case "/api/app/init":
                    Console.WriteLine("App init received: " + call.ToString());
                    return Ok(new JObject());
                default:
                    return Error("APIException", "Unknown method");
            }
        }

        private static JObject Ok(JObject result)
        {
            return new JObject { { "status", "OK" }, { "result", result } };
        }

        private static JObject Error(string exception, string message)
        {
            return new JObject { { "status", "ERROR" }, { "result", new JObject { { "exception", exception }, { "errorMessage", message } } } };
        }

        private static void Answer(HttpListenerResponse response, JObject answer)
        {
            var bytes = Encoding.UTF8.GetBytes(answer.ToString());
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
