// Shared base of the stand-ins for the remote services that the library reaches over HTTP
// (ExactOnline, AccountView, Visma, Cash, Muis, Reeleezee): a small HttpListener server on
// http://127.0.0.1:PORT/, started by the constructor and stopped by Dispose. Each subclass holds
// what its service holds, answers in the shapes the library reads and records what arrived.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace StandIns
{
    /// <summary>
    /// One request as the stand-in reads it; Query and Form are decoded.
    /// </summary>
    public class Request
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public NameValueCollection Query { get; set; }
        public NameValueCollection Headers { get; set; }
        public string Body { get; set; }
        public NameValueCollection Form => HttpUtility.ParseQueryString(Body ?? string.Empty);
    }

    /// <summary>
    /// One answer: status, content type and body.
    /// </summary>
    public class Reply
    {
        public Reply(int status, string contentType, string body)
        {
            Status = status;
            ContentType = contentType;
            Body = body;
        }

        public int Status { get; }
        public string ContentType { get; }
        public string Body { get; }
    }

    public abstract class StandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        protected StandIn(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(Listen);
        }

        /// <summary>
        /// The access tokens the sign-in endpoint issued; requests must carry one of them.
        /// </summary>
        public HashSet<string> AccessTokens { get; } = new HashSet<string>();

        /// <summary>
        /// The refresh tokens the sign-in endpoint issued, newest last.
        /// </summary>
        public List<string> RefreshTokens { get; } = new List<string>();

        protected abstract Reply Handle(Request request);

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                var request = new Request
                {
                    Method = context.Request.HttpMethod,
                    Path = context.Request.Url.AbsolutePath,
                    Query = context.Request.QueryString,
                    Headers = context.Request.Headers,
                    Body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd()
                };
                // One request at a time, so the held collections need no locks of their own.
                lock (listener)
                    reply = Handle(request);
            }
            catch (Exception e)
            {
                reply = new Reply(500, "text/plain", e.Message);
            }
            byte[] body = Encoding.UTF8.GetBytes(reply.Body ?? string.Empty);
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType + "; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        protected static Reply Json(int status, object value) => new Reply(status, "application/json", JsonConvert.SerializeObject(value));

        protected static Reply Xml(int status, string xml) => new Reply(status, "text/xml", xml);

        /// <summary>
        /// The operation element of a SOAP request: the first child of the envelope's Body.
        /// </summary>
        protected static XElement SoapOperation(Request request)
            => XDocument.Parse(request.Body).Root.Element(XName.Get("Body", "http://schemas.xmlsoap.org/soap/envelope/")).Elements().First();

        /// <summary>
        /// A SOAP reply with the given body content.
        /// </summary>
        protected static Reply Soap(string body)
            => Xml(200, "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");

        /// <summary>
        /// The OAuth token endpoint: a refresh token or a code gives a new access token and a new
        /// refresh token; an empty one is refused with 400 and "error".
        /// </summary>
        protected Reply Token(Request request)
        {
            NameValueCollection form = request.Form;
            string grant = form["grant_type"] == "authorization_code" ? form["code"] : form["grant_type"] == "refresh_token" ? form["refresh_token"] : null;
            if (string.IsNullOrEmpty(grant))
                return Json(400, new { error = "invalid_grant" });
            string accessToken = Guid.NewGuid().ToString("N");
            string refreshToken = Guid.NewGuid().ToString("N");
            AccessTokens.Add(accessToken);
            RefreshTokens.Add(refreshToken);
            return Json(200, new { access_token = accessToken, refresh_token = refreshToken, expires_in = 600, token_type = "bearer" });
        }

        /// <summary>
        /// True when the request carries a bearer token that Token issued.
        /// </summary>
        protected bool SignedIn(Request request)
        {
            string authorization = request.Headers["Authorization"] ?? string.Empty;
            return authorization.StartsWith("Bearer ") && AccessTokens.Contains(authorization.Substring(7));
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
