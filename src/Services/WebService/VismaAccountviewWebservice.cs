/*
 * Books sales and purchase invoices in a remote accounting web API and runs the OAuth client steps
 * needed to reach it. A booking enters through DoBookingService, which first calls
 * AuthorizeRequest to trade the stored refresh token for a new access token when the cached one is
 * missing or expired, then branches on BookingType to the sales or the purchase path. Each path
 * builds a request object from the Booking, checks every ledger account, VAT code, relation and
 * payment term with GET lookups, and posts the object only if all checks passed. The state shared
 * by these steps is AccessToken, its expiry and the refresh token inside Setting, which GetTokens
 * replaces and announces through the OauthRefreshToken event.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace AccountancyBookingLibrary.Services.WebService
{
    /// <summary>
    /// Token state and settings belong to the instance; only the HttpClient is shared between
    /// instances. The flow is: GetAuthorisationUrl, then GetRefreshToken(code) once per connection,
    /// then any number of bookings, each of which may refresh the access token.
    /// </summary>
    class VismaAccountviewWebservice : BookingService, IWebService, IHasBookDate, IOAuthService
    {
        /// <summary>
        /// Holds whichever endpoint set the constructor picked, with the caller's OAuthConfig
        /// attached. OAuthConfig is a class, so refresh tokens written through Setting are also
        /// visible on the object the caller passed in.
        /// </summary>
        private readonly VismaSetting Setting;

        /// <summary>
        /// Only the sales path reads this, through BookDate.Value as the voucher date. A sales
        /// booking therefore needs SetBookDate called with a non-null value first, or .Value throws
        /// InvalidOperationException. The purchase path does not use it.
        /// </summary>
        private DateTime? BookDate;

        /// <summary>
        /// A single client serves every request of every instance. Authorization headers are set on
        /// each HttpRequestMessage and not on DefaultRequestHeaders, so instances holding different
        /// tokens do not overwrite each other's credentials.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// The authorization-code exchange in GetRefreshToken(code) has to send the same
        /// redirect_uri that GetAuthorisationUrl put into the authorize address, so both read this
        /// one value. Only the constructor that takes an HttpRequest assigns it; with the other
        /// constructor it stays null.
        /// </summary>
        private string RedirectUrl { get; }

        /// <summary>
        /// Bearer token from the last successful refresh grant, sent on every GET and POST to the
        /// API. It is null until GetTokens has succeeded once.
        /// </summary>
        private string AccessToken { get; set; }

        /// <summary>
        /// Local clock time after which the access token is treated as expired. While null, the
        /// next AuthorizeRequest always runs a refresh grant.
        /// </summary>
        private DateTime? AccessTokenExpiration { get; set; }

        /// <summary>
        /// Raised after each successful refresh grant, when Setting.OAuthConfig.RefreshToken
        /// already holds the new value from the response. A handler can read it through
        /// GetRefreshToken() to store it; if it is not stored, the next run starts from the older
        /// token.
        /// </summary>
        public event EventHandler OauthRefreshToken;

        /// <summary>
        /// The null-conditional invoke makes a refresh with no subscribers a no-op. Handlers always
        /// receive this instance as sender, whatever is passed in the sender argument.
        /// </summary>
        protected void OnOauthRefreshToken(object sender, EventArgs e)
        {
            OauthRefreshToken?.Invoke(this, e);
        }

        /// <summary>
        /// Built anew for each instance. Each address is read from its appSettings key and falls
        /// back to the built-in production address when the key is absent.
        /// </summary>
        private VismaSetting VismaSettingProduction
        {
            get;
        } = new VismaSetting() { ApiUrl = System.Configuration.ConfigurationManager.AppSettings["VismaApiUrl"] ?? "https://eaccountingapi.vismaonline.com", AuthUrl = System.Configuration.ConfigurationManager.AppSettings["VismaAuthUrl"] ?? "https://identity.vismaonline.com" };

        /// <summary>
        /// Reads the same two appSettings keys as the production set. When those keys are present
        /// they override both sets, so the demo flag then picks between identical addresses; the
        /// built-in sandbox addresses apply only when the keys are missing.
        /// </summary>
        private VismaSetting VismaSettingDemo
        {
            get;
        } = new VismaSetting() { ApiUrl = System.Configuration.ConfigurationManager.AppSettings["VismaApiUrl"] ?? "https://eaccountingapi-sandbox.test.vismaonline.com", AuthUrl = System.Configuration.ConfigurationManager.AppSettings["VismaAuthUrl"] ?? "https://identity-sandbox.test.vismaonline.com" };

        /// <summary>
        /// Sets Name, picks the production or demo endpoint set, and attaches the OAuth
        /// configuration. RedirectUrl stays null with this constructor.
        /// </summary>
        public VismaAccountviewWebservice(Services.Configuration.OAuthConfig config, bool demo)
        {
            Name = SoftwareService.VismaEaccounting_webservice;
            Setting = VismaSettingProduction;
            if (demo)
            {
                Setting = VismaSettingDemo;
            }
            // Replaces the default OAuthConfig that VismaSetting creates, so every token read and
            // write below goes to the caller's object.
            Setting.OAuthConfig = config;
        }

        /// <summary>
        /// Same setup as the other constructor, plus the callback address taken from the request
        /// through GetCallBackUrl, which the two authorization-code steps need.
        /// </summary>
        public VismaAccountviewWebservice(Services.Configuration.OAuthConfig config, bool demo, HttpRequest request)
        {
            Name = SoftwareService.VismaEaccounting_webservice;
            RedirectUrl = request.GetCallBackUrl();
            Setting = VismaSettingProduction;
            if (demo)
            {
                Setting = VismaSettingDemo;
            }
            Setting.OAuthConfig = config;
        }

        /// <summary>
        /// Authorization runs first because every lookup and post below sends AccessToken.
        /// bookingResult starts out valid, so a BookingType that matches neither case returns a
        /// valid result without any request being sent.
        /// </summary>
        protected override async Task<Result> DoBookingService(Booking booking)
        {
            Result bookingResult = new Result();
            bookingResult.Valid = true;
            // May call GetTokens, which replaces the refresh token in Setting and raises
            // OauthRefreshToken before any booking data is sent.
            Result authorisationResult = await AuthorizeRequest();
            if (authorisationResult.Valid)
            {
                switch (BookingType)
                {
                    case BookingType.Sales:
                        bookingResult = await DoSalesBooking(booking);
                        break;
                    case BookingType.Purchase:
                        bookingResult = await DoPurchaseBooking(booking);
                        break;
                }
            }
            else
            {
                bookingResult.Valid = false;
                // Copies the refresh errors together with the general authorization message that
                // AuthorizeRequest appends after them.
                bookingResult.Errors.AddRange(authorisationResult.Errors);
            }
            return bookingResult;
        }
        #region OauthServiceIimplementation

        /// <summary>
        /// Checks only that a refresh token is present. A revoked or wrong token passes here and
        /// fails later, in GetTokens, on the first booking.
        /// </summary>
        public override Task<Result> ValidateConfigSettings()
        {
            Result validateResult = new Result();
            validateResult.Valid = true;
            if (string.IsNullOrEmpty(this.Setting.OAuthConfig.RefreshToken))
            {
                validateResult.Valid = false;
                validateResult.Errors.Add("Geen tokens aanwezig. Opnieuw aanmelden bij instellingen/boekhouden");
            }
            return Task.FromResult(validateResult);
        }

        /// <summary>
        /// Returns the token currently held in Setting. After any refresh grant this is the
        /// replaced value, not the one the instance was built with.
        /// </summary>
        public string GetRefreshToken()
        {
            return Setting.OAuthConfig.RefreshToken;
        }

        public void SetBookDate(DateTime? bookDate)
        {
            BookDate = bookDate;
        }

        /// <summary>
        /// Exchanges the code from the authorization callback for a refresh token and returns that
        /// token as Result. The access token in the same response is not kept, so
        /// AccessTokenExpiration stays null and the first booking runs a refresh grant. Setting is
        /// not updated here; the caller receives the token only through the returned result.
        /// </summary>
        public async Task<CalvadorResult<string>> GetRefreshToken(string code)
        {
            CalvadorResult<string> result = new CalvadorResult<string>();
            result.Valid = true;

            // Basic client authentication: ClientID and ClientSecret are joined with a colon and
            // passed through ToBase64. GetTokens and RevokeToken build the same header.
            string header = (Setting.OAuthConfig.ClientID + ":" + Setting.OAuthConfig.ClientSecret).ToBase64();
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, Setting.AuthUrl + "/connect/token");

            var values = new Dictionary<string, string>()
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "redirect_uri", RedirectUrl },
            };
            var content = new FormUrlEncodedContent(values);
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Basic", header);
            requestMessage.Content = content;
            HttpResponseMessage response = await Client.SendAsync(requestMessage);
            string responseString = await response.Content.ReadAsStringAsync();
            // The body is parsed before the status is checked so that one object serves both the
            // success branch and the error branch.
            JObject responseJson = JsonConvert.DeserializeObject<JObject>(responseString);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                result.Result = responseJson["refresh_token"].ToString();
            }
            else
            {
                // An empty body deserializes to null, and a body without an error field yields
                // nothing, so in both cases the second error entry is an empty string.
                string error = responseJson?["error"]?.ToString() ?? "";
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij het opvragen van tokens");
                result.Errors.Add(error);
            }
            return result;
        }

        public string GetAuthorisationUrl()
        {
            // The scope list includes offline_access, which in OpenID Connect asks for the refresh
            // token that GetRefreshToken(code) and GetTokens depend on. state carries ClientID,
            // and prompt=login forces a fresh sign-in. ClientID and RedirectUrl are inserted as
            // they are, without URL escaping.
            return $"{Setting.AuthUrl}/connect/authorize?client_id={Setting.OAuthConfig.ClientID}&redirect_uri={RedirectUrl}&scope=ea:api%20offline_access%20ea:sales%20ea:purchase%20ea:accounting&state={Setting.OAuthConfig.ClientID}&response_type=code&prompt=login&acr_values=service:YOUR-SERVICE-ID+forceselectcompany:true";
        }

        /// <summary>
        /// Sends the stored refresh token to the revocation endpoint. Neither the refresh token in
        /// Setting nor AccessToken is cleared, and the response body is read only when the status
        /// is not OK.
        /// </summary>
        public async Task<Result> RevokeToken()
        {
            Result result = new Result();
            result.Valid = true;
            string header = (Setting.OAuthConfig.ClientID + ":" + Setting.OAuthConfig.ClientSecret).ToBase64();
            var values = new Dictionary<string, string>()
            {
                { "token", Setting.OAuthConfig.RefreshToken },
                { "token_type_hint", "refresh_token" }
            };
            var content = new FormUrlEncodedContent(values);
            var msg = new HttpRequestMessage(HttpMethod.Post, Setting.AuthUrl + "/connect/revocation");
            msg.Headers.Authorization = new AuthenticationHeaderValue("Basic", header);
            msg.Content = content;
            HttpResponseMessage response = await Client.SendAsync(msg);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                string responseString = await response.Content.ReadAsStringAsync();
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij het intrekken van de authorisatie");
                result.Errors.Add(responseString);
            }
            return result;
        }

        /// <summary>
        /// Reuses the cached access token until its expiry time and runs a refresh grant only when
        /// no expiry is known or it has been reached. A valid result with no errors means
        /// AccessToken can be used.
        /// </summary>
        private async Task<Result> AuthorizeRequest()
        {
            Result result = new Result();
            result.Valid = true;
            if (!AccessTokenExpiration.HasValue || AccessTokenExpiration.Value <= DateTime.Now)
            {
                var responseRefresh = await GetTokens();
                if (responseRefresh.Valid)
                {
                    // expires_in is parsed as seconds; for example "3600" puts the expiry 3600
                    // seconds after now. double.Parse uses the current culture, which matters only
                    // for fractional values.
                    AccessTokenExpiration = DateTime.Now.AddSeconds(double.Parse(responseRefresh.Result));
                }
                else
                {
                    result.Valid = false;
                    result.Errors.AddRange(responseRefresh.Errors);
                    // The general message comes after the specific refresh errors, so the specific
                    // cause is listed first.
                    result.Errors.Add("Er is iets foutgegaan met het authoriseren");
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the refresh_token grant. On success it stores the new access token, replaces the
        /// refresh token in Setting, raises OauthRefreshToken and returns expires_in as Result. Any
        /// status other than OK gives only a fixed message, because the body is not read on that
        /// branch.
        /// </summary>
        private async Task<CalvadorResult<string>> GetTokens()
        {
            CalvadorResult<string> result = new CalvadorResult<string>();
            result.Valid = true;
            string header = (Setting.OAuthConfig.ClientID + ":" + Setting.OAuthConfig.ClientSecret).ToBase64();
            var values = new Dictionary<string, string>()
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", Setting.OAuthConfig.RefreshToken }
            };
            var content = new FormUrlEncodedContent(values);
            var msg = new HttpRequestMessage(HttpMethod.Post, Setting.AuthUrl + "/connect/token");
            msg.Headers.Authorization = new AuthenticationHeaderValue("Basic", header);
            msg.Content = content;
            HttpResponseMessage response = await Client.SendAsync(msg);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                string responseString = await response.Content.ReadAsStringAsync();
                // With dynamic, member access on the parsed JObject resolves to JSON properties,
                // and assigning a property to a string field converts its JValue.
                dynamic responseJson = JsonConvert.DeserializeObject(responseString);
                result.Result = responseJson.expires_in;
                AccessToken = responseJson.access_token;
                Setting.OAuthConfig.RefreshToken = responseJson.refresh_token;
                // Raised only after the new refresh token is stored, so handlers that read
                // GetRefreshToken() see the new value.
                OnOauthRefreshToken(this, EventArgs.Empty);
            }
            else
            {
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij het aanvragen van vernieuwen tokens bij de webservice");
            }
            return result;
        }

        #endregion

        #region requests

        /// <summary>
        /// Callers tell three outcomes apart by Valid and Result: a match (Valid, Result set), no
        /// match (not Valid, Result set) and a failed request (not Valid, Result null). It does not
        /// refresh the token itself and relies on AuthorizeRequest having run in DoBookingService.
        /// </summary>
        private async Task<CalvadorResult<JObject>> GetProtectedResource(string path, string filter)
        {
            CalvadorResult<JObject> result = new CalvadorResult<JObject>();
            result.Valid = true;
            string requestPath = path;
            if (!string.IsNullOrEmpty(filter))
            {
                // The filter is escaped in the request, so a value with &, #, + or % stays part of
                // it; messages show it as given.
                requestPath = path + "?$filter=" + Uri.EscapeDataString(filter);
                path = path + "?$filter=" + filter;
            }
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, Setting.ApiUrl + requestPath);
            // Sends the access token cached by the last GetTokens call.
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            HttpResponseMessage webResponse = await Client.SendAsync(requestMessage);
            string responseString = await webResponse.Content.ReadAsStringAsync();
            JObject responseJson = JsonConvert.DeserializeObject<JObject>(responseString);

            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                // An empty Data array is reported as invalid, with the answer kept in Result.
                // GetCustomer and GetSupplier rely on this to take their "create" branch only when
                // no record matches, and not when the request failed.
                JArray data = (JArray)responseJson["Data"];
                // Every caller reads Data[0], so when several records match the filter only the
                // first one is used.
                if (data.Count == 0)
                {
                    result.Valid = false;
                    result.Errors.Add("bij " + path + " niks gevonden");
                    result.Result = responseJson;
                }
                else
                {
                    result.Result = responseJson;
                }
            }
            else
            {
                // Error details are read from ErrorCode and DeveloperErrorMessage; an empty body or
                // one without them gives an empty detail.
                string error = responseJson?["ErrorCode"]?.ToString() + " " + responseJson?["DeveloperErrorMessage"]?.ToString();
                result.Valid = false;
                result.Errors.Add("Fout opvragen webapi bij " + path);
                result.Errors.Add(error);
            }

            return result;
        }

        /// <summary>
        /// Only 201 Created counts as success; any other status, 200 included, is reported as a
        /// failure. On success Result is the created record, from which GetCustomer and GetSupplier
        /// read Id.
        /// </summary>
        private async Task<CalvadorResult<JObject>> PostProtectedResource(string path, string json)
        {
            CalvadorResult<JObject> result = new CalvadorResult<JObject>();
            result.Valid = true;
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, Setting.ApiUrl + path);
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await Client.SendAsync(requestMessage);
            string responseString = await response.Content.ReadAsStringAsync();
            JObject responseJson = JsonConvert.DeserializeObject<JObject>(responseString);
            // As in GetProtectedResource, a missing or empty body leaves the error detail empty.
            if (response.StatusCode == HttpStatusCode.Created)
            {
                result.Result = responseJson;
            }
            else
            {
                string error = responseJson?["ErrorCode"]?.ToString() + " " + responseJson?["DeveloperErrorMessage"]?.ToString();
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij het sturen naar de webapi " + path);
                result.Errors.Add(error);
            }

            return result;
        }

        #endregion

        #region objects

        /// <summary>
        /// Groups the two base addresses with the OAuth configuration. The default OAuthConfig is
        /// always replaced by the constructor.
        /// </summary>
        private class VismaSetting
        {
            public string ApiUrl { get; set; }
            public string AuthUrl { get; set; }

            public Services.Configuration.OAuthConfig OAuthConfig
            {
                get; set;
            } = new Services.Configuration.OAuthConfig();
        }

        #region bookings

        /// <summary>
        /// Voucher line serialized by Newtonsoft with property names as JSON field names. The sales
        /// path fills exactly one of DebitAmount and CreditAmount and sets the other to 0.
        /// </summary>
        private class Row
        {
            public string AccountNumber { get; set; }
            public decimal DebitAmount { get; set; }
            public decimal CreditAmount { get; set; }
            public string TransactionText { get; set; }
            public string VatCodeId { get; set; }
        }

        /// <summary>
        /// Voucher posted inside CustomerLedgerVoucher. Rows holds the customer-card row first,
        /// then one row per booking rule.
        /// </summary>
        private class Voucher
        {
            public DateTime VoucherDate { get; set; }
            public string VoucherText { get; set; }
            public List<Row> Rows { get; set; }
        }

        #endregion

        #region Customer/Suppliers

        /// <summary>
        /// Nested in Customer. CreateCustomer never fills it, so it is sent as null.
        /// </summary>
        private class TermsOfPayment
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string NameEnglish { get; set; }
            public int NumberOfDays { get; set; }
            public Guid TermsOfPaymentTypeId { get; set; }
            public string TermsOfPaymentTypeText { get; set; }
            public bool AvailableForSales { get; set; }
            public bool AvailableForPurchase { get; set; }
        }

        /// <summary>
        /// Only appears inside Customer.CustomerLabels, which is never filled here.
        /// </summary>
        private class CustomerLabel
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Payload for creating a supplier. Only the fields CreateSupplier sets carry data; the
        /// rest keep their defaults when serialized, and IsActive defaults to true, so created
        /// suppliers are active.
        /// </summary>
        private class Supplier
        {
            public Guid Id { get; set; }
            public string SupplierNumber { get; set; }
            public string Address1 { get; set; }
            public string Address2 { get; set; }
            public bool AutomaticPaymentService { get; set; }
            public string BankAccountNumber { get; set; }
            public string BankBban { get; set; }
            public string BankBic { get; set; }
            public string BankCode { get; set; }
            public string BankCountryCode { get; set; }
            public string BankgiroNumber { get; set; }
            public string BankIban { get; set; }
            public string BankName { get; set; }
            public string City { get; set; }
            public string ContactPersonEmail { get; set; }
            public string ContactPersonMobile { get; set; }
            public string ContactPersonName { get; set; }
            public string ContactPersonPhone { get; set; }
            public string CorporateIdentityNumber { get; set; }
            public string CountryCode { get; set; }
            public DateTime CreatedUtc { get; set; }
            public string CurrencyCode { get; set; }
            public string EmailAddress { get; set; }
            public string MobilePhone { get; set; }
            public DateTime ModifiedUtc { get; set; }
            public string Name { get; set; }
            public string Note { get; set; }
            public string PlusgiroNumber { get; set; }
            public string PostalCode { get; set; }
            public string Telephone { get; set; }
            public Guid TermsOfPaymentId { get; set; }
            public string VatNumber { get; set; }
            public string WwwAddress { get; set; }
            public bool IsActive { get; set; } = true;

            public int BankFeeCode { get; set; }
            public string PayFromBankAccountId { get; set; }
            public string ForeignPaymentCodeId { get; set; }
            public bool UsesPaymentReferenceNumbers { get; set; }
            public bool SelfEmployedWithoutFixedAddress { get; set; }
        }

        /// <summary>
        /// Account number is an int here, so the ledger strings are parsed with int.Parse in
        /// CreateSupplierInvoice. LineNumber is 0 for the invoice-card row and 1..n for the booking
        /// rules.
        /// </summary>
        private class SupplierRow
        {
            public Guid Id { get; set; }
            public int AccountNumber { get; set; }
            public string VatCodeId { get; set; }
            public int VatAmount { get; set; }
            public decimal DebetAmount { get; set; }
            public decimal CreditAmount { get; set; }
            public int LineNumber { get; set; }
        }

        #endregion

        #region Customers

        /// <summary>
        /// Payload for creating a customer. CreateCustomer fills address, contact, tax fields and
        /// the payment term; IsActive defaults to true.
        /// </summary>
        private class Customer
        {
            public Guid Id { get; set; }
            public string CustomerNumber { get; set; }
            public string CorporateIdentityNumber { get; set; }
            public string ContactPersonEmail { get; set; }
            public string ContactPersonMobile { get; set; }
            public string ContactPersonName { get; set; }
            public string ContactPersonPhone { get; set; }
            public string CurrencyCode { get; set; }
            public string GLN { get; set; }
            public string EmailAddress { get; set; }
            public string InvoiceAddress1 { get; set; }
            public string InvoiceAddress2 { get; set; }
            public string InvoiceCity { get; set; }
            public string InvoiceCountryCode { get; set; }
            public string InvoicePostalCode { get; set; }
            public string DeliveryCustomerName { get; set; }
            public string DeliveryAddress1 { get; set; }
            public string DeliveryAddress2 { get; set; }
            public string DeliveryCity { get; set; }
            public string DeliveryCountryCode { get; set; }
            public string DeliveryPostalCode { get; set; }
            public string DeliveryMethodId { get; set; }
            public string DeliveryTermId { get; set; }
            public string PayToAccountId { get; set; }
            public string Name { get; set; }
            public string Note { get; set; }
            public bool ReverseChargeOnConstructionServices { get; set; }
            public int WebshopCustomerNumber { get; set; }
            public string MobilePhone { get; set; }
            public string Telephone { get; set; }
            public Guid TermsOfPaymentId { get; set; }
            public TermsOfPayment TermsOfPayment { get; set; }
            public string VatNumber { get; set; }
            public string WwwAddress { get; set; }
            public DateTime LastInvoiceDate { get; set; }
            public bool IsPrivatePerson { get; set; }
            public bool IsActive { get; set; } = true;
            public int DiscountPercentage { get; set; }
            public DateTime ChangedUtc { get; set; }
            public bool ForceBookkeepVat { get; set; }
            public string EdiGlnNumber { get; set; }
            public string SalesDocumentLanguage { get; set; }
            public string ElectronicAddress { get; set; }
            public string ElectronicReference { get; set; }
            public Guid EdiServiceDelivererId { get; set; }
            public DateTime AutoInvoiceActivationEmailSentDate { get; set; }
            public DateTime AutoInvoiceRegistrationRequestSentDate { get; set; }
            public List<string> EmailAddresses { get; set; }
            public List<CustomerLabel> CustomerLabels { get; set; }
            public bool IsFutureInvoiceDateAllowed { get; set; }
        }

        #endregion

        #region financelegdervoucher

        /// <summary>
        /// Customer ledger item posted together with its voucher in one request by DoSalesBooking.
        /// </summary>
        private class CustomerLedgerVoucher
        {
            public string CurrencyCode { get; set; }
            public Guid CustomerId { get; set; }
            public DateTime DueDate { get; set; }
            public DateTime InvoiceDate { get; set; }
            public string InvoiceNumber { get; set; }
            public bool IsCreditInvoice { get; set; }
            public decimal RemainingAmountInvoiceCurrency { get; set; }
            public decimal RoundingsAmountInvoiceCurrency { get; set; }
            public decimal TotalAmountInvoiceCurrency { get; set; }
            public decimal VATAmountInvoiceCurrency { get; set; }
            public Voucher Voucher { get; set; }
        }

        #endregion

        #region supplierinvoices

        /// <summary>
        /// Purchase invoice posted by DoPurchaseBooking. Its sign conventions for credit notes are
        /// set in CreateSupplierInvoice.
        /// </summary>
        private class SupplierInvoice
        {
            public Guid SupplierId { get; set; }
            public DateTime InvoiceDate { get; set; }
            public DateTime PaymentDate { get; set; }
            public DateTime DueDate { get; set; }
            public string InvoiceNumber { get; set; }
            public decimal TotalAmount { get; set; }
            public decimal Vat { get; set; }
            public bool IsCreditInvoice { get; set; }
            public string CurrencyCode { get; set; }
            public string Message { get; set; }
            public List<SupplierRow> Rows { get; set; }
        }

        #endregion
        #endregion

        #region sales

        /// <summary>
        /// The object is posted only when every lookup in CreateCustomerLedgerVoucher passed. The
        /// post asks the API for automatic VAT calculation through the query string. Errors come
        /// from either the build or the post, never from both.
        /// </summary>
        private async Task<Result> DoSalesBooking(Booking booking)
        {
            Result bookingResult = new Result();
            bookingResult.Valid = true;
            // The build collects errors instead of stopping, so one failed booking lists every
            // unknown account, VAT code or relation problem at once.
            CalvadorResult<CustomerLedgerVoucher> customerLedgerVoucherResult = await CreateCustomerLedgerVoucher(booking);
            if (customerLedgerVoucherResult.Valid)
            {
                CustomerLedgerVoucher customerLedgerVoucher = customerLedgerVoucherResult.Result;
                string json = JsonConvert.SerializeObject(customerLedgerVoucher);
                CalvadorResult<JObject> request = await PostProtectedResource("/v2/customerledgeritems/customerledgeritemswithvoucher?useAutomaticVatCalculation=true", json);
                if (!request.Valid)
                {
                    bookingResult.Valid = false;
                    bookingResult.Errors.AddRange(request.Errors);
                }
            }
            else
            {
                bookingResult.Valid = false;
                bookingResult.Errors.AddRange(customerLedgerVoucherResult.Errors);
            }
            return bookingResult;
        }

        /// <summary>
        /// Builds the voucher: the customer-card row first, then one row per booking rule, then the
        /// customer and the header amounts. A failed lookup marks the result invalid, but building
        /// continues so that all errors are gathered; the returned object is then incomplete and is
        /// not posted. Example: InvoicePrice 121 and one rule of 100 with Btw 21 give the card row
        /// debit 121, the rule row credit 121 and VAT 21.
        /// </summary>
        private async Task<CalvadorResult<CustomerLedgerVoucher>> CreateCustomerLedgerVoucher(Booking booking)
        {
            CalvadorResult<CustomerLedgerVoucher> result = new CalvadorResult<CustomerLedgerVoucher>();
            result.Valid = true;
            decimal vatAmount = 0;

            var voucher = new Voucher();
            voucher.VoucherDate = BookDate.Value;
            // Description goes through SetMaxLenght with 100 here and with 25 for the purchase
            // message.
            voucher.VoucherText = booking.Description.SetMaxLenght(100);
            voucher.Rows = new List<Row>();

            var rowCustomerCard = new Row();
            // For an invoice the full invoice price is debited on the customer card, which
            // balances the credits of the rule rows.
            rowCustomerCard.DebitAmount = booking.InvoicePrice.Value;
            rowCustomerCard.CreditAmount = 0;

            // For a credit note the amount moves to the credit side and is negated: an
            // InvoicePrice of -121 gives CreditAmount 121.
            if (booking.IsCredit.HasValue && booking.IsCredit.Value)
            {
                rowCustomerCard.DebitAmount = 0;
                rowCustomerCard.CreditAmount = (booking.InvoicePrice.Value * (-1));
            }
            // The account number goes into the filter unquoted, as a numeric comparison. When the
            // account does not exist, AccountNumber stays null, but the row is still added.
            CalvadorResult<JObject> CustomerCardResult = await GetProtectedResource("/v2/accounts", "Number eq " + booking.CustomerCard); //grootboekrekeningen ophalen
            if (CustomerCardResult.Valid)
            {
                rowCustomerCard.AccountNumber = booking.CustomerCard;
            }
            else
            {
                result.Valid = false;
                result.Errors.AddRange(CustomerCardResult.Errors);
            }
            voucher.Rows.Add(rowCustomerCard); //debiteuren

            // Each rule is credited at its price plus Btw. For example, PriceExclusive 100 with
            // Btw price 21 gives CreditAmount 121 and adds 21 to vatAmount.
            foreach (BookingRule br in booking.BookingRules)
            {
                decimal price = br.PriceExclusive.Value;
                var row = new Row();
                if (br.Btw != null)
                {
                    vatAmount += br.Btw.Price.Value;
                    price += br.Btw.Price.Value;

                    // The code is quoted as an OData string literal, with each single quote
                    // doubled so that it stays inside the literal; O'X becomes 'O''X'. The Id of
                    // the first matching VAT code is used.
                    CalvadorResult<JObject> BtwResult = await GetProtectedResource("/v2/vatcodes", "Code eq '" + br.Btw.Code?.Replace("'", "''") + "'"); //btw opvragen
                    if (BtwResult.Valid)
                    {
                        row.VatCodeId = BtwResult.Result["Data"][0]["Id"].ToString();
                    }
                    else
                    {
                        result.Valid = false;
                        result.Errors.AddRange(BtwResult.Errors);
                    }
                }
                CalvadorResult<JObject> LedgerResult = await GetProtectedResource("/v2/accounts", "Number eq " + br.Ledger); //grootboekrekeningen ophalen
                if (LedgerResult.Valid)
                {
                    row.AccountNumber = br.Ledger;
                }
                else
                {
                    result.Valid = false;
                    result.Errors.AddRange(LedgerResult.Errors);
                }
                row.DebitAmount = 0;
                row.CreditAmount = price;
                if (booking.IsCredit.HasValue && booking.IsCredit.Value)
                {
                    row.CreditAmount = 0;
                    // Credit note: the rule moves to the debit side and is negated, so a rule of
                    // -100 with Btw -21 gives DebitAmount 121.
                    row.DebitAmount = (price * (-1));
                }
                voucher.Rows.Add(row);
            }

            CustomerLedgerVoucher customerLedgerVoucher = new CustomerLedgerVoucher();
            // Runs even when an account or VAT lookup above failed, so a missing customer can be
            // created in the API although this booking is then not posted.
            CalvadorResult<Guid> customerResult = await GetCustomer(booking.Relation);
            if (customerResult.Valid)
            {
                customerLedgerVoucher.CustomerId = customerResult.Result;
            }
            else
            {
                result.Valid = false;
                result.Errors.AddRange(customerResult.Errors);
            }
            customerLedgerVoucher.CurrencyCode = "EUR";
            // The due date is always one year after the invoice date. InvoiceDate must have a
            // value here, or .Value throws.
            customerLedgerVoucher.DueDate = booking.InvoiceDate.Value.AddYears(1);
            customerLedgerVoucher.InvoiceDate = booking.InvoiceDate.Value;
            customerLedgerVoucher.InvoiceNumber = booking.InvoiceNumber;
            customerLedgerVoucher.IsCreditInvoice = false;
            // Total and remaining amounts take InvoicePrice with its sign, and VATAmount is the
            // sum of the Btw prices. A credit note of -121 with Btw -21 is therefore sent as -121
            // and -21, with IsCreditInvoice true.
            customerLedgerVoucher.RemainingAmountInvoiceCurrency = booking.InvoicePrice.Value;
            customerLedgerVoucher.RoundingsAmountInvoiceCurrency = 0;
            customerLedgerVoucher.TotalAmountInvoiceCurrency = booking.InvoicePrice.Value;
            customerLedgerVoucher.VATAmountInvoiceCurrency = vatAmount;

            if (booking.IsCredit.HasValue && booking.IsCredit.Value)
            {
                customerLedgerVoucher.IsCreditInvoice = true;
            }

            customerLedgerVoucher.Voucher = voucher;
            result.Result = customerLedgerVoucher;

            return result;
        }

        /// <summary>
        /// Finds the customer whose CustomerNumber equals the relation code and creates one when
        /// none matches. The branch is chosen by the three-way result of GetProtectedResource.
        /// </summary>
        private async Task<CalvadorResult<Guid>> GetCustomer(Relation relation)
        {
            CalvadorResult<Guid> result = new CalvadorResult<Guid>();
            result.Valid = true;

            CalvadorResult<JObject> customerResult = await GetProtectedResource("/v2/customers", "CustomerNumber eq '" + relation.Code?.Replace("'", "''") + "'");
            if (customerResult.Valid)
            {//gevonden
                // Takes the Id of the first matching customer.
                result.Result = new Guid(customerResult.Result["Data"][0]["Id"].ToString());
            }
            else if (customerResult.Result == null)
            {
                // The lookup failed, so it is not known whether the customer exists; none is created.
                result.Valid = false;
                result.Errors.AddRange(customerResult.Errors);
            }
            else
            {//niet gevonden dus aanmaken
                CalvadorResult<Customer> createCustomerResult = await CreateCustomer(relation);
                if (createCustomerResult.Valid)
                {
                    string customerJson = JsonConvert.SerializeObject(createCustomerResult.Result);
                    // A new customer counts as created only on 201 Created; its Id is read from
                    // the returned record.
                    customerResult = await PostProtectedResource("/v2/customers", customerJson);
                    if (customerResult.Valid)
                    {
                        result.Result = new Guid(customerResult.Result["Id"].ToString());
                    }
                    else
                    {
                        result.Valid = false;
                        result.Errors.AddRange(customerResult.Errors);
                    }
                }
                else
                {
                    result.Valid = false;
                    result.Errors.AddRange(createCustomerResult.Errors);
                }
            }

            return result;
        }

        /// <summary>
        /// Maps the Relation onto a new Customer and resolves its payment term. When the payment
        /// term lookup fails, Result stays null and the customer is not posted.
        /// </summary>
        private async Task<CalvadorResult<Customer>> CreateCustomer(Relation relation)
        {
            CalvadorResult<Customer> result = new CalvadorResult<Customer>();
            result.Valid = true;

            Customer customer = new Customer();
            customer.CustomerNumber = relation.Code;
            customer.InvoiceAddress1 = relation.Street;
            customer.InvoiceCity = relation.City;
            customer.InvoicePostalCode = relation.ZipCode;
            customer.Name = relation.Name;
            customer.InvoiceCountryCode = relation.Country;
            customer.ContactPersonEmail = relation.Email;
            customer.ContactPersonPhone = relation.Telephone;
            customer.VatNumber = relation.VatNumber;
            customer.CorporateIdentityNumber = relation.Kvk;

            // PaymentTerm is compared with TermsOfPaymentTypeId unquoted, and the Id of the first
            // matching term is used.
            CalvadorResult<JObject> paymentTermResult = await GetProtectedResource("/v2/termsofpayments", "TermsOfPaymentTypeId eq " + relation.PaymentTerm);
            if (paymentTermResult.Valid)
            {
                // Result is assigned before TermsOfPaymentId is set, which works because both
                // refer to the same object.
                result.Result = customer;
                customer.TermsOfPaymentId = new Guid(paymentTermResult.Result["Data"][0]["Id"].ToString());
            }
            else
            {
                result.Valid = false;
                result.Errors.AddRange(paymentTermResult.Errors);
            }
            return result;
        }

        #endregion

        #region purchase

        /// <summary>
        /// Mirrors DoSalesBooking for purchases: it builds a supplier invoice and posts it to the
        /// supplier invoice endpoint only if every lookup passed.
        /// </summary>
        private async Task<Result> DoPurchaseBooking(Booking booking)
        {
            Result bookingResult = new Result();
            bookingResult.Valid = true;
            CalvadorResult<SupplierInvoice> supplierInvoiceResult = await CreateSupplierInvoice(booking);
            if (supplierInvoiceResult.Valid)
            {
                SupplierInvoice supplierInvoice = supplierInvoiceResult.Result;
                string json = JsonConvert.SerializeObject(supplierInvoice);
                CalvadorResult<JObject> request = await PostProtectedResource("/v2/supplierinvoices", json);
                if (!request.Valid)
                {
                    bookingResult.Valid = false;
                    bookingResult.Errors.AddRange(request.Errors);
                }
            }
            else
            {
                bookingResult.Valid = false;
                bookingResult.Errors.AddRange(supplierInvoiceResult.Errors);
            }
            return bookingResult;
        }

        /// <summary>
        /// Uses the opposite sign layout to sales: the invoice-card row is credited and the rule
        /// rows are debited. BookDate is not used; dates come from the booking. Example:
        /// InvoicePrice 121 and one rule of 100 with Btw 21 give card CreditAmount 121, rule
        /// DebetAmount 121, TotalAmount 121 and Vat 21.
        /// </summary>
        private async Task<CalvadorResult<SupplierInvoice>> CreateSupplierInvoice(Booking booking)
        {
            CalvadorResult<SupplierInvoice> result = new CalvadorResult<SupplierInvoice>();
            result.Valid = true;
            decimal vatAmount = 0;

            SupplierInvoice supplierInvoice = new SupplierInvoice();
            List<SupplierRow> rows = new List<SupplierRow>();
            var row = new SupplierRow();
            row.DebetAmount = 0;
            row.CreditAmount = booking.InvoicePrice.Value;

            if (booking.IsCredit.HasValue && booking.IsCredit.Value)
            {
                row.CreditAmount = 0;
                // Credit note: a card amount of -121 becomes DebetAmount 121.
                row.DebetAmount = (booking.InvoicePrice.Value * (-1));
            }
            CalvadorResult<JObject> CustomerCardResult = await GetProtectedResource("/v2/accounts", "Number eq " + booking.CustomerCard); //grootboekrekeningen ophalen
            if (CustomerCardResult.Valid)
            {
                // Parsed only after the API has confirmed the account. Account text that is not an
                // integer makes int.Parse throw FormatException, and the exception is not caught
                // here.
                row.AccountNumber = int.Parse(booking.CustomerCard);
            }
            else
            {
                result.Valid = false;
                result.Errors.AddRange(CustomerCardResult.Errors);
            }
            int rowNumber = 0;
            // The card row takes line number 0; rowNumber is incremented before each rule, so the
            // rules get 1, 2, 3 and so on.
            row.LineNumber = rowNumber;
            rows.Add(row);

            foreach (BookingRule br in booking.BookingRules)
            {
                rowNumber++;
                decimal price = br.PriceExclusive.Value;
                var brrow = new SupplierRow();
                if (br.Btw != null)
                {
                    vatAmount += br.Btw.Price.Value;
                    price += br.Btw.Price.Value;

                    CalvadorResult<JObject> BtwResult = await GetProtectedResource("/v2/vatcodes", "Code eq '" + br.Btw.Code?.Replace("'", "''") + "'"); //btw opvragen
                    if (BtwResult.Valid)
                    {
                        brrow.VatCodeId = BtwResult.Result["Data"][0]["Id"].ToString();
                    }
                    else
                    {
                        result.Valid = false;
                        result.Errors.AddRange(BtwResult.Errors);
                    }
                }
                CalvadorResult<JObject> LedgerResult = await GetProtectedResource("/v2/accounts", "Number eq " + br.Ledger); //grootboekrekeningen ophalen
                if (LedgerResult.Valid)
                {
                    // The same int.Parse rule as for the card account applies to each rule ledger.
                    brrow.AccountNumber = int.Parse(br.Ledger);
                }
                else
                {
                    result.Valid = false;
                    result.Errors.AddRange(LedgerResult.Errors);
                }
                brrow.DebetAmount = price;
                brrow.CreditAmount = 0;
                if (booking.IsCredit.HasValue && booking.IsCredit.Value)
                {
                    // Credit note: a rule of -121 including Btw becomes CreditAmount 121.
                    brrow.CreditAmount = (price * (-1));
                    brrow.DebetAmount = 0;
                }
                brrow.LineNumber = rowNumber;
                rows.Add(brrow);
            }

            // As in the sales path, supplier lookup or creation runs even when earlier lookups
            // failed.
            CalvadorResult<Guid> supplierResult = await GetSupplier(booking.Relation);
            if (supplierResult.Valid)
            {
                supplierInvoice.SupplierId = supplierResult.Result;
            }
            else
            {
                result.Valid = false;
                result.Errors.AddRange(supplierResult.Errors);
            }
            supplierInvoice.Rows = rows;
            supplierInvoice.CurrencyCode = "EUR";
            // The due date is always one year after the invoice date, and the currency is fixed to
            // EUR, as in the sales path.
            supplierInvoice.DueDate = booking.InvoiceDate.Value.AddYears(1);
            supplierInvoice.InvoiceDate = booking.InvoiceDate.Value;
            supplierInvoice.InvoiceNumber = booking.InvoiceNumber;
            supplierInvoice.Message = booking.Description.SetMaxLenght(25);
            supplierInvoice.IsCreditInvoice = false;
            supplierInvoice.TotalAmount = booking.InvoicePrice.Value;
            supplierInvoice.Vat = vatAmount;

            if (booking.IsCredit.HasValue && booking.IsCredit.Value)
            {
                // Unlike sales, a credit note sends total and VAT negated: InvoicePrice -121 with
                // Btw -21 gives TotalAmount 121 and Vat 21.
                supplierInvoice.TotalAmount = booking.InvoicePrice.Value * (-1);
                supplierInvoice.Vat = vatAmount * (-1);
                supplierInvoice.IsCreditInvoice = true;
            }

            result.Result = supplierInvoice;

            return result;
        }

        /// <summary>
        /// Finds the supplier by SupplierNumber equal to the relation code and creates one only
        /// when the lookup succeeded but matched nothing.
        /// </summary>
        private async Task<CalvadorResult<Guid>> GetSupplier(Relation relation)
        {
            CalvadorResult<Guid> result = new CalvadorResult<Guid>();
            result.Valid = true;

            CalvadorResult<JObject> supplierResult = await GetProtectedResource("/v2/suppliers", "SupplierNumber eq '" + relation.Code?.Replace("'", "''") + "'");
            if (supplierResult.Valid)
            {//gevonden
                // Takes the Id of the first matching supplier.
                result.Result = new Guid(supplierResult.Result["Data"][0]["Id"].ToString());
            }
            else if (supplierResult.Result == null)
            {
                // The lookup failed, so it is not known whether the supplier exists; none is created.
                result.Valid = false;
                result.Errors.AddRange(supplierResult.Errors);
            }
            else
            {//niet gevonden dus aanmaken
                CalvadorResult<Supplier> createSupplierResult = await CreateSupplier(relation);
                if (createSupplierResult.Valid)
                {
                    string supplierJson = JsonConvert.SerializeObject(createSupplierResult.Result);
                    // The Id comes from the 201 response of the creation request.
                    supplierResult = await PostProtectedResource("/v2/suppliers", supplierJson);
                    if (supplierResult.Valid)
                    {
                        result.Result = new Guid(supplierResult.Result["Id"].ToString());
                    }
                    else
                    {
                        result.Valid = false;
                        result.Errors.AddRange(supplierResult.Errors);
                    }
                }
                else
                {
                    result.Valid = false;
                    result.Errors.AddRange(createSupplierResult.Errors);
                }
            }

            return result;
        }

        /// <summary>
        /// Maps the Relation onto a new Supplier, including the IBAN and the phone number as both
        /// supplier and contact phone, then resolves the payment term as CreateCustomer does.
        /// Result stays null when the payment term lookup fails.
        /// </summary>
        private async Task<CalvadorResult<Supplier>> CreateSupplier(Relation relation)
        {
            CalvadorResult<Supplier> result = new CalvadorResult<Supplier>();
            result.Valid = true;

            Supplier supplier = new Supplier();
            supplier.SupplierNumber = relation.Code;
            supplier.Address1 = relation.Street;
            supplier.City = relation.City;
            supplier.PostalCode = relation.ZipCode;
            supplier.Name = relation.Name;
            supplier.CountryCode = relation.Country;
            supplier.ContactPersonEmail = relation.Email;
            supplier.ContactPersonPhone = relation.Telephone;
            supplier.VatNumber = relation.VatNumber;
            supplier.BankIban = relation.Iban;
            supplier.Telephone = relation.Telephone;
            supplier.CorporateIdentityNumber = relation.Kvk;
            supplier.ContactPersonEmail = relation.Email;

            CalvadorResult<JObject> paymentTermResult = await GetProtectedResource("/v2/termsofpayments", "TermsOfPaymentTypeId eq " +  relation.PaymentTerm);
            if (paymentTermResult.Valid)
            {
                // Result is assigned before TermsOfPaymentId is set, which works because both
                // refer to the same object.
                result.Result = supplier;
                supplier.TermsOfPaymentId = new Guid(paymentTermResult.Result["Data"][0]["Id"].ToString());
            }
            else
            {
                result.Valid = false;
                result.Errors.AddRange(paymentTermResult.Errors);
            }

            return result;
        }

        #endregion

    }
}
