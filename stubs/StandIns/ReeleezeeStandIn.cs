// Stand-in for the Reeleezee taxonomy SOAP service (TaxonomyWebService.asmx), as
// ReeleezeeWebservice calls it: Import of a taxonomy XML document. The caller fills the users;
// per user the stand-in keeps the customers and vendors imported (a relation needs a FullName)
// and checks and keeps the invoices imported.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace StandIns
{
    public class ReeleezeeStandIn : StandIn
    {
        private const string Namespace = "http://reeleezee.com/webservices/";

        public ReeleezeeStandIn(int port) : base(port)
        {
        }

        public class User
        {
            public string Password { get; set; }
            public Dictionary<string, XElement> Customers { get; } = new Dictionary<string, XElement>();
            public Dictionary<string, XElement> Vendors { get; } = new Dictionary<string, XElement>();
            public List<XElement> SalesInvoices { get; } = new List<XElement>();
            public List<XElement> PurchaseInvoices { get; } = new List<XElement>();
        }

        public Dictionary<string, User> Users { get; } = new Dictionary<string, User>();

        protected override Reply Handle(Request request)
        {
            XElement operation = SoapOperation(request);
            string Part(string part) => (string)operation.Element(XName.Get(part, Namespace));
            string error;
            if (operation.Name.LocalName != "Import")
                error = "Onbekende operatie " + operation.Name.LocalName;
            else if (!Users.TryGetValue(Part("userName") ?? string.Empty, out User user) || user.Password != Part("password"))
                error = "Gebruikersnaam of wachtwoord onjuist";
            else
                error = Import(user, Encoding.UTF8.GetString(Convert.FromBase64String(Part("xmlDocument") ?? string.Empty)));

            string result = "<Reeleezee xmlns=\"https://portal.reeleezee.nl/taxonomy/1.27\"><ImportResult Succeeded=\"" + (error == null ? "true" : "false") + "\">"
                + (error == null ? string.Empty : "<MaxMessage>" + SecurityElement.Escape(error) + "</MaxMessage>") + "</ImportResult></Reeleezee>";
            return Soap("<ImportResponse xmlns=\"" + Namespace + "\"><ImportResult>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(result)) + "</ImportResult></ImportResponse>");
        }

        private static IEnumerable<XElement> Named(XElement parent, string name) => parent.Elements().Where(e => e.Name.LocalName == name);

        /// <summary>
        /// Takes the lists of one taxonomy document, or gives the reason it is refused.
        /// </summary>
        private static string Import(User user, string document)
        {
            XElement import;
            try { import = Named(XDocument.Parse(document).Root, "Import").SingleOrDefault(); }
            catch (XmlException e) { return "Geen geldig XML-document: " + e.Message; }
            if (import == null || !import.Elements().Any())
                return "Geen taxonomy-importdocument";

            foreach (XElement list in import.Elements())
            {
                foreach (XElement item in list.Elements())
                {
                    if ((item.Name.LocalName == "Customer" || item.Name.LocalName == "Vendor") && !item.Descendants().Any(e => e.Name.LocalName == "FullName"))
                        return "Relatie zonder naam";
                    switch (list.Name.LocalName + "/" + item.Name.LocalName)
                    {
                        case "CustomerList/Customer":
                            string customer = (string)item.Attribute("ID");
                            if (!user.Customers.ContainsKey(customer))
                                user.Customers[customer] = item;
                            break;
                        case "VendorList/Vendor":
                            string vendor = (string)Named(item, "ID").FirstOrDefault();
                            if (!user.Vendors.ContainsKey(vendor ?? string.Empty))
                                user.Vendors[vendor] = item;
                            break;
                        case "SalesInvoiceList/SalesInvoice":
                            string customerReference = (string)Named(item, "CustomerReference").FirstOrDefault()?.Attribute("ID");
                            if (!user.Customers.ContainsKey(customerReference ?? string.Empty))
                                return "Klant " + customerReference + " bestaat niet";
                            user.SalesInvoices.Add(item);
                            break;
                        case "PurchaseInvoiceList/PurchaseInvoice":
                            string vendorReference = (string)Named(item, "VendorReference").FirstOrDefault()?.Attribute("ID");
                            if (!user.Vendors.ContainsKey(vendorReference ?? string.Empty))
                                return "Leverancier " + vendorReference + " bestaat niet";
                            user.PurchaseInvoices.Add(item);
                            break;
                        default:
                            return "Onbekend onderdeel " + list.Name.LocalName + "/" + item.Name.LocalName;
                    }
                }
            }
            return null;
        }
    }
}
