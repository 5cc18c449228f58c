// Stand-in for the Twinfield API client, which no registry here serves. There is no HTTP: the
// client works on one office held in memory (Office), whose ledger dimensions a test or the
// example fills. <dimension> documents are stored, <transaction> documents are checked against the
// dimensions held. Sign-in is a plain stand-in: any client id and secret, a refresh token or a
// code yields a new access token and a new refresh token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace TwinfieldApi.Dto.OAuth
{
    public class OAuthClientSettings
    {
        public string Id { get; set; }
        public string Secret { get; set; }
    }

    public class OAuthToken
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}

namespace TwinfieldApi.TwinfieldProcessXmlService
{
    public class ProcessXmlDocumentRequest
    {
        public XmlElement xmlRequest { get; set; }
    }

    public class ProcessXmlDocumentResponse
    {
        public XmlElement ProcessXmlDocumentResult { get; set; }
    }
}

namespace TwinfieldApi.TwinfieldFinderService
{
    public class SearchRequest
    {
        public int field { get; set; }
        public int firstRow { get; set; }
        public int maxRows { get; set; }
        public string[][] options { get; set; }
        public string pattern { get; set; }
        public string type { get; set; }
    }

    public class FinderData
    {
        public int TotalRows { get; set; }
    }

    public class SearchResponse
    {
        public FinderData data { get; set; }
    }
}

namespace TwinfieldApi
{
    using global::TwinfieldApi.Dto.OAuth;
    using global::TwinfieldApi.TwinfieldFinderService;
    using global::TwinfieldApi.TwinfieldProcessXmlService;

    /// <summary>
    /// The office the client works on: its dimensions (type and code, such as BAS 8000 or DEB
    /// 1001) and the transactions it accepted.
    /// </summary>
    public static class Office
    {
        public static List<XElement> Dimensions { get; } = new List<XElement>();
        public static List<XElement> Transactions { get; } = new List<XElement>();

        /// <summary>
        /// Adds a dimension of the given type and code, as the caller's own store.
        /// </summary>
        public static void AddDimension(string type, string code)
            => Dimensions.Add(new XElement("dimension", new XElement("type", type), new XElement("code", code)));

        public static void Clear()
        {
            Dimensions.Clear();
            Transactions.Clear();
        }

        internal static bool Holds(string code, params string[] types)
            => Dimensions.Any(d => (string)d.Element("code") == code && types.Contains((string)d.Element("type")));
    }

    public class ProcessXmlDataService
    {
        /// <summary>
        /// Answers the document with result="1", or result="0" and msg when it is refused.
        /// </summary>
        public Task<ProcessXmlDocumentResponse> ProcessXmlDocumentAsync(ProcessXmlDocumentRequest request)
        {
            XElement document = XElement.Parse(request.xmlRequest.OuterXml);
            string error = null;
            if (document.Name == "dimension")
                Office.Dimensions.Add(document);
            else if (document.Name == "transaction")
                error = CheckTransaction(document);
            else
                error = "Onbekend document " + document.Name;

            if (error == null && document.Name == "transaction")
                Office.Transactions.Add(document);
            document.SetAttributeValue("result", error == null ? "1" : "0");
            document.SetAttributeValue("msg", error);

            var result = new XmlDocument();
            result.LoadXml(document.ToString());
            return Task.FromResult(new ProcessXmlDocumentResponse { ProcessXmlDocumentResult = result.DocumentElement });
        }

        private static string CheckTransaction(XElement transaction)
        {
            foreach (XElement line in transaction.Descendants("line"))
            {
                string ledger = (string)line.Element("dim1");
                string relation = (string)line.Element("dim2");
                if (!string.IsNullOrEmpty(ledger) && !Office.Holds(ledger, "BAS", "PNL"))
                    return "Grootboekrekening " + ledger + " bestaat niet";
                if (!string.IsNullOrEmpty(relation) && !Office.Holds(relation, "DEB", "CRD"))
                    return "Relatie " + relation + " bestaat niet";
            }
            return null;
        }
    }

    public class FinderDataService
    {
        /// <summary>
        /// Finds dimensions (type DIM) of the dimtype in the options whose code fits the pattern,
        /// where * stands for any text.
        /// </summary>
        public Task<SearchResponse> SearchAsync(SearchRequest request)
        {
            if (request.type != "DIM")
                throw new ArgumentException("Onbekend zoektype " + request.type);
            string dimtype = request.options?.FirstOrDefault(o => o[0] == "dimtype")?[1];
            string pattern = "^" + System.Text.RegularExpressions.Regex.Escape(request.pattern ?? string.Empty).Replace("\\*", ".*") + "$";
            int rows = Office.Dimensions.Count(d => (dimtype == null || (string)d.Element("type") == dimtype)
                && System.Text.RegularExpressions.Regex.IsMatch((string)d.Element("code") ?? string.Empty, pattern));
            return Task.FromResult(new SearchResponse { data = new FinderData { TotalRows = rows } });
        }
    }

    public class ServiceFactory
    {
        public ProcessXmlDataService ProcessXmlDataService { get; } = new ProcessXmlDataService();
        public FinderDataService FinderDataService { get; } = new FinderDataService();
    }

    public class TwinfieldApi
    {
        private readonly OAuthClientSettings settings;

        public TwinfieldApi(OAuthClientSettings settings, string companyCode)
        {
            this.settings = settings;
            CompanyCode = companyCode;
        }

        public string CompanyCode { get; }

        public OAuthToken Token { get; set; }

        public ServiceFactory ServiceFactory { get; } = new ServiceFactory();

        public string GetAuthorizationUrl(string redirectUrl)
            => "https://login.twinfield.com/auth/authentication/connect/authorize?client_id=" + HttpUtility.UrlEncode(settings.Id)
                + "&redirect_uri=" + HttpUtility.UrlEncode(redirectUrl) + "&response_type=code&scope=openid+twf.user+twf.organisation+twf.organisationUser+offline_access";

        public Task RefreshTokenAsync()
        {
            if (string.IsNullOrEmpty(Token?.RefreshToken))
                throw new InvalidOperationException("invalid_grant: geen refresh token");
            Token = NewToken();
            return Task.CompletedTask;
        }

        public Task SetAccessTokenByAuthorizationCodeAsync(string code, string redirectUrl)
        {
            if (string.IsNullOrEmpty(code))
                throw new InvalidOperationException("invalid_grant: geen autorisatiecode");
            Token = NewToken();
            return Task.CompletedTask;
        }

        private static OAuthToken NewToken()
            => new OAuthToken { AccessToken = Guid.NewGuid().ToString("N"), RefreshToken = Guid.NewGuid().ToString("N") };
    }
}
