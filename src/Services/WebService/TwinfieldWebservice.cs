/*
 * Posts bookings to the Twinfield XML processing service, using OAuth for access. DoBookingService
 * runs three steps in order, and each runs only if the one before succeeded: AuthorizeRequest
 * refreshes the access token, Check looks up the booking's relation and creates it if the search
 * does not find exactly one match, and AddBookingAsync builds the transaction XML and submits it.
 * Each step returns a Result, and the errors of the first failing step are copied into the
 * outcome. Every successful refresh writes the new refresh token back into the held config and
 * raises OauthRefreshToken. SetPeriod and SetPeriodYear should be called before booking, because
 * both values go into the transaction header.
 */
using AccountancyBookingLibrary.Entities;
using System;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Services.Configuration;
using AccountancyBookingLibrary.Utilities;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.Services.WebService
{
    internal class TwinfieldWebservice : BookingService, IWebService, IHasPeriod, IHasPeriodYear, IOAuthService
    {
        /// <summary>
        /// The held config supplies the administration code for every request. AuthorizeRequest
        /// overwrites its OAuthConfig.RefreshToken after each successful refresh.
        /// </summary>
        readonly TwinfieldWebServiceConfig _config;
        /// <summary>
        /// Both period fields stay null until their setters are called. A null value is written as
        /// empty text in the header period, so a null year with period 3 gives "/3".
        /// </summary>
        int? _period;
        int? _periodYear;
        /// <summary>
        /// Only the constructor that takes a request sets this field; otherwise it stays null. It
        /// is passed to both the authorisation URL and the code exchange, so the OAuth sign-in flow
        /// needs that constructor.
        /// </summary>
        readonly string _redirectUrl;
        /// <summary>
        /// Each instance has its own client and token, so services for several administrations can
        /// be used side by side.
        /// </summary>
        readonly TwinfieldApi.TwinfieldApi _twinfieldApi;

        /// <summary>
        /// Raised after every successful token refresh, with this instance as the sender.
        /// </summary>
        public event EventHandler OauthRefreshToken;

        /// <summary>
        /// Constructor for booking. The token is seeded with only the stored refresh token, and an
        /// access token is obtained later by AuthorizeRequest before each request. It also enables
        /// the customer-card and journal-code validation in the base class and disables the
        /// VAT-card check; the request constructor leaves these settings untouched.
        /// </summary>
        public TwinfieldWebservice(TwinfieldWebServiceConfig config)
        {
            Name = SoftwareService.Twinfield_Webservice;
            _config = config;

            _twinfieldApi = new TwinfieldApi.TwinfieldApi(
                new TwinfieldApi.Dto.OAuth.OAuthClientSettings()
                {
                    Id = config.OAuthConfig.ClientID,
                    Secret = config.OAuthConfig.ClientSecret
                },
                config.AdministrationCode);

            _twinfieldApi.Token =
                new TwinfieldApi.Dto.OAuth.OAuthToken() 
                {
                    RefreshToken = config.OAuthConfig.RefreshToken
                };


            Validation.EnableCustomerCard();
            Validation.EnableJournalCode();
            Validation.DisableBtwCard();
        }

        /// <summary>
        /// Constructor for the OAuth sign-in flow. It captures the callback URL from the incoming
        /// request so that GetAuthorisationUrl and GetRefreshToken(code) can send it on.
        /// </summary>
        public TwinfieldWebservice(TwinfieldWebServiceConfig config, HttpRequest request)
        {
            Name = SoftwareService.Twinfield_Webservice;
            _config = config;
            _redirectUrl = request.GetCallBackUrl();

            _twinfieldApi = new TwinfieldApi.TwinfieldApi(
                new TwinfieldApi.Dto.OAuth.OAuthClientSettings()
                {
                    Id = config.OAuthConfig.ClientID,
                    Secret = config.OAuthConfig.ClientSecret
                },
                config.AdministrationCode);

            _twinfieldApi.Token =
                new TwinfieldApi.Dto.OAuth.OAuthToken()
                {
                    RefreshToken = config.OAuthConfig.RefreshToken
                };
        }

        /// <summary>
        /// A failure at any step stops the steps after it. The errors of a step are copied only
        /// when that step is invalid. So when Check creates a missing relation successfully, its
        /// "Klant niet gevonden" message is dropped and the booking still goes ahead.
        /// </summary>
        protected override async Task<Result> DoBookingService(Booking booking)
        {
            Result bookingResult = new Result { Valid = true };
            Result authorisationResult = await AuthorizeRequest();

            if (authorisationResult.Valid)
            {
                Result resultCheck = await Check(booking);
                if (resultCheck.Valid)
                {
                    Result resultBooking = await AddBookingAsync(booking);
                    if (!resultBooking.Valid)
                    {
                        bookingResult.Valid = false;
                        bookingResult.Errors.AddRange(resultBooking.Errors);
                    }
                }
                else
                {
                    bookingResult.Valid = false;
                    bookingResult.Errors.AddRange(resultCheck.Errors);
                }
            }
            else
            {
                bookingResult.Valid = false;
                bookingResult.Errors.AddRange(authorisationResult.Errors);
            }

            return bookingResult;
        }

        /// <summary>
        /// The local checks run first, and both can add errors before returning. AuthorizeRequest
        /// is called only when both checks pass. A successful validation therefore also refreshes
        /// the token and raises OauthRefreshToken. A failed logon returns the refresh errors
        /// followed by a generic credentials message.
        /// </summary>
        public override async Task<Result> ValidateConfigSettings()
        {
            Result response = new Result { Valid = true };

            if (_twinfieldApi.Token == null)
            {
                response.Valid = false;
                response.Errors.Add("Geen tokens aanwezig. Opnieuw aanmelden bij instellingen/boekhouden");
            }

            if (string.IsNullOrEmpty(_config.AdministrationCode))
            {
                response.Valid = false;
                response.Errors.Add("Geen administratiecode ingevuld");
            }

            if (!response.Valid) return response;

            Result logon = await AuthorizeRequest();

            if (!logon.Valid)
            {
                response.Valid = false;
                response.Errors.AddRange(logon.Errors);
                response.Errors.Add("Onjuiste inloggegevens ingevuld");
                return response;
            }

            return response;
        }

        public void SetPeriod(int? period)
        {
            _period = period;
        }

        public void SetPeriodYear(int? year)
        {
            _periodYear = year;
        }

        /// <summary>
        /// The LINQ element is reloaded into an XmlDocument because the request takes an
        /// XmlElement. Only a result attribute of "0" counts as a failure; any other value, or no
        /// attribute at all, leaves the response valid. On failure, the top-level msg is added,
        /// then the msg of every descendant whose msgtype is "error" or "warning". A descendant
        /// without a msg adds an empty string.
        /// </summary>
        private async Task<Result> AddBookingAsync(Booking booking)
        {
            Result response = new Result { Valid = true };

            //Get the XML doc
            XElement transaction = CreateTransaction(booking);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(transaction.ToString());

            //Get the service
            TwinfieldApi.TwinfieldProcessXmlService.ProcessXmlDocumentRequest request = new TwinfieldApi.TwinfieldProcessXmlService.ProcessXmlDocumentRequest { xmlRequest = doc.DocumentElement };
            TwinfieldApi.TwinfieldProcessXmlService.ProcessXmlDocumentResponse resultTwinfield = await _twinfieldApi.ServiceFactory.ProcessXmlDataService.ProcessXmlDocumentAsync(request);


            //load and look for errors
            XElement processed = XElement.Parse(resultTwinfield.ProcessXmlDocumentResult.OuterXml);


            XAttribute result = processed.Attributes("result").FirstOrDefault();
            if (result?.Value == "0")
            {
                response.Valid = false;
                XAttribute transactionError = processed.Attributes("msg").FirstOrDefault();
                if (transactionError != null) response.Errors.Add(transactionError.Value);

                var detailedError = processed.Descendants().Where(el => el.Attribute("msgtype") != null && ((el.Attribute("msgtype")?.Value == "error") || (el.Attribute("msgtype")?.Value == "warning")));
                foreach (var detailerror in detailedError)
                    response.Errors.Add(detailerror.Attributes("msg").FirstOrDefault()?.Value ?? string.Empty);
            }

            return response;
        }

        /// <summary>
        /// The search asks for at most one row of dimensions in this office. The dimension type is
        /// DEB for sales bookings and CRD for everything else, the same types CreateCustomer uses.
        /// Exceptions from the search are written to the console and rethrown. They are not turned
        /// into a Result, so they propagate out of DoBookingService.
        /// </summary>
        private async Task<Result> CheckCustomerCodeAsync(Relation relation)
        {
            Result result = new Result { Valid = true };
            TwinfieldApi.TwinfieldFinderService.SearchRequest searchRequest = new TwinfieldApi.TwinfieldFinderService.SearchRequest()
            {
                field = 1,
                firstRow = 1,
                maxRows = 1,
                options = new[] {new[] {"office", _config.AdministrationCode},
                    new[] {"dimtype", BookingType == BookingType.Sales ? "DEB" : "CRD"}},
                pattern = relation.Code,
                type = "DIM"
            };


            TwinfieldApi.TwinfieldFinderService.SearchResponse finderResult;
            try
            {
                finderResult = await _twinfieldApi.ServiceFactory.FinderDataService.SearchAsync(searchRequest);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }

            
            // Any total other than one match is treated as not found, whether it is zero or
            // several, and a creation attempt follows. The result becomes invalid only if that
            // creation fails.
            if (finderResult.data.TotalRows != 1)
            {
                result.Errors.Add("Klant niet gevonden");
                Result resultAddCustomer = await AddCustomerCodeAsync(relation);

                if (!resultAddCustomer.Valid)
                {
                    result.Valid = false;
                    result.Errors.AddRange(resultAddCustomer.Errors);
                }
            }
            return result;
        }

        /// <summary>
        /// Creates the relation as a dimension. The response is parsed the same way as in
        /// AddBookingAsync, except that a detail element without a msg adds null instead of an
        /// empty string.
        /// </summary>
        private async Task<Result> AddCustomerCodeAsync(Relation relation)
        {
            Result response = new Result { Valid = true };


            //Get the XML doc
            XElement dimension = CreateCustomer(relation);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(dimension.ToString());


            //Get the service
            TwinfieldApi.TwinfieldProcessXmlService.ProcessXmlDocumentRequest request = new TwinfieldApi.TwinfieldProcessXmlService.ProcessXmlDocumentRequest { xmlRequest = doc.DocumentElement };
            TwinfieldApi.TwinfieldProcessXmlService.ProcessXmlDocumentResponse resultTwinfield = await _twinfieldApi.ServiceFactory.ProcessXmlDataService.ProcessXmlDocumentAsync(request);

            //load and look for errors
            XElement processed = XElement.Parse(resultTwinfield.ProcessXmlDocumentResult.OuterXml);

            XAttribute result = processed.Attributes("result").FirstOrDefault();
            if (result?.Value == "0")
            {
                response.Valid = false;
                XAttribute transactionError = processed.Attributes("msg").FirstOrDefault();
                if (transactionError != null) response.Errors.Add(transactionError.Value);

                var detailedError = processed.Descendants().Where(el => el.Attribute("msgtype") != null && ((el.Attribute("msgtype")?.Value == "error") || (el.Attribute("msgtype")?.Value == "warning")));
                foreach (var detailerror in detailedError)
                    response.Errors.Add(detailerror.Attributes("msg").FirstOrDefault()?.Value);
            }

            return response;
        }

        private async Task<Result> Check(Booking booking)
        {
            // Starts invalid and becomes valid only when the customer check succeeds. Its errors
            // are copied only on failure.
            Result response = new Result { Valid = false };

            Result customer = await CheckCustomerCodeAsync(booking.Relation);
            if (customer.Valid)
                response.Valid = true;
            else
                response.Errors.AddRange(customer.Errors);
            
            

            return response;
        }

        private XElement CreateTransaction(Booking booking)
        {
            // Every transaction is sent with destiny "temporary" and autobalancevat false. The
            // header comes first, followed by the lines.
            XElement transaction = new XElement("transaction", new XAttribute("destiny", "temporary"), new XAttribute("autobalancevat", false));
            //Create the XML doc
            transaction.Add(CreateHeader(booking));
            transaction.Add(CreateLines(booking));

            return transaction;
        }

        private XElement CreateHeader(Booking booking)
        {
            XElement header = new XElement("header");
            // The journal code and invoice number are taken from the booking as they are. The
            // currency is always EUR.
            header.Add(new XElement("office", _config.AdministrationCode));
            header.Add(new XElement("code", booking.JournalCode));
            header.Add(new XElement("currency", "EUR"));
            header.Add(new XElement("period", $"{_periodYear}/{_period}"));
            // The invoice date is formatted as year, month and day digits with no separators.
            header.Add(new XElement("date", $"{booking.InvoiceDate:yyyyMMdd}"));
            header.Add(new XElement("invoicenumber", booking.InvoiceNumber));
            // The payment reference element is left out when the reference is null or empty.
            if (!string.IsNullOrEmpty(booking.PaymentReference)) header.Add(new XElement("paymentreference", booking.PaymentReference));
            return header;
        }

        private XElement CreateLines(Booking booking)
        {
            XElement element = new XElement("lines");
            // The total line is added first with id 1. The counter starts at the node count, which
            // is 1, and is pre-incremented, so detail ids continue from 2. For example, two
            // booking rules give ids 1, 2 and 3.
            element.Add(CreateLineTotal(booking));
            int counter = element.Nodes().Count();
            foreach (BookingRule bookingRule in booking.BookingRules)
                element.Add(CreateLineDetail(bookingRule, ++counter, booking));

            return element;

        }

        /// <summary>
        /// The total line books the full invoice price against the relation in dim2, with dim1 left
        /// empty. Its direction is the opposite of the detail lines: credit for purchase bookings,
        /// debit for any other type.
        /// </summary>
        private XElement CreateLineTotal(Booking booking)
        {
            XElement line = new XElement("line", new XAttribute("type", "total"), new XAttribute("id", 1));
            line.Add(new XElement("dim1", string.Empty));
            line.Add(new XElement("dim2", booking.Relation.Code));
            line.Add(new XElement("debitcredit", BookingType == BookingType.Purchase ? "credit" : "debit"));
            line.Add(new XElement("value", booking.InvoicePrice));
            line.Add(new XElement("description", booking.Description));
            return line;
        }

        /// <summary>
        /// Each detail line carries one rule: the ledger in dim1, the price excluding VAT as value,
        /// and the rule's VAT card and VAT amount as separate elements. It is debit for purchase
        /// bookings and credit otherwise.
        /// </summary>
        private XElement CreateLineDetail(BookingRule bookingRule, int counter, Booking booking)
        {
            XElement line= new XElement("line", new XAttribute("type", "detail"), new XAttribute("id", counter));
            line.Add(new XElement("dim1", bookingRule.Ledger));
            line.Add(new XElement("dim2", string.Empty));
            line.Add(new XElement("debitcredit", BookingType == BookingType.Purchase ? "debit" : "credit"));
            line.Add(new XElement("value", bookingRule.PriceExclusive));
            line.Add(new XElement("description", booking.Description));
            line.Add(new XElement("vatcode", bookingRule.Btw.Card));
            line.Add(new XElement("vatvalue", bookingRule.Btw.Price));
            return line;
        }

        /// <summary>
        /// Builds one dimension with a single invoice address, which has id 1 and is marked as the
        /// default. Its type follows the same sales-or-other rule as the finder search.
        /// </summary>
        private XElement CreateCustomer(Relation relation)
        {
            XElement dimension = new XElement("dimension");
            dimension.Add(new XElement("office", _config.AdministrationCode));
            dimension.Add(new XElement("type", BookingType == BookingType.Sales ? "DEB" : "CRD"));
            dimension.Add(new XElement("name", relation.Name));
            dimension.Add(new XElement("shortname", relation.SearchCode));
            dimension.Add(new XElement("code", relation.Code));

            XElement addresses = new XElement("addresses");
            
            XElement address = new XElement("address", new XAttribute("id", 1), new XAttribute("type", "invoice"), new XAttribute("default", "true"));
            address.Add(new XElement("name", relation.Name));
            address.Add(new XElement("country", relation.Country));
            address.Add(new XElement("city", relation.City));
            address.Add(new XElement("postcode", relation.ZipCode));
            address.Add(new XElement("telephone", relation.Telephone));

            addresses.Add(address);
            dimension.Add(addresses);
            return dimension;

        }

        /// <summary>
        /// Exchanges an authorisation code, together with the stored callback URL, and returns the
        /// refresh token the client then holds. Unlike AuthorizeRequest, it does not write that
        /// token into the config or raise OauthRefreshToken. Any exception becomes an invalid
        /// result holding a generic message and the exception text.
        /// </summary>
        public async Task<CalvadorResult<string>> GetRefreshToken(string code)
        {
            CalvadorResult<string> result = new CalvadorResult<string>() {Valid = true};

            try
            {
                await _twinfieldApi.SetAccessTokenByAuthorizationCodeAsync(code, _redirectUrl);
                result.Result = _twinfieldApi.Token.RefreshToken;

            }
            catch (Exception e)
            {
                string error = e.Message;
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij het opvragen van tokens");
                result.Errors.Add(error);
            }

            return result;
        }

        public string GetAuthorisationUrl() => _twinfieldApi.GetAuthorizationUrl(_redirectUrl);
        /// <summary>
        /// Returns the token from the config, which reflects the latest successful
        /// AuthorizeRequest.
        /// </summary>
        public string GetRefreshToken() => _config.OAuthConfig.RefreshToken;

        /// <summary>
        /// No remote call is made; the result is always valid.
        /// </summary>
        public Task<Result> RevokeToken() => Task.FromResult(new Result { Valid = true });

        /// <summary>
        /// The sender argument is ignored, and this instance is passed on instead.
        /// </summary>
        protected void OnOauthRefreshToken(object sender, EventArgs e)
        {
            OauthRefreshToken?.Invoke(this, e);
        }

        /// <summary>
        /// Any exception from the refresh becomes an invalid result holding a generic message and
        /// the exception text. In that case the config keeps its old token and the event is not
        /// raised.
        /// </summary>
        private async Task<Result> AuthorizeRequest()
        {
            Result result = new Result {Valid = true};
            try
            {
                await _twinfieldApi.RefreshTokenAsync();
                // The refresh token is replaced on every refresh, so the config keeps the new one.
                // Subscribers are told after every successful refresh and can read it through
                // GetRefreshToken() to store it.
                _config.OAuthConfig.RefreshToken = _twinfieldApi.Token.RefreshToken;
                OnOauthRefreshToken(this, EventArgs.Empty);

            }
            catch (Exception e)
            {
                result.Valid = false;
                result.Errors.Add("Er is iets foutgegaan met het authoriseren");
                result.Errors.Add(e.Message);
            }

            return result;
        }
    }
}
