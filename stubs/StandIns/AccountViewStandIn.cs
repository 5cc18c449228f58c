// Stand-in for the AccountView REST API (api/v3), as AccountviewWebservice calls it. The caller
// fills companies and, per company, journals (DAILY), ledgers (LEDGER), VAT codes (VAT) and
// contacts (AR1 debtors, AP1 creditors); the stand-in answers lookups from them, checks and stores
// posted tables, and records what arrived.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class AccountViewStandIn : StandIn
    {
        public AccountViewStandIn(int port) : base(port)
        {
        }

        public class Company
        {
            public string Id { get; set; }
            public string Code { get; set; }
            public string Description { get; set; }

            /// <summary>Per business object (DJ1, GL1, VA1, AR1, AP1): the records held.</summary>
            public Dictionary<string, List<JObject>> Held { get; } = new Dictionary<string, List<JObject>>
            {
                ["DJ1"] = new List<JObject>(),
                ["GL1"] = new List<JObject>(),
                ["VA1"] = new List<JObject>(),
                ["AR1"] = new List<JObject>(),
                ["AP1"] = new List<JObject>(),
            };

            /// <summary>The DJ2 journal pages posted: the header fields, with LINES and USR_LINK.</summary>
            public List<JObject> Pages { get; } = new List<JObject>();

            /// <summary>The contacts posted (new) or put (updated), as they arrived.</summary>
            public List<JObject> ContactsPosted { get; } = new List<JObject>();
        }

        public List<Company> Companies { get; } = new List<Company>();

        private static readonly Dictionary<string, (string Table, string Key)> Objects = new Dictionary<string, (string, string)>
        {
            ["DJ1"] = ("DAILY", "DJ_CODE"),
            ["GL1"] = ("LEDGER", "ACCT_NR"),
            ["VA1"] = ("VAT", "VAT_CODE"),
            ["AR1"] = ("CONTACT", "SUB_NR"),
            ["AP1"] = ("CONTACT", "SUB_NR"),
        };

        protected override Reply Handle(Request request)
        {
            if (request.Path == "/token")
                return Token(request);
            if (!SignedIn(request))
                return new Reply(401, "text/plain", "Unauthorized");
            if (request.Path == "/companies/")
                return Json(200, Companies.Select(c => new { c.Id, c.Code, c.Description }));
            Company company = Companies.FirstOrDefault(c => c.Id == request.Headers["x-company"]);
            if (request.Path != "/accountviewdata" || company == null)
                return new Reply(404, "text/plain", "Onbekende onderneming of adres");

            if (request.Method == "GET")
            {
                string businessObject = request.Query["BusinessObject"];
                if (!Objects.ContainsKey(businessObject))
                    return new Reply(400, "text/plain", "Onbekend object " + businessObject);
                string field = request.Query["FilterControlSource1"];
                string value = request.Query["FilterValue1"]?.TrimEnd();
                IEnumerable<JObject> matches = company.Held[businessObject]
                    .Where(r => field == null || ((string)r[field])?.TrimEnd() == value);
                return Json(200, new JObject { [Objects[businessObject].Table] = new JArray(matches) });
            }

            JObject body = JObject.Parse(request.Body);
            string target = (string)body["BusinessObject"];
            JObject header = Rows(body["Table"]["Definition"], body["TableData"]["Data"]).Single();
            if (target == "AR1" || target == "AP1")
            {
                List<JObject> contacts = company.Held[target];
                JObject held = contacts.FirstOrDefault(c => (string)c["SUB_NR"] == (string)header["SUB_NR"]);
                if (request.Method == "PUT" && held == null)
                    return new Reply(400, "text/plain", "Relatie " + header["SUB_NR"] + " bestaat niet");
                if (request.Method == "POST" && held != null)
                    return new Reply(400, "text/plain", "Relatie " + header["SUB_NR"] + " bestaat al");
                if (held == null)
                    contacts.Add(held = new JObject { ["DEB_SHOW"] = target == "AR1", ["CRED_SHOW"] = target == "AP1" });
                held.Merge(header);
                company.ContactsPosted.Add(header);
                return Json(200, new { });
            }
            if (target != "DJ2" || request.Method != "POST")
                return new Reply(400, "text/plain", "Onbekend object " + target);

            JArray details = (JArray)body["TableData"]["DetailData"];
            JArray definitions = (JArray)body["Table"]["DetailDefinitions"];
            header["BookDate"] = body["BookDate"];
            header["LINES"] = new JArray(Rows(definitions[0], details[0]));
            if (details.Count > 1)
                header["USR_LINK"] = new JArray(Rows(definitions[1], details[1]));
            string error = Unknown(company, "DJ1", (string)header["DJ_CODE"], "Dagboek")
                ?? header["LINES"].Select(l => Unknown(company, "GL1", (string)l["ACCT_NR"], "Grootboekrekening")
                    ?? (string.IsNullOrEmpty((string)l["VAT_CODE"]) ? null : Unknown(company, "VA1", (string)l["VAT_CODE"], "Btw-code"))).FirstOrDefault(e => e != null);
            if (error != null)
                return new Reply(400, "text/plain", error);
            company.Pages.Add(header);
            return Json(200, new { });
        }

        private static string Unknown(Company company, string businessObject, string code, string what)
            => company.Held[businessObject].Any(r => ((string)r[Objects[businessObject].Key])?.TrimEnd() == code?.TrimEnd()) ? null : what + " " + code + " bestaat niet";

        /// <summary>
        /// The rows of a table as records: each value under the name of the field at its place.
        /// </summary>
        private static IEnumerable<JObject> Rows(JToken definition, JToken table)
        {
            string[] fields = definition["Fields"].Select(f => (string)f["Name"]).ToArray();
            return table["Rows"].Select(row => new JObject(fields.Zip(row["Values"], (name, value) => new JProperty(name, value))));
        }
    }
}
