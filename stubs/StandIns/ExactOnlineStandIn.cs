// Stand-in for the Exact Online REST API (one division), as ExactOnlineWebservice calls it. The
// caller fills the division's VAT codes, journals, GL accounts and accounts; the stand-in answers
// lookups from them in OData Atom, checks and stores posted entries, and records what arrived.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class ExactOnlineStandIn : StandIn
    {
        private const string Atom = "xmlns=\"http://www.w3.org/2005/Atom\" xmlns:d=\"http://schemas.microsoft.com/ado/2007/08/dataservices\" xmlns:m=\"http://schemas.microsoft.com/ado/2007/08/dataservices/metadata\"";

        public ExactOnlineStandIn(int port) : base(port)
        {
        }

        public int Division { get; set; } = 1234567;

        /// <summary>Per endpoint (VATCodes, Journals, GLAccounts, Accounts): code to ID.</summary>
        public Dictionary<string, Dictionary<string, Guid>> Held { get; } = new Dictionary<string, Dictionary<string, Guid>>
        {
            ["VATCodes"] = new Dictionary<string, Guid>(),
            ["Journals"] = new Dictionary<string, Guid>(),
            ["GLAccounts"] = new Dictionary<string, Guid>(),
            ["Accounts"] = new Dictionary<string, Guid>(),
        };

        /// <summary>Per endpoint: the entities posted, each with its new ID.</summary>
        public Dictionary<string, List<JObject>> Posted { get; } = new Dictionary<string, List<JObject>>();

        public List<JObject> PostedTo(string endpoint) => Posted.TryGetValue(endpoint, out var list) ? list : new List<JObject>();

        protected override Reply Handle(Request request)
        {
            if (request.Path == "/api/oauth2/token")
                return Token(request);
            if (!SignedIn(request))
                return new Reply(401, "text/plain", "Unauthorized");
            if (request.Path.TrimEnd('/') == "/api/v1/current/Me")
                return Xml(200, $"<feed {Atom}><id>current/Me</id><entry><id>current/Me(1)</id><content type=\"application/xml\"><m:properties><d:CurrentDivision m:type=\"Edm.Int32\">{Division}</d:CurrentDivision></m:properties></content></entry></feed>");

            Match path = Regex.Match(request.Path, @"^/api/v1/(\d+)/(\w+)/(\w+)(?:\(guid'([0-9a-fA-F-]+)'\))?$");
            if (!path.Success || path.Groups[1].Value != Division.ToString())
                return new Reply(404, "text/plain", "Onbekend adres " + request.Path);
            string endpoint = path.Groups[3].Value;

            if (request.Method == "GET")
            {
                // Only a filter of the exact form Code eq'…' on one of the four held endpoints is
                // answered here, and any other $filter, or none at all, gives 400, whereas Exact
                // Online's OData endpoints also take other filter expressions and a GET without a
                // filter.
                Match filter = Regex.Match(request.Query["$filter"] ?? string.Empty, @"^Code eq'(.*)'$");
                if (!Held.ContainsKey(endpoint) || !filter.Success)
                    return new Reply(400, "text/plain", "Ongeldige vraag");
                string code = filter.Groups[1].Value.Replace("''", "'").Trim();
                var entries = Held[endpoint].Where(h => h.Key.Trim() == code).Select(h => Entry(endpoint, h.Value));
                return Xml(200, $"<feed {Atom}><id>{endpoint}</id>{string.Concat(entries)}</feed>");
            }

            JObject body = JObject.Parse(request.Body);
            if (request.Method == "PUT")
            {
                JObject entry = PostedTo(endpoint).FirstOrDefault(e => (Guid)e["ID"] == Guid.Parse(path.Groups[4].Value));
                if (entry == null)
                    return new Reply(404, "text/plain", endpoint + " " + path.Groups[4].Value + " bestaat niet");
                if (!PostedTo("Documents").Any(d => (Guid)d["ID"] == (Guid)body["Document"]))
                    return new Reply(400, "text/plain", "Document " + body["Document"] + " bestaat niet");
                entry["Document"] = body["Document"];
                return new Reply(204, "text/plain", string.Empty);
            }

            string error = Check(endpoint, body);
            if (error != null)
                return new Reply(400, "application/json", new JObject { ["error"] = new JObject { ["message"] = new JObject { ["value"] = error } } }.ToString());
            Guid id = Guid.NewGuid();
            body["ID"] = id;
            if (!Posted.ContainsKey(endpoint))
                Posted[endpoint] = new List<JObject>();
            Posted[endpoint].Add(body);
            if (endpoint == "Accounts")
                Held["Accounts"][(string)body["Code"]] = id;
            // The created entry carries only its id here, whereas Exact Online answers a POST with
            // the whole created entity.
            return Xml(201, Entry(endpoint, id).Replace("<entry>", $"<entry {Atom}>"));
        }

        private static string Entry(string endpoint, Guid id) => $"<entry><id>{SecurityElement.Escape(endpoint)}(guid'{id}')</id></entry>";

        /// <summary>
        /// The reason an entry is refused, or null: the journal, relation, GL accounts and VAT
        /// codes it names must be held, and an attachment must have content and its document must
        /// exist.
        /// </summary>
        private string Check(string endpoint, JObject body)
        {
            switch (endpoint)
            {
                case "SalesEntries":
                case "PurchaseEntries":
                    if (!Held["Journals"].ContainsKey((string)body["Journal"] ?? string.Empty))
                        return "Dagboek " + body["Journal"] + " bestaat niet";
                    Guid relation = (Guid)(body["Customer"] ?? body["Supplier"]);
                    if (!Held["Accounts"].ContainsValue(relation))
                        return "Relatie " + relation + " bestaat niet";
                    foreach (JToken line in body["SalesEntryLines"] ?? body["PurchaseEntryLines"])
                    {
                        if (!Held["GLAccounts"].ContainsValue((Guid)line["GLAccount"]))
                            return "Grootboekrekening " + line["GLAccount"] + " bestaat niet";
                        if ((string)line["VATCode"] != null && !Held["VATCodes"].ContainsKey((string)line["VATCode"]))
                            return "Btw-code " + line["VATCode"] + " bestaat niet";
                    }
                    return null;
                case "DocumentAttachments":
                    if (string.IsNullOrEmpty((string)body["Attachment"]))
                        return "Bijlage is leeg";
                    return PostedTo("Documents").Any(d => (Guid)d["ID"] == (Guid)body["Document"]) ? null : "Document " + body["Document"] + " bestaat niet";
                case "Accounts":
                case "Documents":
                    return null;
                default:
                    return "Onbekend eindpunt " + endpoint;
            }
        }
    }
}
