// Does AD FS's part, and no more, so that the adapter can be started here: it creates the adapter as
// AD FS does, serves https://127.0.0.1:<port>/adfs/ls/ and calls the adapter for each request.
// Arguments: the port, then the UPN of the signed-in user.
using ADFS_Plugin.ADFSAdapters;
using Microsoft.IdentityServer.Web.Authentication.External;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Web;

namespace AdfsHost
{
    class Program
    {
        static void Main(string[] args)
        {
            var adapter = new ADFSAdapter();
            // Null stands where AD FS would hand over the adapter's configuration, so the adapter
            // loads with no configuration data from a host.
            adapter.OnAuthenticationPipelineLoad(null);
            Console.WriteLine(adapter.Metadata.AdminName);
            // The handler does not set e.Cancel, so after the adapter unloads, Ctrl+C still ends
            // the process as usual.
            Console.CancelKeyPress += (sender, e) => adapter.OnAuthenticationPipelineUnload();
            // The claim type is the first one the adapter names in its metadata, and the value is
            // the UPN from the second argument; fewer than two arguments throw here.
            var identity = new Claim(adapter.Metadata.IdentityClaims[0], args[1]);
            var contexts = new Dictionary<string, AuthenticationContext>();
            var listener = new HttpListener();
            listener.Prefixes.Add("https://127.0.0.1:" + args[0] + "/adfs/ls/");
            listener.Start();
            Console.WriteLine("AD FS host: https://127.0.0.1:" + args[0] + "/adfs/ls/ for " + args[1]);
            while (true)
            {
                // GetContext blocks until a request arrives, and requests are served one at a
                // time, so the contexts dictionary is only touched from this loop.
                var http = listener.GetContext();
                var request = http.Request;
                string page;
                if (request.HttpMethod == "POST")
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    var form = HttpUtility.ParseQueryString(body);
                    var proof = new ProofData();
                    // ParseQueryString files a field that has no '=' under a null key; such keys
                    // are skipped because a dictionary key cannot be null.
                    foreach (var key in form.AllKeys.Where(k => k != null))
                        proof.Properties[key] = form[key];
                    AuthenticationContext context;
                    // A post without a Context field looks up the empty string, which no GUID id
                    // equals, so it gets the adapter's error page with an empty context id and
                    // LCID 1033.
                    if (!contexts.TryGetValue(form["Context"] ?? "", out context))
                    {
                        page = Page(adapter, adapter.OnError(request, new ExternalAuthenticationException("Unknown context.")), "", 1033);
                    }
                    else
                    {
                        // A null presentation means the sign-in succeeded, so the returned claims
                        // are listed, each type and value HTML-encoded; otherwise the adapter's
                        // next page is shown for the same context.
                        var presentation = adapter.TryEndAuthentication(context, proof, request, out var claims);
                        page = presentation == null
                            ? "<html><body><h1>Signed in</h1><ul>" + string.Concat(claims.Select(c => "<li>" + HttpUtility.HtmlEncode(c.Type + " = " + c.Value) + "</li>")) + "</ul></body></html>"
                            : Page(adapter, presentation, context.ContextId, context.Lcid);
                    }
                }
                else
                {
                    // Each GET starts a new sign-in with a fresh context, which is kept under its
                    // id so that a later POST naming it reaches TryEndAuthentication with the same
                    // Data.
                    var context = new AuthenticationContext();
                    adapter.IsAvailableForUser(identity, context);
                    var presentation = adapter.BeginAuthentication(identity, request, context);
                    contexts[context.ContextId] = context;
                    page = Page(adapter, presentation, context.ContextId, context.Lcid);
                }
                var bytes = Encoding.UTF8.GetBytes(page);
                http.Response.ContentType = "text/html; charset=utf-8";
                http.Response.OutputStream.Write(bytes, 0, bytes.Length);
                http.Response.Close();
            }
        }

        /// <summary>
        /// The sign-in page made from the adapter's presentation, with its placeholders filled.
        /// </summary>
        private static string Page(IAuthenticationAdapter adapter, IAdapterPresentation presentation, string contextId, int lcid)
        {
            // A presentation that is not a form throws InvalidCastException here, which nothing
            // catches, so the host stops.
            var form = (IAdapterPresentationForm)presentation;
            // The form's %Context% placeholder becomes the context id, which the page posts back
            // as the Context field the POST branch looks up.
            return "<html><head><title>" + HttpUtility.HtmlEncode(form.GetPageTitle(lcid)) + "</title>" + form.GetFormPreRenderHtml(lcid) + "</head><body>" +
                form.GetFormHtml(lcid).Replace("%Context%", contextId).Replace("%AuthMethod%", adapter.Metadata.AuthenticationMethods[0]) + "</body></html>";
        }
    }

    /// <summary>
    /// One sign-in, kept by its id between the pages.
    /// </summary>
    class AuthenticationContext : IAuthenticationContext
    {
        /// <summary>
        /// A new GUID per instance gives every sign-in a distinct key in the contexts dictionary.
        /// </summary>
        public string ContextId { get; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Fixed at 1033, so every page title and form is asked for in that one language.
        /// </summary>
        public int Lcid { get; } = 1033;
        public Dictionary<string, object> Data { get; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// The fields of a posted form.
    /// </summary>
    class ProofData : IProofData
    {
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }
}
