// Stand-in for the iMUIS SOAP service (ws1.asmx), as MuisWebservice calls it. The caller fills
// environments (Omgevingscode) with the stamtabellen the service reads (DEB and CRE relations, GRB
// ledgers, DAGBOEK journals); the stand-in issues sessions, answers lookups from the tables,
// stores new relations and checks and records journal posts.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace StandIns
{
    public class MuisStandIn : StandIn
    {
        private const string Namespace = "https://cloudswitch.imuisonline.com/";

        public MuisStandIn(int port) : base(port)
        {
        }

        public class Environment
        {
            /// <summary>Per stamtabel (DEB, CRE, GRB, DAGBOEK): the records, field name to value.</summary>
            public Dictionary<string, List<Dictionary<string, string>>> Tables { get; } = new Dictionary<string, List<Dictionary<string, string>>>
            {
                ["DEB"] = new List<Dictionary<string, string>>(),
                ["CRE"] = new List<Dictionary<string, string>>(),
                ["GRB"] = new List<Dictionary<string, string>>(),
                ["DAGBOEK"] = new List<Dictionary<string, string>>(),
            };

            /// <summary>The journal posts taken (BOE rows).</summary>
            public List<Dictionary<string, string>> Journaalposten { get; } = new List<Dictionary<string, string>>();

            public void Add(string table, string nr) => Tables[table].Add(new Dictionary<string, string> { ["NR"] = nr });
        }

        public Dictionary<string, Environment> Environments { get; } = new Dictionary<string, Environment>();

        /// <summary>Open sessions: session id to Omgevingscode.</summary>
        public Dictionary<string, string> Sessions { get; } = new Dictionary<string, string>();

        public int KeepAlives { get; private set; }

        protected override Reply Handle(Request request)
        {
            XElement operation = SoapOperation(request);
            string Part(string part) => (string)operation.Element(XName.Get(part, Namespace));
            string name = operation.Name.LocalName;
            string omgeving = Part("Omgevingscode") ?? string.Empty;

            if (name == "Login")
            {
                if (!Environments.ContainsKey(omgeving))
                    return Answer(name, "<LoginResult>false</LoginResult>");
                string session = Guid.NewGuid().ToString("N");
                Sessions[session] = omgeving;
                return Answer(name, "<LoginResult>true</LoginResult><SessionId>" + session + "</SessionId>");
            }
            bool open = Sessions.TryGetValue(Part("SessionId") ?? string.Empty, out string sessionOmgeving) && sessionOmgeving == omgeving;
            if (!open)
                return Answer(name, "<" + name + "Result>false</" + name + "Result><Foutmelding>Ongeldige sessie</Foutmelding>");
            Environment environment = Environments[omgeving];

            switch (name)
            {
                // Sessions here never expire, so this only counts calls, while the iMUIS service
                // drops idle sessions unless KeepSession keeps them open.
                case "KeepSession":
                    KeepAlives++;
                    return Answer(name, "<KeepSessionResult>true</KeepSessionResult>");
                case "Logout":
                    Sessions.Remove(Part("SessionId"));
                    return Answer(name, "<LogoutResult>true</LogoutResult>");
                case "GetStamtabelRecords":
                    return Records(environment, Row(operation, "Selectie"));
                case "CreateStamTabelRecord":
                    string table = (string)Row(operation, "Stamtabel", "METADATA").Element("TABLE");
                    if (!environment.Tables.ContainsKey(table ?? string.Empty))
                        return Answer(name, "<CreateStamTabelRecordResult>false</CreateStamTabelRecordResult><Foutmelding>Onbekende stamtabel " + SecurityElement.Escape(table) + "</Foutmelding>");
                    environment.Tables[table].Add(Fields(Row(operation, "Stamtabel", "DATA")));
                    return Answer(name, "<CreateStamTabelRecordResult>true</CreateStamTabelRecordResult>");
                case "CreateJournaalpost":
                    Dictionary<string, string> boe = Fields(Row(operation, "Journaalpost", "BOE"));
                    string error = Unknown(environment, "DAGBOEK", boe["DAGB"], "Dagboek")
                        ?? Unknown(environment, "GRB", boe["TEGREK"], "Grootboek")
                        ?? (environment.Tables["DEB"].Concat(environment.Tables["CRE"]).Any(r => r["NR"] == boe["REK"]) ? null : "Relatie " + boe["REK"] + " niet gevonden");
                    if (error != null)
                        return Answer(name, "<CreateJournaalpostResult>false</CreateJournaalpostResult><Foutmelding>" + SecurityElement.Escape(error) + "</Foutmelding>");
                    environment.Journaalposten.Add(boe);
                    return Answer(name, "<CreateJournaalpostResult>true</CreateJournaalpostResult>");
                default:
                    return new Reply(500, "text/plain", "Onbekende operatie " + name);
            }
        }

        private static string Unknown(Environment environment, string table, string nr, string what)
            => environment.Tables[table].Any(r => r["NR"] == nr) ? null : what + " " + nr + " niet gevonden";

        private static Reply Answer(string operation, string parts)
            => Soap("<" + operation + "Response xmlns=\"" + Namespace + "\">" + parts + "</" + operation + "Response>");

        /// <summary>
        /// The first row of a table in a DataSet part (schema and diffgram), as an element.
        /// </summary>
        private static XElement Row(XElement operation, string part, string table = null)
            => operation.Element(XName.Get(part, Namespace)).Elements().First(e => e.Name.LocalName == "diffgram")
                .Elements().First().Elements().First(e => table == null || e.Name.LocalName == table);

        private static Dictionary<string, string> Fields(XElement row) => row.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);

        /// <summary>
        /// The records of a selection (TABLE, SELECTFIELDS, WHEREFIELDS, WHEREOPERATORS "=",
        /// WHEREVALUES, tab-separated; MAXRESULT 0 for all): a first table with RECORDCOUNT, then
        /// the records with the selected fields.
        /// </summary>
        private static Reply Records(Environment environment, XElement selection)
        {
            string Field(string field) => (string)selection.Element(field) ?? string.Empty;
            string table = Field("TABLE");
            if (!environment.Tables.ContainsKey(table))
                return Answer("GetStamtabelRecords", "<GetStamtabelRecordsResult>false</GetStamtabelRecordsResult><Foutmelding>Onbekende stamtabel " + SecurityElement.Escape(table) + "</Foutmelding>");
            string[] whereFields = Field("WHEREFIELDS").Split('\t'), operators = Field("WHEREOPERATORS").Split('\t'), values = Field("WHEREVALUES").Split('\t');
            if (operators.Any(o => o != "="))
                return Answer("GetStamtabelRecords", "<GetStamtabelRecordsResult>false</GetStamtabelRecordsResult><Foutmelding>Alleen = wordt ondersteund</Foutmelding>");
            var matches = environment.Tables[table].Where(r => whereFields.Select((f, i) => r.TryGetValue(f, out string v) && v == values[i]).All(m => m));
            if (int.TryParse(Field("MAXRESULT"), out int max) && max > 0)
                matches = matches.Take(max);

            var records = new DataSet("Records");
            DataTable count = records.Tables.Add("INFO");
            count.Columns.Add("RECORDCOUNT", typeof(int));
            DataTable rows = records.Tables.Add("RECORD");
            string[] selectFields = Field("SELECTFIELDS").Split('\t');
            foreach (string field in selectFields)
                rows.Columns.Add(field, typeof(string));
            foreach (var match in matches)
                rows.Rows.Add(selectFields.Select(f => match.TryGetValue(f, out string v) ? v : null).ToArray<object>());
            count.Rows.Add(rows.Rows.Count);

            var xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                writer.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
                writer.WriteStartElement("GetStamtabelRecordsResponse", Namespace);
                writer.WriteElementString("GetStamtabelRecordsResult", Namespace, "true");
                writer.WriteStartElement("Records", Namespace);
                records.WriteXmlSchema(writer);
                records.WriteXml(writer, XmlWriteMode.DiffGram);
                writer.WriteEndElement();
                writer.WriteElementString("Foutmelding", Namespace, string.Empty);
                writer.WriteEndDocument();
            }
            return Xml(200, xml.ToString());
        }
    }
}
