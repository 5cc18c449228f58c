// Stand-in for the Cash SOAP service (https://www.cashweb.nl/?api/3.0), as CashWebservice calls
// it: Authenticate, ListAdministrations, Export and Import. The caller fills the account and, per
// administration, the ledgers, journals and relations; imports are checked against them and
// recorded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace StandIns
{
    public class CashStandIn : StandIn
    {
        private const string Prefix = "Content-type: text/xml <?xml version=\"1.0\" encoding=\"UTF-8\"?>";
        private int transactions;

        public CashStandIn(int port) : base(port)
        {
        }

        public string RelationNumber { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }

        public class Administration
        {
            public List<string> Ledgers { get; } = new List<string>();
            public List<string> Journals { get; } = new List<string>();
            public List<string> Relations { get; } = new List<string>();

            /// <summary>The import documents taken (R101 relations and R301 bookings), in order.</summary>
            public List<XElement> Imported { get; } = new List<XElement>();
        }

        public Dictionary<string, Administration> Administrations { get; } = new Dictionary<string, Administration>();

        protected override Reply Handle(Request request)
        {
            XElement operation = SoapOperation(request);
            string Part(string part) => (string)operation.Elements().FirstOrDefault(e => e.Name.LocalName == part);
            bool signedIn = AccessTokens.Contains(Part("token") ?? string.Empty)
                || (Part("relatie") == RelationNumber && Part("email") == Email && Part("pass") == Password);
            string name = operation.Name.LocalName;
            if (!signedIn)
                return Answer(name, 0, string.Empty);

            if (name == "Authenticate")
            {
                string token = Guid.NewGuid().ToString("N");
                AccessTokens.Add(token);
                return Answer(name, 1, "<token>" + token + "</token>");
            }
            if (name == "ListAdministrations")
            {
                string list = Prefix + "<ADMINISTRATIONS>" + string.Concat(Administrations.Keys.Select(k => "<ADMINISTRATION><Code>" + SecurityElement.Escape(k) + "</Code></ADMINISTRATION>")) + "</ADMINISTRATIONS>";
                return Answer(name, 1, "<administrationList>" + SecurityElement.Escape(list) + "</administrationList>");
            }

            XElement administrationPart = operation.Elements().First(e => e.Name.LocalName == "administration");
            string code = (string)administrationPart.Elements().FirstOrDefault(e => e.Name.LocalName == "admCode");
            if (!Administrations.TryGetValue(code ?? string.Empty, out Administration administration))
                return Answer(name, 3, string.Empty);

            if (name == "Export")
            {
                string[] export = (Part("exportData") ?? string.Empty).Split('|');
                IEnumerable<string> records =
                    export[0] == "0201" ? administration.Ledgers.Select(l => "<F0201>" + SecurityElement.Escape(l) + "</F0201>") :
                    export[0] == "0901" ? administration.Journals.Select(j => "<F0901>" + SecurityElement.Escape(j) + "</F0901>") :
                    export[0] == "0101" ? administration.Relations.Where(r => export.Length > 1 && r == export[1]).Select(r => "<R101><F0101>" + SecurityElement.Escape(r) + "</F0101></R101>") :
                    null;
                if (records == null)
                    return Answer(name, 4, string.Empty);
                string result = Convert.ToBase64String(Encoding.UTF8.GetBytes(Prefix + "<CASH>" + string.Concat(records) + "</CASH>"));
                return Answer(name, 1, "<exportResult>" + result + "</exportResult>");
            }
            if (name == "Import")
            {
                string error = Import(administration, Encoding.UTF8.GetString(Convert.FromBase64String(Part("importData") ?? string.Empty)));
                string err = error == null ? string.Empty : Convert.ToBase64String(Encoding.UTF8.GetBytes(error));
                string now = DateTime.Now.ToString("s");
                return Answer(name, 1, "<transaction xmlns:a=\"https://www.cashweb.nl/?api/3.0\"><a:id>" + ++transactions + "</a:id><a:status>" + (error == null ? 1 : 2) + "</a:status>"
                    + "<a:creation>" + now + "</a:creation><a:lastUpdate>" + now + "</a:lastUpdate>"
                    + "<a:administration><a:admCode>" + SecurityElement.Escape(code) + "</a:admCode><a:admMap></a:admMap></a:administration>"
                    + "<a:initiator></a:initiator><a:err>" + err + "</a:err></transaction>");
            }
            return Answer(name, 4, string.Empty);
        }

        private static Reply Answer(string operation, int code, string parts)
            => Soap("<soap:" + operation + "Response><response xmlns:a=\"https://www.cashweb.nl/?api/3.0\"><a:code>" + code + "</a:code></response>" + parts + "</soap:" + operation + "Response>");

        /// <summary>
        /// Takes an import document, or gives the reason it is refused: a relation (R101) is
        /// stored; a booking (R301) needs its relation, journal and ledgers held.
        /// </summary>
        private static string Import(Administration administration, string data)
        {
            XElement cash;
            try { cash = XDocument.Parse(data).Root; }
            catch (XmlException e) { return "Importbestand is geen geldige XML: " + e.Message; }

            foreach (XElement relation in cash.Elements("R101"))
                administration.Relations.Add((string)relation.Element("F0101"));
            XElement[] records = cash.Elements("R301").ToArray();
            if (records.Length > 0)
            {
                string relation = (string)records[0].Element("F101");
                if (!administration.Relations.Contains(relation))
                    return "Relatie " + relation + " bestaat niet";
                foreach (XElement record in records)
                {
                    string journal = (string)record.Element("F901");
                    string ledger = (string)record.Element("F201");
                    if (!administration.Journals.Contains(journal))
                        return "Dagboek " + journal + " bestaat niet";
                    if (record.Element("F305") == null && !administration.Ledgers.Contains(ledger))
                        return "Grootboek " + ledger + " bestaat niet";
                }
            }
            administration.Imported.Add(cash);
            return null;
        }
    }
}
