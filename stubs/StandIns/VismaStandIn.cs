// Stand-in for the Visma eAccounting REST API (v2) and its identity server, as
// VismaAccountviewWebservice calls them. The caller fills accounts, VAT codes, terms of payment,
// customers and suppliers; the stand-in answers $filter lookups from them, checks and stores
// posted vouchers and invoices, and records what arrived.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class VismaStandIn : StandIn
    {
        public VismaStandIn(int port) : base(port)
        {
        }

        /// <summary>Per resource (accounts, vatcodes, termsofpayments, customers, suppliers): the records held.</summary>
        public Dictionary<string, List<JObject>> Held { get; } = new Dictionary<string, List<JObject>>
        {
            ["accounts"] = new List<JObject>(),
            ["vatcodes"] = new List<JObject>(),
            ["termsofpayments"] = new List<JObject>(),
            ["customers"] = new List<JObject>(),
            ["suppliers"] = new List<JObject>(),
        };

        /// <summary>Per resource path: what was posted, each with its new Id.</summary>
        public Dictionary<string, List<JObject>> Posted { get; } = new Dictionary<string, List<JObject>>();

        public List<JObject> PostedTo(string path) => Posted.TryGetValue(path, out var list) ? list : new List<JObject>();

        private static Reply Error(int status, string code, string message) => Json(status, new { ErrorCode = code, DeveloperErrorMessage = message });

        protected override Reply Handle(Request request)
        {
            if (request.Path == "/connect/token")
                return Token(request);
            if (request.Path == "/connect/revocation")
                return Json(200, new { });
            if (!SignedIn(request))
                return Error(401, "Unauthorized", "Geen geldig toegangstoken");
            string resource = request.Path.Substring("/v2/".Length);

            if (request.Method == "GET")
            {
                Match filter = Regex.Match(request.Query["$filter"] ?? string.Empty, @"^(\w+) eq (?:'(.*)'|(\S+))$");
                if (!Held.ContainsKey(resource) || !filter.Success)
                    return Error(400, "InvalidFilter", "Ongeldige vraag " + request.Path);
                string value = filter.Groups[2].Success ? filter.Groups[2].Value.Replace("''", "'") : filter.Groups[3].Value;
                return Json(200, new JObject { ["Data"] = new JArray(Held[resource].Where(r => (string)r[filter.Groups[1].Value] == value)) });
            }

            JObject body = JObject.Parse(request.Body);
            string error = Check(resource, body);
            if (error != null)
                return Error(400, "ValidationError", error);
            body["Id"] = Guid.NewGuid();
            if (Held.ContainsKey(resource))
                Held[resource].Add(body);
            if (!Posted.ContainsKey(resource))
                Posted[resource] = new List<JObject>();
            Posted[resource].Add(body);
            return Json(201, body);
        }

        /// <summary>
        /// The reason a posted item is refused, or null: its customer or supplier, accounts and
        /// VAT codes must be held.
        /// </summary>
        private string Check(string resource, JObject body)
        {
            bool sales = resource == "customerledgeritems/customerledgeritemswithvoucher";
            if (!sales && resource != "supplierinvoices")
                return resource == "customers" || resource == "suppliers" ? null : "Onbekend adres " + resource;
            string relation = sales ? "CustomerId" : "SupplierId";
            if (!Held[sales ? "customers" : "suppliers"].Any(r => (string)r["Id"] == (string)body[relation]))
                return relation + " " + body[relation] + " bestaat niet";
            foreach (JToken line in sales ? body["Voucher"]["Rows"] : body["Rows"])
            {
                if (!Held["accounts"].Any(a => (string)a["Number"] == (string)line["AccountNumber"]))
                    return "Rekening " + line["AccountNumber"] + " bestaat niet";
                if ((string)line["VatCodeId"] != null && !Held["vatcodes"].Any(v => (string)v["Id"] == (string)line["VatCodeId"]))
                    return "Btw-code " + line["VatCodeId"] + " bestaat niet";
            }
            return null;
        }
    }
}
