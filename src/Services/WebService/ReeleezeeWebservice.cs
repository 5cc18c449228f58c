/*
 * Sends each booking to a SOAP import service as XML documents. DoBookingService goes through
 * AddBookingAsync, which picks the sales or the purchase path from the inherited BookingType. Each
 * path first imports the relation, as a customer or a vendor, with RecoveryHandling Reactivate.
 * Only when that import reports success does it import the invoice, with Reject. GenerateImport
 * wraps every payload in a Reeleezee/Import envelope, and ImportAtWebservice posts it through the
 * single SOAP client with the configured credentials, then reads the Succeeded flag and the
 * MaxMessage text from the reply. The invoice builders read the BookDate field, so SetBookDate has
 * to run before a booking for a book date to be written.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.ReeleezeeWebserviceReference;
using AccountancyBookingLibrary.Services.Configuration;
using AccountancyBookingLibrary.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace AccountancyBookingLibrary.Services.WebService {
    /// <summary>
    /// Plugs into BookingService through DoBookingService and ValidateConfigSettings. Through
    /// SetBookDate it also takes the book date that is stamped on every invoice it builds.
    /// </summary>
    class ReeleezeeWebservice : BookingService, IWebService, IHasBookDate
    {
        /// <summary>
        /// Supplies UserName and Password to every import call. ValidateConfigSettings checks only
        /// that both are filled.
        /// </summary>
        private readonly ReeleezeeWebServiceConfig Config;
        /// <summary>
        /// Stays null until SetBookDate is called. While it is null, the BookDate element of an
        /// invoice is written empty, because string.Format renders a null argument as an empty
        /// string.
        /// </summary>
        private DateTime? BookDate;
        private readonly TaxonomyWebServiceSoapClient ReeleezeeSoapClient;

        /// <summary>
        /// Copies the outcome into a new Result that starts valid. Errors from AddBookingAsync are
        /// appended only when it reports invalid, so a successful booking returns an empty error
        /// list.
        /// </summary>
        protected override async Task<Result> DoBookingService(Booking booking)
        {
            Result bookingResult = new Result();
            bookingResult.Valid = true;

            Result resultBooking = await AddBookingAsync(booking);
            if (!resultBooking.Valid)
            {
                bookingResult.Valid = false;
                bookingResult.Errors.AddRange(resultBooking.Errors);
            }

            return bookingResult;
        }

        public ReeleezeeWebservice(ReeleezeeWebServiceConfig config)
        {
            // Identifies this service by its SoftwareService value, as set on the inherited Name.
            Name = SoftwareService.Reeleezee_webservice;
            Config = config;
            // An https endpoint uses transport security, a plain http one (a local stand-in) none.
            // The client is created once and shared by every import this service makes.
            string url = System.Configuration.ConfigurationManager.AppSettings["ReeleezeeUrl"] ?? "https://portal.reeleezee.nl/ezVersionService/externalServices/TaxonomyService/TaxonomyWebService.asmx";
            System.ServiceModel.Channels.Binding binding = url.StartsWith("https") ? new BasicHttpsBinding(BasicHttpsSecurityMode.Transport) : new BasicHttpBinding(BasicHttpSecurityMode.None);
            EndpointAddress endpoint = new EndpointAddress(url);
            ReeleezeeSoapClient = new TaxonomyWebServiceSoapClient(binding, endpoint);

            Validation.EnableBtwCode();
        }

        /// <summary>
        /// Checks only that both credentials are present and makes no call to the service. Wrong
        /// but non-empty credentials pass here and fail later at import time. The result is
        /// returned as an already completed task.
        /// </summary>
        public override Task<Result> ValidateConfigSettings()
        {
            Result result = new Result();
            result.Valid = true;

            //If username or password is empty or null then the configfile has not been set with this administration
            if (string.IsNullOrEmpty(Config.UserName) || string.IsNullOrEmpty(Config.Password))
            {
                result.Valid = false;
                // User-facing error text, kept in the language of the other messages.
                result.Errors.Add("Geen geldige inlog ingesteld bij de administratie");
            }

            return Task.FromResult(result);
        }

        private async Task<Result> AddBookingAsync(Booking booking) {
            Result response = new Result();
            // BookingType comes from the base class. Any value other than Sales or Purchase
            // matches no case: no import is made, and the freshly created Result is returned as it
            // is.
            switch (BookingType) {
                case BookingType.Sales:
                    response = await DoSalesBooking(booking);
                    break;

                case BookingType.Purchase:
                    response = await DoPurchaseBooking(booking);
                    break;
            }
            return response;
        }

        private async Task<Result> DoSalesBooking(Booking b) {
            Result response = new Result();

            //Eerst klant aanmaken indien nodig
            XDocument customerImport = GenerateImport(GenerateCustomer(b.Relation), "Reactivate");
            response = await this.ImportAtWebservice(customerImport);

            // When the customer import fails, no invoice is sent, and the customer's error Result
            // is what the caller gets.
            if (response.Valid) {
                XDocument saleImport = GenerateImport(GenerateSalesinvoice(b), "Reject");
                response = await this.ImportAtWebservice(saleImport);
            }
            return response;
        }

        private async Task<Result> DoPurchaseBooking(Booking b) {
            Result response = new Result();

            //Eerst Vendor aanmaken indien nodig
            XDocument vendorImport = GenerateImport(GenerateVendor(b.Relation), "Reactivate");
            response = await this.ImportAtWebservice(vendorImport);

            if (response.Valid) {
                // As for sales, the invoice is sent only when the vendor import succeeded;
                // otherwise the vendor error is returned.
                XDocument purchaseImport = GenerateImport(GeneratePurchaseinvoice(b), "Reject");
                response = await this.ImportAtWebservice(purchaseImport);
            }

            return response;
        }

        private async Task<Result> ImportAtWebservice(XDocument import) {
            Result response = new Result();
            response.Valid = true;

            // Converts the LINQ to XML tree into an XmlDocument so that its OuterXml string can be
            // encoded for the call.
            XmlDocument importDocument = import.ToXmlDocument();

            // The import XML is sent as UTF-8 bytes, the encoding its declaration names, together
            // with the configured credentials. The final argument is passed as false.
            var resultImport = await ReeleezeeSoapClient.ImportAsync(Config.UserName, Config.Password, Encoding.UTF8.GetBytes(importDocument.OuterXml), false);

            XmlDocument resultdoc = new XmlDocument();
            // The reply arrives as bytes. It is loaded into an XmlDocument and then parsed again
            // into an XElement so that it can be searched with LINQ.
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(resultImport.ImportResult)) {
                resultdoc.Load(ms);
                var Processed = XElement.Parse(resultdoc.OuterXml);
                // Looks for ImportResult in the same namespace that GenerateImport declares on the
                // root. Only the exact text "false" marks a failure; any other value of Succeeded
                // leaves the result valid.
                string succes = Processed.Descendants().Where(t => t.Name == "{https://portal.reeleezee.nl/taxonomy/1.27}ImportResult").Attributes("Succeeded").FirstOrDefault().Value;
                if (succes == "false") {
                    response.Valid = false;
                    // Only the first MaxMessage under ImportResult is taken, so a failed import
                    // adds exactly one error string.
                    var error = Processed.Descendants().Where(t => t.Name == "{https://portal.reeleezee.nl/taxonomy/1.27}ImportResult").Descendants().Where(t => t.Name == "{https://portal.reeleezee.nl/taxonomy/1.27}MaxMessage").FirstOrDefault();
                    response.Errors.Add(error.Value);
                }

            }
            return response;
        }


        /// <summary>
        /// Builds the full request: an XML declaration naming UTF-8, a Reeleezee root carrying the
        /// namespace as an xmlns attribute, and one Import element. Import holds the four option
        /// attributes and the payload list. The default for recoveryHandling is Reject; the
        /// relation imports pass Reactivate.
        /// </summary>
        private static XDocument GenerateImport(XElement toImport, String recoveryHandling = "Reject") {
            XDocument import = new XDocument();
            import.Declaration = new XDeclaration("1.0", "utf-8", null);
            XElement root = new XElement("Reeleezee");
            root.Add(new XAttribute("xmlns", "https://portal.reeleezee.nl/taxonomy/1.27"));

            XElement importElement = new XElement("Import");
            // Of the three Auto options, only AutoTruncateEnabled is set to true.
            importElement.Add(new XAttribute("AutoIgnoreEnabled", "false"));
            importElement.Add(new XAttribute("AutoTrimEnabled", "false"));
            importElement.Add(new XAttribute("AutoTruncateEnabled", "true"));
            importElement.Add(new XAttribute("RecoveryHandling", recoveryHandling));
            importElement.Add(toImport);

            root.Add(importElement);

            import.Add(root);

            return import;
        }

        /// <summary>
        /// Every optional field is sent as an empty element marked xsi:nil="true", and the xsi
        /// namespace is declared on that element. The same xns and xnil objects can be reused on
        /// many elements because LINQ to XML copies an attribute that already has a parent.
        /// </summary>
        private XElement GenerateSalesinvoice(Booking booking) {
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            XAttribute xns = new XAttribute(XNamespace.Xmlns + "xsi", xsi);
            XAttribute xnil = new XAttribute(xsi + "nil", true);

            XElement SalesInvoiceList = new XElement("SalesInvoiceList");

            XElement SalesInvoice = new XElement("SalesInvoice");
            // Sales invoices use ReferenceNumber; the purchase builder writes the same invoice
            // number into Reference.
            SalesInvoice.Add(new XElement("ReferenceNumber", booking.InvoiceNumber));
            SalesInvoice.Add(new XElement("ContactPerson", xns, xnil));
            // Points to the customer by the same relation Code that GenerateCustomer puts in the
            // customer's ID attribute.
            SalesInvoice.Add(new XElement("CustomerReference", new XAttribute("ID", booking.Relation.Code)));
            SalesInvoice.Add(new XElement("RecipientAddress", xns, xnil));
            SalesInvoice.Add(new XElement("LanguageCode", xns, xnil));
            // The dates are written with a four-digit year, a two-digit month and a two-digit day,
            // joined by hyphens.
            SalesInvoice.Add(new XElement("DocumentDate", string.Format("{0:yyyy-MM-dd}", booking.InvoiceDate)));
            SalesInvoice.Add(new XElement("BookDate", string.Format("{0:yyyy-MM-dd}", BookDate)));
            SalesInvoice.Add(new XElement("IsVatIncludedInPrice", "false"));
            SalesInvoice.Add(new XElement("Status", "open"));
            SalesInvoice.Add(new XElement("Header", xns, xnil));
            SalesInvoice.Add(new XElement("Footer", xns, xnil));
            SalesInvoice.Add(new XElement("BottomText", xns, xnil));
            SalesInvoice.Add(new XElement("PaymentReference", xns, xnil));
            SalesInvoice.Add(new XElement("Discount", xns, xnil));
            SalesInvoice.Add(new XElement("DocumentOrigin", "receipt"));

            XElement LineList = new XElement("LineList");
            // Writes one Line per BookingRule, each dated with the booking's TransactionDate
            // rather than its InvoiceDate. A booking without rules produces an empty LineList.
            foreach (BookingRule rule in booking.BookingRules) {
                XElement Line = new XElement("Line");
                Line.Add(new XElement("Date", string.Format("{0:yyyy-MM-dd}", booking.TransactionDate)));
                Line.Add(new XElement("Description", xns, xnil));
                // The price is the amount excluding VAT, which matches IsVatIncludedInPrice false.
                // For sales lines the VAT is given only as a code.
                Line.Add(new XElement("Price", rule.PriceExclusive));
                Line.Add(new XElement("VatCode", rule.Btw.Code));
                Line.Add(new XElement("Discount", xns, xnil));
                // The ledger goes into the Number attribute of AccountReference.
                Line.Add(new XElement("AccountReference", new XAttribute("Number", rule.Ledger)));
                Line.Add(new XElement("EmployeeReference", xns, xnil));
                Line.Add(new XElement("DepartmentReference", xns, xnil));
                Line.Add(new XElement("ProjectReference", xns, xnil));
                LineList.Add(Line);

            }
            SalesInvoice.Add(LineList);

            SalesInvoiceList.Add(SalesInvoice);

            return SalesInvoiceList;
        }

        /// <summary>
        /// Each relation field is passed through ConvertToXelement, and any field whose result is
        /// null is dropped. The customer therefore lists only the values that produced an element.
        /// Code appears twice, as the ID attribute and as a Code child.
        /// </summary>
        private static XElement GenerateCustomer(Relation relation) {
            XElement CustomerList = new XElement("CustomerList");


            XElement Customer = new XElement("Customer", new XAttribute("ID", relation.Code));

            List<XElement> Companydata = new List<XElement>();
            Companydata.Add(relation.Name.ConvertToXelement("FullName"));
            Companydata.Add(relation.SearchCode.ConvertToXelement("SearchName"));
            Companydata.Add(relation.Code.ConvertToXelement("Code"));
            Companydata.Add(relation.Telephone.ConvertToXelement("PhoneNumber"));
            Companydata.Add(relation.Fax.ConvertToXelement("FaxNumber"));
            Companydata.Add(relation.Kvk.ConvertToXelement("ChamberOfCommerceNumber"));
            foreach (var company in Companydata) {
                if (company != null) {
                    Customer.Add(company);
                }
            }

            XElement Address = new XElement("Address", new XAttribute("Type", "Office"));
            List<XElement> Addressdata = new List<XElement>();
            Addressdata.Add(relation.Street.ConvertToXelement("Street"));
            Addressdata.Add(relation.HouseNumber.ConvertToXelement("Number"));
            Addressdata.Add(relation.ZipCode.ConvertToXelement("Zipcode"));
            Addressdata.Add(relation.City.ConvertToXelement("City"));
            Addressdata.Add(relation.Country.ConvertToXelement("CountryCode"));
            foreach (var address in Addressdata) {
                if (address != null) {
                    Address.Add(address);
                }
            }


            // The AddressList is added only when at least one address field survived. A relation
            // without address data is sent with no AddressList at all.
            if (Address.HasElements) {
                XElement AddressList = new XElement("AddressList");
                AddressList.Add(Address);
                Customer.Add(AddressList);
            }
            CustomerList.Add(Customer);

            return CustomerList;
        }

        /// <summary>
        /// Mirrors the sales builder with fewer nil fields. Its lines carry a VAT amount instead of
        /// a VAT code.
        /// </summary>
        private XElement GeneratePurchaseinvoice(Booking booking) {
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            XAttribute xns = new XAttribute(XNamespace.Xmlns + "xsi", xsi);
            XAttribute xnil = new XAttribute(xsi + "nil", true);

            XElement PurchaseInvoiceList = new XElement("PurchaseInvoiceList");

            XElement PurchaseInvoice = new XElement("PurchaseInvoice");
            PurchaseInvoice.Add(new XElement("Reference", booking.InvoiceNumber));
            PurchaseInvoice.Add(new XElement("ContactPerson", xns, xnil));
            PurchaseInvoice.Add(new XElement("VendorReference", new XAttribute("ID", booking.Relation.Code)));
            PurchaseInvoice.Add(new XElement("DocumentDate", string.Format("{0:yyyy-MM-dd}", booking.InvoiceDate)));
            PurchaseInvoice.Add(new XElement("BookDate", string.Format("{0:yyyy-MM-dd}", BookDate)));
            PurchaseInvoice.Add(new XElement("IsVatIncludedInPrice", "false"));
            PurchaseInvoice.Add(new XElement("Status", "open"));
            PurchaseInvoice.Add(new XElement("PaymentReference", xns, xnil));

            XElement LineList = new XElement("LineList");
            foreach (BookingRule rule in booking.BookingRules) {
                XElement Line = new XElement("Line");
                Line.Add(new XElement("Date", string.Format("{0:yyyy-MM-dd}", booking.TransactionDate)));
                Line.Add(new XElement("Description", xns, xnil));
                Line.Add(new XElement("Price", rule.PriceExclusive)); //Exclusief BTW
                // Sends the VAT as a money amount taken from rule.Btw.Price, next to the price
                // that excludes VAT.
                Line.Add(new XElement("VatAmount", rule.Btw.Price));
                Line.Add(new XElement("AccountReference", new XAttribute("Number", rule.Ledger)));
                Line.Add(new XElement("EmployeeReference", xns, xnil));
                Line.Add(new XElement("DepartmentReference", xns, xnil));
                Line.Add(new XElement("ProjectReference", xns, xnil));

                LineList.Add(Line);

            }
            PurchaseInvoice.Add(LineList);

            PurchaseInvoiceList.Add(PurchaseInvoice);

            return PurchaseInvoiceList;
        }

        /// <summary>
        /// Builds the same field set as GenerateCustomer, apart from ID, which becomes a child
        /// element filled from Code. Null results are dropped in the same way, and the AddressList
        /// again appears only when an address field is present.
        /// </summary>
        private static XElement GenerateVendor(Relation relation) {
            XElement VendorList = new XElement("VendorList");


            XElement Vendor = new XElement("Vendor");
            

            List<XElement> Companydata = new List<XElement>();
            Companydata.Add(relation.Code.ConvertToXelement("ID"));
            Companydata.Add(relation.Name.ConvertToXelement("FullName"));
            Companydata.Add(relation.Code.ConvertToXelement("Code"));
            Companydata.Add(relation.SearchCode.ConvertToXelement("SearchName"));
            Companydata.Add(relation.Telephone.ConvertToXelement("PhoneNumber"));
            Companydata.Add(relation.Fax.ConvertToXelement("FaxNumber"));
            Companydata.Add(relation.Kvk.ConvertToXelement("ChamberOfCommerceNumber"));
            foreach (var company in Companydata) {
                if (company != null) {
                    Vendor.Add(company);
                }
            }

            XElement Address = new XElement("Address", new XAttribute("Type", "Office"));
            List<XElement> Addressdata = new List<XElement>();
            Addressdata.Add(relation.Street.ConvertToXelement("Street"));
            Addressdata.Add(relation.HouseNumber.ConvertToXelement("Number"));
            Addressdata.Add(relation.ZipCode.ConvertToXelement("Zipcode"));
            Addressdata.Add(relation.City.ConvertToXelement("City"));
            Addressdata.Add(relation.Country.ConvertToXelement("CountryCode"));
            foreach (var address in Addressdata) {
                if (address != null) {
                    Address.Add(address);
                }
            }


            if (Address.HasElements) {
                XElement AddressList = new XElement("AddressList");
                AddressList.Add(Address);
                Vendor.Add(AddressList);
            }
            VendorList.Add(Vendor);

            return VendorList;
        }

        /// <summary>
        /// Stores the date until it is changed, and every invoice built afterwards uses it. Passing
        /// null makes later invoices carry an empty BookDate.
        /// </summary>
        public void SetBookDate(DateTime? bookDate) {
            this.BookDate = bookDate;
        }

    }
}
