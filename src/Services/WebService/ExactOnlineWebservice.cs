/*
 * Posts sales and purchase bookings to the Exact Online REST API and keeps the OAuth tokens those
 * requests need. DoBookingService first refreshes the access token when it is missing or expired.
 * DoGenericBooking then runs DoChecks, which looks up the journal, ledgers, VAT codes and relation
 * by code and creates the relation if it is absent. AddBooking then posts the entry as JSON, and
 * when an attachment is present a document, its attachment and a PUT linking the document to the
 * entry follow. The IDs found in the lookups are kept in per-instance caches that the JSON
 * builders read, so the checks must run before the builders. Every data URL embeds Division, which
 * ValidateConfigSettings reads from the current user, and a second constructor serves the
 * authorisation-code login flow.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Services.Configuration;
using AccountancyBookingLibrary.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml;

namespace AccountancyBookingLibrary.Services.WebService
{
    /// <summary>
    /// Booking service for one connection; its caches, access token and division live on the
    /// instance, while the HttpClient is shared by all instances.
    /// </summary>
    class ExactOnlineWebservice : BookingService, IWebService, IHasBookDate, IOAuthService, IHasSendAttachment
    {
        /// <summary>
        /// Holds the client id, client secret and refresh token; GetTokens overwrites RefreshToken
        /// each time the token endpoint returns a new one.
        /// </summary>
        private readonly OAuthConfig _Config = new OAuthConfig();
        private readonly ExacttOnlineUrls Urls = new ExacttOnlineUrls();
        private DateTime? BookDate;
        /// <summary>
        /// Raised after every successful token refresh, so a subscriber can read GetRefreshToken
        /// and store the new refresh token before the old one is used again.
        /// </summary>
        public event EventHandler OauthRefreshToken;
        /// <summary>
        /// Caches map a code to the Guid the API returned for it; they are filled by the Check
        /// methods and AddCustomer and read when the booking and document JSON is built.
        /// </summary>
        private readonly Dictionary<string, Guid> CheckedJournalCodes = new Dictionary<string, Guid>();
        /// <summary>
        /// Both ledger checks in DoChecks write to this cache and may run at the same time, which
        /// is why this is the one concurrent cache.
        /// </summary>
        private readonly ConcurrentDictionary<string, Guid> CheckedLedgerCodes = new ConcurrentDictionary<string, Guid>();
        private readonly Dictionary<string, Guid> CheckedVatCodes = new Dictionary<string, Guid>();
        private readonly Dictionary<string, Guid> CheckedContacts = new Dictionary<string, Guid>();

        /// <summary>
        /// The sender argument is ignored; subscribers always receive this instance as sender.
        /// </summary>
        protected void OnOauthRefreshToken(object sender, EventArgs e)
        {
            OauthRefreshToken?.Invoke(this, e);
        }

        /// <summary>
        /// Set only by GetTokens; every GET, POST and PUT sends it as the Bearer token.
        /// </summary>
        private string AccessToken { get; set; }
        private string RedirectUrl { get; }
        /// <summary>
        /// Null until the first refresh, so the first AuthorizeRequest on a new instance always
        /// calls GetTokens.
        /// </summary>
        private DateTime? AccessTokenExpiration { get; set; }

        private static string Api => "api";
        private static string Apiversion => "v1";
        /// <summary>
        /// Stays 0 until ValidateConfigSettings reads CurrentDivision; GetRequest, PostRequest and
        /// PutRequest put it into every data URL.
        /// </summary>
        private int Division { get; set; }

        /// <summary>
        /// Used for posting bookings.
        /// </summary>
        public ExactOnlineWebservice(OAuthConfig config)
        {
            // RedirectUrl is not set by this constructor, so the login methods need the other one.
            _Config = config;

            Validation.EnableBtwCode();
            Validation.EnableJournalCode();
            Validation.EnableCustomerCard();

            // Turns on the booking fields the base class validates before a booking reaches
            // DoBookingService.
            Name = SoftwareService.ExactOnline_Webservice;
            Validation.EnableDescription();
            Validation.EnableCustomerCard();
            Validation.EnableAmountBookingRule();
            Validation.EnableRelationCity();
            Validation.EnableRelationCountry();
            Validation.EnableRelationSearchCode();
            Validation.EnableRelationStreet();
            Validation.EnableJournalCode();
        }

        /// <summary>
        /// Used for the login flow: RedirectUrl comes from the request, and no booking validations
        /// are enabled here.
        /// </summary>
        public ExactOnlineWebservice(OAuthConfig config, HttpRequest request)
        {
            Name = SoftwareService.ExactOnline_Webservice;
            _Config = config;
            // The same value is sent both in the authorisation URL and in the code exchange in
            // GetRefreshToken.
            RedirectUrl = request.GetCallBackUrl();
        }

        /// <summary>
        /// Refreshes the access token when needed and returns a valid result without any request
        /// while the stored expiry is still in the future.
        /// </summary>
        private async Task<Result> AuthorizeRequest()
        {
            var result = new Result();
            result.Valid = true;

            // Refreshes when no expiry is known yet or the expiry has passed; a failed refresh
            // leaves AccessTokenExpiration unchanged, so the next call tries again.
            if (!AccessTokenExpiration.HasValue || AccessTokenExpiration.Value <= DateTime.Now)
            {
                var responseRefresh = await GetTokens();
                if (responseRefresh.Valid)
                {
                    // expires_in arrives as a number of seconds: a response of "600" at 10:00:00
                    // sets the expiry to 10:10:00 local time.
                    AccessTokenExpiration = DateTime.Now.AddSeconds(double.Parse(responseRefresh.Result));
                }
                else
                {
                    result.Valid = false;
                    result.Errors.AddRange(responseRefresh.Errors);
                    result.Errors.Add("Er is iets foutgegaan met het authoriseren");
                }
            }

            return result;
        }

        /// <summary>
        /// Trades the stored refresh token for a new access token; on success Result holds
        /// expires_in as text for AuthorizeRequest to parse.
        /// </summary>
        private async Task<CalvadorResult<string>> GetTokens()
        {
            var result = new CalvadorResult<string>();
            result.Valid = true;

            var values = new Dictionary<string, string>
            {
                {"grant_type", "refresh_token" },
                {"refresh_token", _Config.RefreshToken},
                {"client_id", _Config.ClientID },
                {"client_secret", _Config.ClientSecret }
            };

            var content = new FormUrlEncodedContent(values);

            // The token endpoint sits on ApiUrl, so an ApiUrl override in app settings also moves
            // token refreshes.
            var msg = new HttpRequestMessage(HttpMethod.Post, Urls.ApiUrl + "/" + Api + "/oauth2/token");
            msg.Content = content;
            var response = await Client.SendAsync(msg);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                // The response is read dynamically; the dynamic assignments below convert the JSON
                // values to string.
                dynamic responseJson = JsonConvert.DeserializeObject(responseString);
                result.Result = responseJson.expires_in;
                AccessToken = responseJson.access_token;
                // The refresh token is replaced by the one just returned, so the old one is not
                // used again; the event below lets the caller store it.
                _Config.RefreshToken = responseJson.refresh_token;

                OnOauthRefreshToken(this, EventArgs.Empty);
            }
            else
            {
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij het aanvragen van vernieuwen tokens bij de webservice");
            }
            return result;
        }

        /// <summary>
        /// Returns the refresh token currently held, which after any refresh is the newest one.
        /// </summary>
        public string GetRefreshToken()
        {
            return _Config.RefreshToken;
        }

        /// <summary>
        /// Exchanges the authorisation code from the login redirect for a refresh token; nothing is
        /// stored on the instance, so the caller must put the returned token into the config.
        /// </summary>
        public async Task<CalvadorResult<string>> GetRefreshToken(string code)
        {
            var result = new CalvadorResult<string>();
            result.Valid = true;

            // Same token endpoint as GetTokens, but with the authorization_code grant.
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, Urls.ApiUrl + "/" + Api + "/oauth2/token");

            // redirect_uri repeats RedirectUrl because the token endpoint compares it with the one
            // sent in the authorisation URL.
            var values = new Dictionary<string, string>
            {
                {"grant_type", "authorization_code" },
                { "code", code },
                {"redirect_uri", this.RedirectUrl },
                {"client_id", _Config.ClientID },
                {"client_secret", _Config.ClientSecret }
            };

            var content = new FormUrlEncodedContent(values);
            requestMessage.Content = content;
            var response = await Client.SendAsync(requestMessage);
            var responseString = await response.Content.ReadAsStringAsync();
            // The body is parsed before the status check so that the error field of a failed
            // response can be reported.
            var responseJson = JsonConvert.DeserializeObject<JObject>(responseString);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                // Only the refresh token is kept; the access token in this response is not stored,
                // so the next AuthorizeRequest gets its own through GetTokens.
                result.Result = responseJson["refresh_token"].ToString();
            }
            else
            {
                // Falls back to an empty string when the body has no error field, so the second
                // error entry can be blank.
                string error = responseJson?["error"]?.ToString() ?? "";
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij het opvragen van tokens");
                result.Errors.Add(error);
            }

            return result;
        }

        /// <summary>
        /// Builds the login URL on the fixed AuthUrl; force_login=1 is sent with every call, and
        /// the provider redirects back to RedirectUrl with a code for GetRefreshToken.
        /// </summary>
        public string GetAuthorisationUrl()
        {
            return Urls.AuthUrl + "/" + Api + "/oauth2/auth?client_id=" + _Config.ClientID + "&redirect_uri=" + RedirectUrl + "&response_type=code&force_login=1";
        }

        /// <summary>
        /// Checks the VAT code of each rule one after another; rules without Btw are skipped, and
        /// the errors of all failing rules are collected before returning.
        /// </summary>
        private async Task<Result> CheckVatCodeBookingrules(List<BookingRule> bookingRules)
        {
            var result = new Result();
            result.Valid = true;

            foreach (var bookingRule in bookingRules)
            {
                if (bookingRule.Btw != null)
                {
                    var vatresult = await CheckVatCode(bookingRule.Btw.Code);

                    if (!vatresult.Valid)
                    {
                        result.Valid = false;
                        result.Errors.AddRange(vatresult.Errors);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Confirms a VAT code exists by looking up its ID; a code already in the cache is valid
        /// without a request.
        /// </summary>
        private async Task<Result> CheckVatCode(string vatcode)
        {
            var result = new Result();
            result.Valid = true;

            if (this.CheckedVatCodes.ContainsKey(vatcode))
            {
                result.Valid = true;
                return result;
            }

            var requestMessage = new RequestMessage();
            requestMessage.Service = "vat";
            requestMessage.FilterField = vatcode;
            requestMessage.SelectField = "ID";
            requestMessage.WhereField = "Code";
            // These fields become "vat/VATCodes?$filter=Code eq'<code>'&$select=ID" in GetRequest.
            requestMessage.Endpoint = "VATCodes";

            var request = await GetRequest(requestMessage);

            if (!request.Valid)
            {
                result.Valid = false;
                result.Errors.Add("bij btwcode " + vatcode + " opvragen fout");
            }
            else
            {
                // Only a found code is cached, so a failed one is looked up again next time.
                this.CheckedVatCodes.Add(vatcode, request.Result);
            }

            return result;
        }

        /// <summary>
        /// Confirms the journal code exists and caches its ID; DoChecks calls this once per
        /// booking.
        /// </summary>
        private async Task<Result> CheckJournalCode(string journalCode)
        {
            var result = new Result();
            result.Valid = true;

            if (this.CheckedJournalCodes.ContainsKey(journalCode))
            {
                result.Valid = true;
                return result;
            }

            var requestMessage = new RequestMessage();
            requestMessage.Service = "financial";
            requestMessage.Endpoint = "Journals";
            requestMessage.FilterField = journalCode;
            requestMessage.SelectField = "ID";
            requestMessage.WhereField = "Code";

            var request = await GetRequest(requestMessage);

            if (!request.Valid)
            {
                result.Valid = false;
                result.Errors.Add("bij dagboek  " + journalCode + " opvragen fout");
            }
            else
            {
                // Only a found code is cached, so a failed one is looked up again next time.
                this.CheckedJournalCodes.Add(journalCode, request.Result);
            }

            return result;
        }

        /// <summary>
        /// Checks each rule's ledger in turn; once a ledger has been found, later rules with the
        /// same ledger hit the cache.
        /// </summary>
        private async Task<Result> CheckLedgerBookingrules(List<BookingRule> bookingRules)
        {
            var result = new Result();
            result.Valid = true;

            foreach (var bookingRule in bookingRules)
            {
                var ledgerresult = await CheckLedger(bookingRule.Ledger);

                if (!ledgerresult.Valid)
                {
                    result.Valid = false;
                    result.Errors.AddRange(ledgerresult.Errors);
                }
            }

            return result;
        }

        /// <summary>
        /// With customerCard true this checks the booking's customer card code against the same
        /// ledger accounts endpoint and cache as the rule ledgers.
        /// </summary>
        private async Task<Result> CheckLedger(string ledger, bool customerCard = false)
        {
            var result = new Result();
            result.Valid = true;

            if (this.CheckedLedgerCodes.ContainsKey(ledger))
            {
                result.Valid = true;
                if (!customerCard)
                {
                    result.Errors.Add("Grootboek nummer " + ledger + " komt niet voor");
                }
                else
                {
                    string errorBookingtype = "Verkoopboek";
                    if (BookingType == BookingType.Purchase)
                    {
                        errorBookingtype = "Inkoopboek";
                    }
                    result.Errors.Add(errorBookingtype + " nummer " + ledger + " komt niet voor");
                }
                return result;
            }

            var requestMessage = new RequestMessage();
            requestMessage.Service = "financial";
            requestMessage.Endpoint = "GLAccounts";
            requestMessage.FilterField = ledger;
            requestMessage.SelectField = "ID";
            requestMessage.WhereField = "Code";

            var request = await GetRequest(requestMessage);

            // TryAdd is used because another check running at the same time may already have added
            // this ledger; the first value added is kept.
            if (request.Valid)
            {
                this.CheckedLedgerCodes.TryAdd(ledger, request.Result);
            }
            else
            {
                result.Valid = false;
                result.Errors.Add("bij opvragen grootboek inkoopboek/verkoopboek " + ledger + " fout");
            }

            return result;
        }

        /// <summary>
        /// Looks up the relation by code; an invalid result here means not found or failed, and
        /// DoChecks then tries to create the relation.
        /// </summary>
        private async Task<Result> CheckCustomer(string customerCard)
        {
            var result = new Result();
            result.Valid = true;

            if (this.CheckedContacts.ContainsKey(customerCard))
            {
                result.Valid = true;
                result.Errors.Add("Klant nummer " + customerCard + " komt niet voor");
                return result;
            }

            var requestMessage = new RequestMessage();
            requestMessage.Service = "crm";
            requestMessage.Endpoint = "Accounts";
            requestMessage.FilterField = customerCard;
            requestMessage.SelectField = "ID";
            requestMessage.WhereField = "Code";
            // Account codes are matched at 18 characters: GetRequest left-pads the code with
            // spaces, e.g. "123" becomes 15 spaces followed by "123".
            requestMessage.FieldLength = 18;

            var request = await GetRequest(requestMessage);

            if (request.Valid)
            {
                this.CheckedContacts.Add(customerCard, request.Result);
            }
            else
            {
                result.Valid = false;
                result.Errors.Add("bij opvragen klant nummer " + customerCard + " fout");
            }
            return result;
        }

        /// <summary>
        /// Creates the relation as an account; Result is not set, and the new ID is kept only in
        /// CheckedContacts.
        /// </summary>
        private async Task<CalvadorResult<Guid>> AddCustomer(Booking booking)
        {
            var result = new CalvadorResult<Guid>();
            result.Valid = true;

            var postMessage = new PostMessage();
            postMessage.Service = "crm";
            postMessage.Endpoint = "Accounts";
            // The JSON marks the account as supplier for purchases and sets Status for sales, as
            // built in Createaccountant.
            postMessage.JSON = Createaccountant(booking.Relation, this.BookingType);

            var postResult = await PostRequest(postMessage);

            if (!postResult.Valid)
            {
                result.Valid = false;
                result.Errors.AddRange(postResult.Errors);
                result.Errors.Add("fout bij aanmaken klant");
            }
            else
            {
                // Caching the new ID under the relation code lets CreateDocument and the booking
                // builders fill the account or supplier field.
                this.CheckedContacts.Add(booking.Relation.Code, postResult.Result);
            }

            return result;
        }

        /// <summary>
        /// Creates the document record that the attachment and the entry are linked to; Result
        /// holds the document ID from the Created response.
        /// </summary>
        private async Task<CalvadorResult<Guid>> AddDocument(Booking booking)
        {
            var result = new CalvadorResult<Guid>();
            result.Valid = true;

            var postMessage = new PostMessage();
            postMessage.Service = "documents";
            postMessage.Endpoint = "Documents";
            // Subject, type and account come from CreateDocument, which reads the account ID from
            // CheckedContacts.
            postMessage.JSON = CreateDocument(booking);

            var postResult = await PostRequest(postMessage);

            if (!postResult.Valid)
            {
                result.Valid = false;
                result.Errors.AddRange(postResult.Errors);
                result.Errors.Add("fout bij aanmaken document");
            }
            else
            {
                result.Result = postResult.Result;
            }

            return result;
        }

        /// <summary>
        /// Uploads the attachment bytes as base64 under the given document; Result is left unset.
        /// </summary>
        private async Task<CalvadorResult<Guid>> AddDocumentAttachment(Booking booking, Guid DocumentId)
        {
            var result = new CalvadorResult<Guid>();
            result.Valid = true;

            var postMessage = new PostMessage();
            postMessage.Service = "documents";
            postMessage.Endpoint = "DocumentAttachments";
            postMessage.JSON = CreateDocumentAttachment(booking, DocumentId);

            var postResult = await PostRequest(postMessage);

            if (!postResult.Valid)
            {
                result.Valid = false;
                result.Errors.AddRange(postResult.Errors);
                result.Errors.Add("fout bij aanmaken documentbijlage");
            }

            return result;
        }

        /// <summary>
        /// Runs every lookup a booking needs and fills the caches the JSON builders read; creates
        /// the relation when only the relation lookup failed.
        /// </summary>
        private async Task<Result> DoChecks(Booking booking)
        {
            var result = new Result();
            result.Valid = true;

            // All five lookups start at once and are awaited together. Results are read only after
            // WhenAll, so .Result does not block. The two ledger checks share the ledger cache,
            // which is therefore a ConcurrentDictionary.
            var journalCode = CheckJournalCode(booking.JournalCode);
            var ledgerbookingrules = CheckLedgerBookingrules(booking.BookingRules);
            var vatcodebookingrules = CheckVatCodeBookingrules(booking.BookingRules);
            var ledgerCustomercard = CheckLedger(booking.CustomerCard, true);
            var ContactCustomercard = CheckCustomer(booking.Relation.Code);

            var tasks = new List<Task>() { ledgerCustomercard, journalCode, ledgerbookingrules, vatcodebookingrules, ContactCustomercard };
            await Task.WhenAll(tasks);

            // A failed relation lookup does not block the booking; it only leads to AddCustomer,
            // and only when the four other checks all passed.
            if (ledgerCustomercard.Result.Valid && ledgerbookingrules.Result.Valid && vatcodebookingrules.Result.Valid && journalCode.Result.Valid)
            {
                if (!ContactCustomercard.Result.Valid)
                {
                    // Once created, the relation ID is cached, so the booking built next gets the
                    // new ID.
                    var resultAddCustomer = await AddCustomer(booking);
                    if (!resultAddCustomer.Valid)
                    {
                        result.Valid = false;
                        result.Errors.AddRange(resultAddCustomer.Errors);
                    }
                }
            }
            else
            {
                // The relation check's errors are not added here, since a missing relation is
                // handled by creating it.
                result.Valid = false;
                result.Errors.AddRange(ledgerCustomercard.Result.Errors);
                result.Errors.AddRange(ledgerbookingrules.Result.Errors);
                result.Errors.AddRange(vatcodebookingrules.Result.Errors);
                result.Errors.AddRange(journalCode.Result.Errors);
            }

            return result;
        }

        /// <summary>
        /// Runs an OData GET that filters one field on one value and returns the Guid of the first
        /// entry found; the answer is parsed as XML.
        /// </summary>
        private async Task<CalvadorResult<Guid>> GetRequest(RequestMessage requestMessage)
        {
            var result = new CalvadorResult<Guid>();
            result.Valid = true;

            // Pads the value to FieldLength, doubles single quotes as OData string literals need,
            // then URL-escapes it: O'Brien becomes O''Brien and then O%27%27Brien.
            var filterValue = Uri.EscapeDataString((FillLengthWithSpaces(requestMessage.FilterField, requestMessage.FieldLength) ?? string.Empty).Replace("'", "''"));
            // For a journal lookup this gives
            // ApiUrl/api/v1/<Division>/financial/Journals?$filter=Code eq'<code>'&$select=ID.
            var uri = string.Format("{0}/{1}/{2}/{3}/{4}/{5}?$filter={6} eq'{7}'&$select={8}", Urls.ApiUrl, Api, Apiversion, Division, requestMessage.Service, requestMessage.Endpoint, requestMessage.WhereField, filterValue, requestMessage.SelectField);

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, uri);
            httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            var webResponse = await Client.SendAsync(httpRequestMessage);
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                var xmlDocument = new XmlDocument();
                // With no resolver the parser does not fetch external resources that the response
                // document may point to.
                xmlDocument.XmlResolver = null;

                using (var responseStream = await webResponse.Content.ReadAsStreamAsync())
                {
                    xmlDocument.Load(responseStream);
                }

                var root = xmlDocument.DocumentElement;
                XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlDocument.NameTable);
                xmlnsManager.AddNamespace("base", string.Format("https://start.exactonline.nl/api/v1/{0}/{1}/", Division, requestMessage.Service));
                xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");
                xmlnsManager.AddNamespace("d", "http://schemas.microsoft.com/ado/2007/08/dataservices");

                // Matches every element named id in any namespace, so the prefixes registered
                // above are not needed for this query.
                var idNodes = root.SelectNodes("//*[local-name()='id']", xmlnsManager); // focus at node with '<id'

                // An Atom feed carries its own id before any entry, so index 0 is the feed and
                // index 1 the first matching entry; only one id means no match.
                if (idNodes.Count > 1)
                {
                    var id = idNodes[1].InnerText;
                    // An entry id ends in "(guid'<value>')": start skips the five characters of
                    // "guid'" and end stops at "')", leaving the bare Guid text.
                    var start = id.IndexOf("guid") + 5;
                    var end = id.IndexOf("')");
                    var guid = id.Substring(start, end - start);

                    if (!string.IsNullOrEmpty(guid))
                    {
                        result.Result = new Guid(guid);
                        result.Valid = true;
                    }
                }
                else
                {
                    // Reported as not found with the field and value looked up; callers treat this
                    // the same as a failed request.
                    result.Valid = false;
                    result.Errors.Add("Bij " + requestMessage.Service + "/" + requestMessage.Endpoint + " Bij opvragen " + requestMessage.WhereField + " waarde " + requestMessage.FilterField);
                }
            }
            else
            {
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij het opvragen van webapi " + requestMessage.Service + "/" + requestMessage.Endpoint);
            }

            return result;
        }

        /// <summary>
        /// POSTs JSON to the given service and endpoint and returns the Guid of the created entity,
        /// read from the id of the XML response.
        /// </summary>
        private async Task<CalvadorResult<Guid>> PostRequest(PostMessage postMessage)
        {
            var result = new CalvadorResult<Guid>();
            result.Valid = true;

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, string.Format("{0}/{1}/{2}/{3}/{4}/{5}", Urls.ApiUrl, Api, Apiversion, Division, postMessage.Service, postMessage.Endpoint));

            // The header is set on this request, not on the shared static client that other
            // requests read at the same time. Without it, a POST or PUT may first wait for a
            // 100-continue reply before sending the body.
            requestMessage.Headers.ExpectContinue = false;
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            requestMessage.Content = new StringContent(postMessage.JSON, Encoding.UTF8, "application/json");

            var response = await Client.SendAsync(requestMessage);

            // Only 201 Created counts as success; any other status returns the response body as a
            // second error entry.
            if (response.StatusCode != HttpStatusCode.Created)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij het sturen naar " + postMessage.Service + "/" + postMessage.Endpoint);
                result.Errors.Add(responseString);
            }
            else
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;

                using (var responseStream = await response.Content.ReadAsStreamAsync())
                {
                    xmlDocument.Load(responseStream);
                }

                var root = xmlDocument.DocumentElement;
                XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlDocument.NameTable);
                xmlnsManager.AddNamespace("base", string.Format("https://start.exactonline.nl/api/v1/{0}/{1}/", Division, postMessage.Service));
                xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");
                xmlnsManager.AddNamespace("d", "http://schemas.microsoft.com/ado/2007/08/dataservices");
                var idNodes = root.SelectNodes("//*[local-name()='id']", xmlnsManager); // focus at node with '<id'
                // A single created entity comes back as one entry with one id, so exactly one id
                // is required here; the Guid is cut out as in GetRequest.
                if (idNodes.Count == 1)
                {
                    var id = idNodes[0].InnerText;
                    var start = id.IndexOf("guid") + 5;
                    var end = id.IndexOf("')");
                    var guid = id.Substring(start, end - start);

                    if (!string.IsNullOrEmpty(guid))
                    {
                        result.Result = new Guid(guid);
                        result.Valid = true;
                    }
                }
                else
                {
                    result.Valid = false;
                    result.Errors.Add("Er is iets fout gegaan bij het sturen naar " + postMessage.Service + "/" + postMessage.Endpoint + " en het verkrijgen van een guid");
                }
            }

            return result;
        }

        /// <summary>
        /// Updates an existing entity by its Guid; success is 204 No Content, and the body is read
        /// only for the error text.
        /// </summary>
        private async Task<Result> PutRequest(PutMessage putMessage)
        {
            var result = new CalvadorResult<Guid>();
            result.Valid = true;

            // The key goes in OData form, e.g. .../purchaseentry/PurchaseEntries(guid'<id>').
            var requestMessage = new HttpRequestMessage(HttpMethod.Put, string.Format("{0}/{1}/{2}/{3}/{4}/{5}(guid'{6}')", Urls.ApiUrl, Api, Apiversion, Division, putMessage.Service, putMessage.Endpoint, putMessage.Guid));

            // As in PostRequest, the header is set per request so the shared client is not
            // changed.
            requestMessage.Headers.ExpectContinue = false;
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            requestMessage.Content = new StringContent(putMessage.JSON, Encoding.UTF8, "application/json");

            var response = await Client.SendAsync(requestMessage);

            if (response.StatusCode != HttpStatusCode.NoContent)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij het sturen naar " + putMessage.Service + "/" + putMessage.Endpoint);
                result.Errors.Add(responseString);
            }

            return result;
        }

        /// <summary>
        /// Describes one lookup for GetRequest; FieldLength 0, the default, means the filter value
        /// is not padded.
        /// </summary>
        private class RequestMessage
        {
            public string Service { get; set; }
            public string Endpoint { get; set; }
            public string SelectField { get; set; }
            public string WhereField { get; set; }
            public string FilterField { get; set; }
            public int FieldLength { get; set; }
        }

        /// <summary>
        /// The JSON must already be serialised; PostRequest sends it unchanged as UTF-8.
        /// </summary>
        private class PostMessage
        {
            public string Service { get; set; }
            public string Endpoint { get; set; }
            public string JSON { get; set; }
        }

        /// <summary>
        /// Guid names the entity that PutRequest updates in place.
        /// </summary>
        private class PutMessage
        {
            public string Service { get; set; }
            public string Endpoint { get; set; }
            public Guid Guid { get; set; }
            public string JSON { get; set; }
        }

        /// <summary>
        /// Base URLs; ApiUrl is read from app settings on every access and falls back to the public
        /// host when the key is absent.
        /// </summary>
        private class ExacttOnlineUrls
        {
            public string ApiUrl => System.Configuration.ConfigurationManager.AppSettings["ExactOnlineApiUrl"] ?? "https://start.exactonline.nl";

            /// <summary>
            /// Fixed host for the login page, not taken from app settings.
            /// </summary>
            public string AuthUrl => "https://start.exactonline.nl";
        }

        /// <summary>
        /// Body of the PUT that links a document to an entry; the property names here become the
        /// JSON field names.
        /// </summary>
        public class UpdateAttachment
        {
            public Guid Document { get; set; }
        }

        /// <summary>
        /// Body that creates a document; Account stays Guid.Empty when the relation ID is not
        /// cached.
        /// </summary>
        public class Document
        {
            public string Subject { get; set; }
            public string Type { get; set; }
            public Guid Account { get; set; }
        }

        public class DocumentAttachment
        {
            public string Attachment { get; set; }
            public Guid Document { get; set; }
            public string FileName { get; set; }
        }

        /// <summary>
        /// Body that creates a relation account, filled by Createaccountant.
        /// </summary>
        public class Accountant
        {
            public string AddressLine1 { get; set; }
            public string AddressLine2 { get; set; }
            public string ChamberOfCommerce { get; set; }
            public string City { get; set; }
            public string Code { get; set; }
            public string Email { get; set; }
            public string Name { get; set; }
            public string SearchCode { get; set; }
            public string Phone { get; set; }
            public Boolean IsSupplier { get; set; }
            public string Status { get; set; }
            public string Country { get; set; }
        }

        /// <summary>
        /// Purchase entry body; EntryNumber and InvoiceNumber both hold the parsed invoice number.
        /// </summary>
        public class ExactOnlinePurchaseBooking
        {
            public string Description { get; set; }
            public DateTime EntryDate { get; set; }
            public int EntryNumber { get; set; }
            public int InvoiceNumber { get; set; }
            public int ReportingPeriod { get; set; }
            public int ReportingYear { get; set; }
            public string Journal { get; set; }
            public Guid Supplier { get; set; }
            public List<ExactOnlinePurchaseBookingLine> PurchaseEntryLines { get; set; } = new List<ExactOnlinePurchaseBookingLine>();
        }

        /// <summary>
        /// Sales entry body; its lines use the same line type as purchase entries.
        /// </summary>
        public class ExactOnlineSalesBooking
        {
            public string Description { get; set; }
            public DateTime EntryDate { get; set; }
            public int EntryNumber { get; set; }
            public int InvoiceNumber { get; set; }
            public int ReportingPeriod { get; set; }
            public int ReportingYear { get; set; }
            public string Journal { get; set; }
            public Guid Customer { get; set; }
            public List<ExactOnlinePurchaseBookingLine> SalesEntryLines { get; set; } = new List<ExactOnlinePurchaseBookingLine>();
        }

        public class ExactOnlinePurchaseBookingLine
        {
            public double VATAmountFC { get; set; }
            public double AmountFC { get; set; }
            public string Description { get; set; }
            public string CostCenter { get; set; }
            public Guid GLAccount { get; set; }
            public double Quantity { get; set; }
            public string VATCode { get; set; }
        }

        /// <summary>
        /// One static client is shared by every instance and call, so authorization is set per
        /// request and never on DefaultRequestHeaders.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Posts the sales or purchase entry built from the cached IDs; Result holds the new
        /// entry's Guid for linking an attachment.
        /// </summary>
        private async Task<CalvadorResult<Guid>> AddBooking(Booking booking)
        {
            var result = new CalvadorResult<Guid>();
            result.Valid = true;

            var postMessage = new PostMessage();

            switch (this.BookingType)
            {
                case BookingType.Sales:
                    postMessage.Service = "salesEntry";
                    postMessage.Endpoint = "SalesEntries";
                    postMessage.JSON = CreateSalesBooking(booking);
                    break;

                case BookingType.Purchase:
                    postMessage.Service = "purchaseentry";
                    postMessage.Endpoint = "PurchaseEntries";
                    postMessage.JSON = CreatePurchaseBooking(booking);
                    break;
            }
            
            var postResult = await PostRequest(postMessage);

            if (!postResult.Valid)
            {
                result.Valid = false;
                result.Errors.AddRange(postResult.Errors);
                result.Errors.Add("fout bij aanmaken boeking");
            }
            else
            {
                result.Result = postResult.Result;
            }

            return result;
        }

        /// <summary>
        /// Links the uploaded document to the entry through a PUT on the entry with the document
        /// ID.
        /// </summary>
        private async Task<Result> AddBookingAttachment(Guid bookingId, Guid documentId)
        {
            var result = new Result();
            result.Valid = true;

            var putMessage = new PutMessage();
            putMessage.Guid = bookingId;

            putMessage.JSON = CreateUpdatebookingAttachment(documentId);
            switch (this.BookingType)
            {
                case BookingType.Sales:
                    putMessage.Service = "salesEntry";
                    putMessage.Endpoint = "SalesEntries";
                    break;

                case BookingType.Purchase:
                    putMessage.Service = "purchaseentry";
                    putMessage.Endpoint = "PurchaseEntries";
                    break;
            }

            var postResult = await PutRequest(putMessage);

            if (!postResult.Valid)
            {
                result.Valid = false;
                result.Errors.AddRange(postResult.Errors);
                result.Errors.Add("fout bij koppelen bijlage boeking");
            }

            return result;
        }

        /// <summary>
        /// Entry point from the base class: authorizes first, and no booking request is sent when
        /// the token refresh fails.
        /// </summary>
        protected override async Task<Result> DoBookingService(Booking booking)
        {
            var bookingResult = new Result();
            bookingResult.Valid = true;

            var authorisationResult = await AuthorizeRequest();

            if (authorisationResult.Valid)
            {
                // Sales and purchase share one path; any other booking type falls through the
                // switch and returns the initial valid result.
                switch (this.BookingType)
                {
                    case BookingType.Sales:
                        bookingResult = await DoGenericBooking(booking);
                        break;

                    case BookingType.Purchase:
                        bookingResult = await DoGenericBooking(booking);
                        break;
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
        /// Order matters: checks fill the caches, the entry is posted, and only then are document,
        /// attachment and link created, each step only after the one before succeeded.
        /// </summary>
        private async Task<Result> DoGenericBooking(Booking booking)
        {
            var result = new Result();
            result.Valid = true;

            var checkResult = await DoChecks(booking);

            if (!checkResult.Valid)
            {
                result.Valid = false;
                result.Errors.AddRange(checkResult.Errors);
            }
            else
            {
                var bookingResult = await AddBooking(booking);

                if (!bookingResult.Valid)
                {
                    result.Valid = false;
                    result.Errors.AddRange(bookingResult.Errors);
                }
                else
                {
                    // Without an attachment the booking ends after the entry is posted.
                    if (booking.Attachment != null)
                    {
                        var document = await AddDocument(booking);
                        if (document.Valid)
                        {
                            var attachment = await AddDocumentAttachment(booking, document.Result);
                            if (attachment.Valid)
                            {
                                // If the attachment or link fails, the entry itself stays posted
                                // while the result is marked invalid.
                                var bookingAttachement = await AddBookingAttachment(bookingResult.Result, document.Result);
                                if (!bookingAttachement.Valid)
                                {
                                    result.Valid = false;
                                    result.Errors.AddRange(bookingAttachement.Errors);
                                }
                            }
                            else
                            {
                                result.Valid = false;
                                result.Errors.AddRange(attachment.Errors);
                            }
                        }
                        else
                        {
                            result.Valid = false;
                            result.Errors.AddRange(document.Errors);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Serialises only the document ID for the PUT on the entry.
        /// </summary>
        private string CreateUpdatebookingAttachment(Guid documentId)
        {
            var updateAttachment = new UpdateAttachment();
            updateAttachment.Document = documentId;
            var json = JsonConvert.SerializeObject(updateAttachment);
            return json;
        }

        /// <summary>
        /// Builds the document JSON; the subject is the booking description and the account comes
        /// from the relation cache.
        /// </summary>
        private string CreateDocument(Booking b)
        {
            var document = new Document();
            document.Subject = b.Description;
            // Purchase bookings get type "20" and every other booking type gets "10".
            document.Type = BookingType == BookingType.Purchase ? "20" : "10";

            if (this.CheckedContacts.ContainsKey(b.Relation.Code))
            {
                document.Account = this.CheckedContacts[b.Relation.Code];
            }

            var json = JsonConvert.SerializeObject(document);
            return json;
        }

        /// <summary>
        /// The file name is the booking description plus ".pdf", and the bytes are base64-encoded
        /// into the JSON.
        /// </summary>
        private string CreateDocumentAttachment(Booking b, Guid documentId)
        {
            var documentAttachment = new DocumentAttachment();
            documentAttachment.FileName = b.Description + ".pdf";
            documentAttachment.Attachment = Convert.ToBase64String(b.Attachment);

            documentAttachment.Document = documentId;
            var json = JsonConvert.SerializeObject(documentAttachment);
            return json;
        }

        /// <summary>
        /// Maps the booking's relation to account JSON; every field is copied as it is except the
        /// address lines.
        /// </summary>
        private string Createaccountant(Relation relation, BookingType bookingtype)
        {
            var accountant = new Accountant();
            accountant.City = relation.City;
            accountant.Code = relation.Code;
            accountant.AddressLine1 = relation.Street + " " + relation.HouseNumber;
            accountant.AddressLine2 = relation.ZipCode ?? "";
            accountant.Email = relation.Email;
            accountant.Name = relation.Name;
            accountant.Phone = relation.Telephone;
            accountant.SearchCode = relation.SearchCode;
            accountant.Country = relation.Country;

            // Purchase relations become suppliers; for other booking types IsSupplier stays false
            // and Status is set to "C".
            if (bookingtype == BookingType.Purchase)
            {
                accountant.IsSupplier = true;
            }
            else
            {
                accountant.Status = "C";
            }

            var json = JsonConvert.SerializeObject(accountant);
            return json;
        }

        /// <summary>
        /// Builds the purchase entry JSON; ledger and supplier Guids come from the caches that
        /// DoChecks filled.
        /// </summary>
        private string CreatePurchaseBooking(Booking booking)
        {
            var exactOnlineBooking = new ExactOnlinePurchaseBooking();
            // int.Parse throws FormatException when the invoice number is not a plain integer,
            // e.g. "2024-001".
            exactOnlineBooking.EntryNumber = int.Parse(booking.InvoiceNumber);
            // InvoiceDate must have a value, or .Value throws. The period is the month (1 to 12)
            // and the year is the calendar year of the invoice date. The entry date is the book
            // date from SetBookDate, or the invoice date when none is set.
            exactOnlineBooking.ReportingPeriod = booking.InvoiceDate.Value.Month;
            exactOnlineBooking.ReportingYear = booking.InvoiceDate.Value.Year;
            exactOnlineBooking.Journal = booking.JournalCode;
            exactOnlineBooking.InvoiceNumber = int.Parse(booking.InvoiceNumber);
            exactOnlineBooking.EntryDate = BookDate ?? booking.InvoiceDate.Value;
            exactOnlineBooking.Description = booking.Description;

            if (this.CheckedContacts.ContainsKey(booking.Relation.Code))
            {
                exactOnlineBooking.Supplier = this.CheckedContacts[booking.Relation.Code];
            }

            // One entry line per booking rule; the rule's own description is not used, as every
            // line carries the booking description.
            foreach (var bookingrule in booking.BookingRules)
            {
                var purchaseBookingLine = new ExactOnlinePurchaseBookingLine();
                // VAT amount and code are set only when the rule has a VAT price; otherwise the
                // amount stays 0 and the code null.
                if (bookingrule.Btw?.Price != null)
                {
                    purchaseBookingLine.VATAmountFC = Convert.ToDouble(bookingrule.Btw.Price.Value);
                    purchaseBookingLine.VATCode = bookingrule.Btw.Code;
                }

                if (!string.IsNullOrEmpty(bookingrule.ProjectCode))
                    purchaseBookingLine.CostCenter = bookingrule.ProjectCode;

                purchaseBookingLine.Description = booking.Description;
                purchaseBookingLine.Quantity = Convert.ToDouble(bookingrule.Amount);

                // A ledger missing from the cache leaves GLAccount as Guid.Empty.
                if (this.CheckedLedgerCodes.ContainsKey(bookingrule.Ledger))
                    purchaseBookingLine.GLAccount = this.CheckedLedgerCodes[bookingrule.Ledger];

                // The line amount is the price without VAT; PriceExclusive must have a value, or
                // .Value throws.
                purchaseBookingLine.AmountFC = Convert.ToDouble(bookingrule.PriceExclusive.Value);

                exactOnlineBooking.PurchaseEntryLines.Add(purchaseBookingLine);
            }

            var json = JsonConvert.SerializeObject(exactOnlineBooking);
            return json;
        }

        /// <summary>
        /// Same mapping as CreatePurchaseBooking, but the relation goes into Customer and the lines
        /// into SalesEntryLines.
        /// </summary>
        private string CreateSalesBooking(Booking booking)
        {
            var exactOnlineBooking = new ExactOnlineSalesBooking();
            exactOnlineBooking.EntryNumber = int.Parse(booking.InvoiceNumber);
            exactOnlineBooking.ReportingPeriod = booking.InvoiceDate.Value.Month;
            exactOnlineBooking.ReportingYear = booking.InvoiceDate.Value.Year;
            exactOnlineBooking.Journal = booking.JournalCode;
            exactOnlineBooking.InvoiceNumber = int.Parse(booking.InvoiceNumber);
            exactOnlineBooking.EntryDate = BookDate ?? booking.InvoiceDate.Value;
            exactOnlineBooking.Description = booking.Description;

            if (this.CheckedContacts.ContainsKey(booking.Relation.Code))
                exactOnlineBooking.Customer = this.CheckedContacts[booking.Relation.Code];

            foreach (var bookingrule in booking.BookingRules)
            {
                // Sales lines reuse the purchase line type, so both kinds of entry send the same
                // line fields.
                var salesBookingline = new ExactOnlinePurchaseBookingLine();
                if (bookingrule.Btw?.Price != null)
                {
                    salesBookingline.VATAmountFC = Convert.ToDouble(bookingrule.Btw.Price.Value);
                    salesBookingline.VATCode = bookingrule.Btw.Code;
                }

                if (!string.IsNullOrEmpty(bookingrule.ProjectCode))
                    salesBookingline.CostCenter = bookingrule.ProjectCode;

                salesBookingline.Description = booking.Description;
                salesBookingline.Quantity = Convert.ToDouble(bookingrule.Amount);

                if (this.CheckedLedgerCodes.ContainsKey(bookingrule.Ledger))
                    salesBookingline.GLAccount = this.CheckedLedgerCodes[bookingrule.Ledger];

                salesBookingline.AmountFC = Convert.ToDouble(bookingrule.PriceExclusive.Value);

                exactOnlineBooking.SalesEntryLines.Add(salesBookingline);
            }

            var json = JsonConvert.SerializeObject(exactOnlineBooking);
            return json;
        }

        /// <summary>
        /// Left-pads a value with spaces up to the given length, e.g. "42" with length 5 gives "
        /// 42".
        /// </summary>
        private string FillLengthWithSpaces(string field, int length)
        {
            // Length 0 means no padding, and the field, even null, is returned unchanged.
            if (length == 0)
            {
                return field;
            }

            // A field longer than length gives a negative count, so the loop does not run and the
            // field comes back unchanged.
            int missingChars = length - field.Length;
            string valueToReturn = string.Empty;

            for (int i = 0; i < missingChars; i++)
            {
                valueToReturn += " ";
            }

            valueToReturn = valueToReturn + field;

            return valueToReturn;
        }

        /// <summary>
        /// Checks that a refresh token exists, refreshes the access token and reads the user's
        /// current division into Division, which all data URLs need.
        /// </summary>
        public override async Task<Result> ValidateConfigSettings()
        {
            var response = new Result();
            response.Valid = true;

            // Without a refresh token, no token request is made and the user is asked to sign in
            // again.
            if (string.IsNullOrEmpty(_Config.RefreshToken))
            {
                response.Valid = false;
                response.Errors.Add("Geen tokens aanwezig. Opnieuw aanmelden bij instellingen/boekhouden");
                return response;
            }

            // A failed token refresh is reported as it is; no request is sent without a token.
            var authorisation = await AuthorizeRequest();
            if (!authorisation.Valid)
            {
                response.Valid = false;
                response.Errors.AddRange(authorisation.Errors);
                return response;
            }

            // The current/Me endpoint needs no division, which is why it can be read before
            // Division is known.
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, Urls.ApiUrl + "/" + Api + "/" + Apiversion + "/current/Me/?$select=CurrentDivision");
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            var webResponse = await Client.SendAsync(requestMessage);
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;

                using (var responseStream = await webResponse.Content.ReadAsStreamAsync())
                {
                    xmlDocument.Load(responseStream);
                }

                var root = xmlDocument.DocumentElement;
                XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlDocument.NameTable);
                xmlnsManager.AddNamespace("base", "https://start.exactonline.nl/api/v1/current/");
                xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");
                xmlnsManager.AddNamespace("d", "http://schemas.microsoft.com/ado/2007/08/dataservices");

                // Unlike GetRequest, this query uses the d prefix registered above to find the
                // CurrentDivision element.
                var divisionNode = root.SelectNodes("//d:CurrentDivision", xmlnsManager);

                if (divisionNode.Count > 0)
                {
                    // If the response has no CurrentDivision, Division keeps its previous value
                    // and the result is still valid.
                    Division = int.Parse(divisionNode[0].InnerText);
                }
            }
            else
            {
                response.Valid = false;
                response.Errors.Add("Fout opvragen bij division");
            }

            return response;
        }

        /// <summary>
        /// A null book date makes the booking builders fall back to the invoice date as the entry
        /// date.
        /// </summary>
        public void SetBookDate(DateTime? bookDate)
        {
            BookDate = bookDate;
        }

        /// <summary>
        /// Returns a valid result without any request; the stored tokens stay as they are.
        /// </summary>
        public Task<Result> RevokeToken()
        {
            return Task.FromResult(new Result { Valid = true });
        }
    }
}
