/*
 * Books sales and purchase entries into an online accounting API over OAuth. It first checks the
 * codes a booking uses, then posts the booking as one JSON document. A booking goes from
 * DoBookingService to AuthorizeRequest, which refreshes the access token when none is known or it
 * has expired, and then to DoGenericBooking, which runs DoChecks and only then AddBooking.
 * DoChecks fills per-instance caches of journal, ledger and VAT lookups, and the JSON builders
 * read the journal's gross flag and the ledgers' quantity and weight rules from those caches, so
 * they rely on the checks having run first. Every data request goes through one shared HttpClient
 * and carries the bearer token and the company id that ValidateConfigSettings looks up; the nested
 * classes mirror the JSON sent and received.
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
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;



namespace AccountancyBookingLibrary.Services.WebService
{
    /// <summary>
    /// Each instance keeps its own token, company id, book date and lookup caches, so one instance
    /// serves one configuration; nothing in the class clears the caches, so a cached result lasts
    /// as long as the instance.
    /// </summary>
    class AccountviewWebservice : BookingService, IWebService, IHasBookDate, IOAuthService, IHasSendAttachment
    {

        #region Private Members
        /// <summary>
        /// Set only through SetBookDate; the JSON builders cast it to DateTime, so writing a
        /// booking or customer while it is null throws InvalidOperationException before any request
        /// is sent.
        /// </summary>
        private DateTime? BookDate = null;
        /// <summary>
        /// Filled by GetTokens on each refresh and sent as the bearer token on every data request;
        /// GetRefreshToken(string) does not set it.
        /// </summary>
        private string AccessToken { get; set; }
        /// <summary>
        /// Its OAuthConfig.RefreshToken is read and overwritten by GetTokens, so this object always
        /// carries the newest refresh token this instance received.
        /// </summary>
        private AccountviewdWebServiceConfig Config { get; }
        private readonly AccountviewUrls Urls = new AccountviewUrls();
        /// <summary>
        /// Set only by the constructor that takes an HttpRequest; GetAuthorisationUrl and
        /// GetRefreshToken(string) both read it, so the same redirect URI goes out in both steps.
        /// </summary>
        private string RedirectUrl { get; }
        /// <summary>
        /// Local time after which the access token is no longer used; while it is null, the first
        /// AuthorizeRequest call refreshes.
        /// </summary>
        private DateTime? AccessTokenExpiration { get; set; }

    
        /// <summary>
        /// Id of the company chosen in ValidateConfigSettings, the only place it is assigned;
        /// GetRequest, PostRequest and PutRequest send it as the x-company header.
        /// </summary>
        private string Companyheader { get; set; }


        /// <summary>
        /// One HttpClient shared by every instance; the token and company headers are set on each
        /// HttpRequestMessage rather than on the client, so instances with different accounts do
        /// not overwrite each other's headers.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        #endregion

        #region Events
        /// <summary>
        /// Raised after each successful token refresh, when Config.OAuthConfig.RefreshToken already
        /// holds the new refresh token, so a subscriber can store it.
        /// </summary>
        public event EventHandler OauthRefreshToken;
        protected void OnOauthRefreshToken(object sender, EventArgs e)
        {
            // The sender parameter is ignored; subscribers always receive this instance as sender.
            OauthRefreshToken?.Invoke(this, e);
        }

        #endregion

        #region Constructor
        public AccountviewWebservice(AccountviewdWebServiceConfig config)
        {
            this.Name = SoftwareService.Accountview_Webservice;
            this.Config = config;
            // These three Validation calls and SetFieldDictionary run only in this constructor,
            // not in the one taking an HttpRequest.
            Validation.EnableBtwCode();
            Validation.EnableJournalCode();
            Validation.EnableCustomerCard();
            // The field dictionaries must be filled before any JSON is built; an empty dictionary
            // would give a definition without fields.
            SetFieldDictionary();
        }

        /// <summary>
        /// Used for the authorisation flow: it takes the redirect URL from the incoming request,
        /// and it neither fills the field dictionaries nor calls the Validation methods.
        /// </summary>
        public AccountviewWebservice(AccountviewdWebServiceConfig config, HttpRequest request)
        {
            this.Name = SoftwareService.Accountview_Webservice;
            this.Config = config;
            this.RedirectUrl = request.GetCallBackUrl();
        }

        #endregion
        /// <summary>
        /// CheckLedger maps QTY_MAND and WGT_MAND to this enum by subtracting one: 1 gives Required
        /// (0), 2 gives Rejected (1), 3 gives Optional (2).
        /// </summary>
        enum AccountviewledgerAmountWeightCodes { Required = 0, Rejected, Optional }




        /// <summary>
        /// Field name to one-letter field type, one dictionary each for DJ_LINE, DJ_PAGE, CONTACT
        /// and USR_LINK definitions; the row builders add their values in the order these are
        /// filled.
        /// </summary>
        private readonly Dictionary<string, string> DJ_Line_DefinitionsFields = new Dictionary<string, string>();
        private readonly Dictionary<string, string> DJ_Page_DefinitionsFields = new Dictionary<string, string>();
        private readonly Dictionary<string, string> Customer_DefinitionsFields = new Dictionary<string, string>();
        private readonly Dictionary<string, string> USR_LINK_DefinitionsFields = new Dictionary<string, string>();


        /// <summary>
        /// Journal code to lookup result, failed lookups included; both DJ row builders read the
        /// gross flag from here, so the journal must have been checked before the booking JSON is
        /// built.
        /// </summary>
        private readonly Dictionary<string, AccountViewJournal> CheckedJournalCodes = new Dictionary<string, AccountViewJournal>();
        /// <summary>
        /// Only ledgers found in the API are stored, so a missing ledger or a failed request is
        /// looked up again on the next check; the detail row builder reads every rule's ledger from
        /// here.
        /// </summary>
        private readonly ConcurrentDictionary<string, AccountViewLedger> CheckedLedgerCodes = new ConcurrentDictionary<string, AccountViewLedger>();
        /// <summary>
        /// VAT code to found or not found; failed requests are stored as false too, so that code is
        /// not requested again on this instance.
        /// </summary>
        private readonly Dictionary<string, bool> CheckedVatCodes = new Dictionary<string, bool>();
        /// <summary>
        /// Relation codes already looked up or created on this instance; DoChecks removes a code
        /// again when its update or creation failed.
        /// </summary>
        private readonly List<string> CheckedCustomers = new List<string>();

        /// <summary>
        /// Fills each dictionary only while it is empty, so a repeated call adds nothing and cannot
        /// throw on duplicate keys. CreateDefinitionFields turns the entries into field lists in
        /// enumeration order, and each row builder adds its values in that same order, so a field
        /// added, removed or moved here needs the matching change in its row builder.
        /// </summary>
        private void SetFieldDictionary()
        {
            // Every dictionary belongs to its instance, so instances made at the same time on
            // different threads do not fill one dictionary together.
            if (DJ_Page_DefinitionsFields.Count == 0)
            {
                // DJ_PAGE fields, matched by position to CreateDJPageAccountviewDataTable: row id,
                // journal, relation, invoice, description, gross flag, date, total and period.
                DJ_Page_DefinitionsFields.Add("RowId", "C");
                DJ_Page_DefinitionsFields.Add("DJ_CODE", "C");
                DJ_Page_DefinitionsFields.Add("SUB_NR", "C");
                DJ_Page_DefinitionsFields.Add("INV_NR", "C");
                DJ_Page_DefinitionsFields.Add("HDR_DESC", "C");
                DJ_Page_DefinitionsFields.Add("GROSS_FLG", "L");
                DJ_Page_DefinitionsFields.Add("TRN_DATE", "T");
                DJ_Page_DefinitionsFields.Add("TGT_BAL", "N");
                DJ_Page_DefinitionsFields.Add("PERIOD", "N");
            }

            if (DJ_Line_DefinitionsFields.Count == 0)
            {
                // DJ_LINE fields, matched by position to CreateDJPageAccountviewDataDetailTable;
                // HeaderId ties each line to the page row.
                DJ_Line_DefinitionsFields.Add("RowId", "C");
                DJ_Line_DefinitionsFields.Add("HeaderId", "C");
                DJ_Line_DefinitionsFields.Add("TRN_DESC", "C");
                DJ_Line_DefinitionsFields.Add("AMOUNT", "N");
                DJ_Line_DefinitionsFields.Add("ACCT_NR", "C");
                DJ_Line_DefinitionsFields.Add("VAT_CODE", "C");
                DJ_Line_DefinitionsFields.Add("VAT_AMT", "N");
                DJ_Line_DefinitionsFields.Add("TRN_QTY", "N");
                DJ_Line_DefinitionsFields.Add("TRN_WGT", "N");
            }

            if (Customer_DefinitionsFields.Count == 0)
            {
                // CONTACT fields in the order of CreateCustomerAccountviewDataTable; an update
                // appends DEB_SHOW or CRED_SHOW after SRC_CODE.
                Customer_DefinitionsFields.Add("RowId", "C");
                Customer_DefinitionsFields.Add("SUB_NR", "C");
                Customer_DefinitionsFields.Add("ADDRESS1", "C");
                Customer_DefinitionsFields.Add("ACCT_NAME", "C");
                Customer_DefinitionsFields.Add("BANK_ACCT", "C");
                Customer_DefinitionsFields.Add("CITY", "C");
                Customer_DefinitionsFields.Add("IBAN_NR", "C");
                Customer_DefinitionsFields.Add("VAT_NR", "C");
                Customer_DefinitionsFields.Add("ACCT_NR", "C");
                Customer_DefinitionsFields.Add("SRC_CODE", "C");
            }


            if (USR_LINK_DefinitionsFields.Count == 0)
            {
                // USR_LINK fields in the order of CreateUSR_LINKAccountviewDataTable.
                USR_LINK_DefinitionsFields.Add("RowId", "C");
                USR_LINK_DefinitionsFields.Add("HeaderId", "C");
                USR_LINK_DefinitionsFields.Add("LINK_FILE", "C");
                USR_LINK_DefinitionsFields.Add("FILE_DATA", "C");
            }
        }

        #region CallBack

        /// <summary>
        /// Builds the URL the user is sent to for consent, asking for the read and update scopes;
        /// the code then returned to RedirectUrl is exchanged by GetRefreshToken(string).
        /// </summary>
        public string GetAuthorisationUrl()
        {
            return $"{Urls.AuthUrl}?response_type=code&client_id={ Config.OAuthConfig.ClientID}&redirect_uri={RedirectUrl}&scope=readaccountviewdata%20updateaccountviewdata&state=calvador";
        }




        #endregion

        #region Validate

        /// <summary>
        /// Checks that a refresh token exists, refreshes the access token when needed and lists the
        /// companies. It picks the first company when no company code is configured, otherwise the
        /// one whose Code matches, and stores that company's Id in Companyheader for later data
        /// requests.
        /// </summary>
        public override async Task<Result> ValidateConfigSettings()
        {
            Result response = new Result { Valid = true };
            //Check aanwezigheid tokens
            if (string.IsNullOrEmpty(Config.OAuthConfig.RefreshToken))
            {
                response.Valid = false;
                response.Errors.Add("Geen tokens aanwezig. Opnieuw aanmelden bij instellingen/boekhouden");
                return response;
            }
            await AuthorizeRequest();
            //Connectie controle
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, Urls.ApiUrl + "/companies/");
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            var webResponse = await Client.SendAsync(requestMessage);
            var responseString = await webResponse.Content.ReadAsStringAsync();
            // Only an OK body is a company list; an error body is not parsed.
            var responseResult = webResponse.StatusCode == HttpStatusCode.OK ? JsonConvert.DeserializeObject<List<CompanyResult>>(responseString) : null;

            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                CompanyResult found = null;
                // With no configured code and an empty company list, found stays null and the
                // error names an empty code.
                if (string.IsNullOrEmpty(Config.CompanyCode))
                {
                    if (responseResult.Count > 0)
                    {
                        found = responseResult[0];
                    }
                }
                else
                {
                    // Codes are compared with ordinal equality, so a difference in case or spacing
                    // counts as not found.
                    found = responseResult.Where(w => w.Code == Config.CompanyCode).FirstOrDefault();
                }
                if (found == null)
                {
                    response.Valid = false;
                    response.Errors.Add($"Ondernemingscode { Config.CompanyCode} niks gevonden");

                }
                else
                {
                    Companyheader = found.Id;
                }
            }
            else
            {
                response.Valid = false;
                response.Errors.Add("Fout opvragen webapi bij ondernemingscode");
            }
            return response;
        }

        /// <summary>
        /// Returns the refresh token now in the config, which GetTokens replaces on every refresh.
        /// </summary>
        public string GetRefreshToken()
        {
            return Config.OAuthConfig.RefreshToken;
            
        }

        /// <summary>
        /// Exchanges an authorisation code for tokens and hands back only the refresh token in
        /// Result; the access token and expiry in the response are not stored, and Config is left
        /// unchanged.
        /// </summary>
        public async Task<CalvadorResult<string>> GetRefreshToken(string code)
        {
            CalvadorResult<string> result = new CalvadorResult<string>() { Valid = true };

            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, Urls.ApiUrl + "/token");

            var values = new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "redirect_uri", RedirectUrl},
                { "client_id", Config.OAuthConfig.ClientID},
                { "client_secret", Config.OAuthConfig.ClientSecret}
            };
            var content = new FormUrlEncodedContent(values);
            requestMessage.Content = content;
            var response = await Client.SendAsync(requestMessage);
            var responseString = await response.Content.ReadAsStringAsync();
            // The body is parsed before the status check so the error property of a failed
            // response can be reported.
            JObject responseJson = JsonConvert.DeserializeObject<JObject>(responseString);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // set tokens / expire dates

                result.Result = responseJson["refresh_token"].ToString();
            }
            else
            {
                // A body without an "error" property gives an empty error text.
                var error = responseJson?["error"]?.ToString() ?? "";
                result.Valid = false;
                result.Errors.Add($"Er is iets fout gegaan bij het opvragen van tokens");
                result.Errors.Add(error);
            }
            return result;
        }

        /// <summary>
        /// Must be given a value before a booking or customer is written, because the JSON builders
        /// cast BookDate to DateTime.
        /// </summary>
        public void SetBookDate(DateTime? bookDate)
        {
            BookDate = bookDate;
        }

        /// <summary>
        /// No request is made: revoking always reports success and leaves the tokens in Config as
        /// they are.
        /// </summary>
        public Task<Result> RevokeToken()
        {
            return Task.FromResult(new Result { Valid = true });
        }

        #endregion
        #region Private

        /// <summary>
        /// Authorises first, then books sales and purchase the same way; for any other BookingType
        /// nothing is sent and the result stays valid.
        /// </summary>
        protected override async Task<Result> DoBookingService(Booking booking)
        {
            Result bookingResult = new Result { Valid = true };
            Result authorisationResult = await AuthorizeRequest();
            if (authorisationResult.Valid)
            {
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
        /// Refreshes only when no expiry is known or the expiry has passed; calls before then reuse
        /// AccessToken. expires_in is read as seconds, so a response of 3600 sets the expiry one
        /// hour after the refresh.
        /// </summary>
        private async Task<Result> AuthorizeRequest()
        {
            Result result = new Result { Valid = true };
            if (!AccessTokenExpiration.HasValue || AccessTokenExpiration.Value <= DateTime.Now)
            {
                var responseRefresh = await GetTokens();
                if (responseRefresh.Valid)
                {
                    AccessTokenExpiration = DateTime.Now.AddSeconds(Double.Parse(responseRefresh.Result));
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
        /// Trades the stored refresh token for a new access token and refresh token. On success it
        /// sets AccessToken, overwrites Config.OAuthConfig.RefreshToken, raises OauthRefreshToken
        /// and returns expires_in as text for AuthorizeRequest to parse; on failure none of these
        /// change.
        /// </summary>
        private async Task<CalvadorResult<string>> GetTokens()
        {
            CalvadorResult<string> result = new CalvadorResult<string>() { Valid = true };
            var values = new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", Config.OAuthConfig.RefreshToken},
                { "client_id", Config.OAuthConfig.ClientID},
                { "client_secret", Config.OAuthConfig.ClientSecret}
            };
            var content = new FormUrlEncodedContent(values);

            var msg = new HttpRequestMessage(HttpMethod.Post, Urls.ApiUrl + "/token");
            msg.Content = content;
            // send post
            var response = await Client.SendAsync(msg);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                // set tokens / expire dates
                var responseString = await response.Content.ReadAsStringAsync();
                dynamic responseJson = JsonConvert.DeserializeObject(responseString);
                result.Result = responseJson.expires_in;
                AccessToken = responseJson.access_token;
                // The new refresh token is in the config before the event is raised, so
                // subscribers read the new value from Config.
                Config.OAuthConfig.RefreshToken = responseJson.refresh_token;

                this.OnOauthRefreshToken(this, EventArgs.Empty);
            }
            else
            {
                result.Valid = false;
                result.Errors.Add($"Er is iets fout gegaan bij het aanvragen van vernieuwen tokens bij de webservice");
            }
            return result;
        }

        /// <summary>
        /// The booking is posted only when every check passed; check errors and posting errors end
        /// up in one result.
        /// </summary>
        private async Task<Result> DoGenericBooking(Booking booking)
        {
            Result result = new Result() { Valid = true };

            Result checkResult = await DoChecks(booking);
            if (!checkResult.Valid)
            {
                result.Valid = false;
                result.Errors.AddRange(checkResult.Errors);
            }
            else
            {
                //add booking
                Result bookingResult = await AddBooking(booking);
                if (!bookingResult.Valid)
                {
                    result.Valid = false;
                    result.Errors.AddRange(bookingResult.Errors);
                }
            }


            return result;
        }

        /// <summary>
        /// Posts the DJ2 document built by CreateDJPageAccountview; on failure the API's response
        /// body is kept among the errors, followed by a general message.
        /// </summary>
        private async Task<Result> AddBooking(Booking booking)
        {

            Result result = new Result() { Valid = true };
            string json = CreateDJPageAccountview(booking);

            var postResult = await PostRequest(json);
            if (!postResult.Valid)
            {
                result.Valid = false;
                result.Errors.AddRange(postResult.Errors);
                result.Errors.Add($"fout bij aanmaken boeking");
            }


            return result;
        }


        #region Methods to speed up running requests

        /// <summary>
        /// Validates journal, ledgers, VAT codes and the relation before posting. The relation step
        /// runs only when the customer-card ledger, rule ledgers and VAT codes all passed, and only
        /// once per relation code per instance; the journal result is added afterwards in every
        /// case, so its errors appear next to ledger or VAT errors.
        /// </summary>
        private async Task<Result> DoChecks(Booking booking)
        {
            Result result = new Result() { Valid = true };
            // check journal code

            var journalCode = CheckJournalCode(booking.JournalCode);
            // The four checks start before the await, so their web requests overlap. The two ledger
            // checks share the ledger cache, which is therefore a ConcurrentDictionary.
            var ledgerbookingrules = CheckLedgerBookingrules(booking.BookingRules);
            var vatcodebookingrules = CheckVatCodeBookingrules(booking.BookingRules);
            var ledgerCustomercard = CheckLedger(booking.CustomerCard, true);

            List<Task> tasks = new List<Task>
            {
                ledgerCustomercard,
                journalCode,
                ledgerbookingrules,
                vatcodebookingrules
            };

            // Result is read only after this await, so every check has finished when its outcome
            // is used.
            await Task.WhenAll(tasks);

        
            if (ledgerCustomercard.Result.Valid && ledgerbookingrules.Result.Valid && vatcodebookingrules.Result.Valid)
            {
                // check klant code
                // er werd al per klant gecheckt
                if (!CheckedCustomers.Contains(booking.Relation.Code))
                {
                    // The code is marked before the lookups, so another booking for the same
                    // relation on this instance skips them; it is removed again below when an
                    // update or creation failed.
                    CheckedCustomers.Add(booking.Relation.Code);

                    //check relatie
                    string businessObject = "AP1";
                    // The relation is first looked up in the object matching the booking type: AP1
                    // for purchase, AR1 for sales.
                    if (this.BookingType == BookingType.Sales)
                    {
                        businessObject = "AR1";
                    }
                    // A relation found in the matching object needs no further action.
                    CalvadorResult<AccountViewContact> resultGetCustomer = await CheckCustomer(booking.Relation, businessObject);
                    if (!resultGetCustomer.Valid)
                    {
                        result.Errors.AddRange(result.Errors);

                        // Not found there, so the relation is searched in the other object: AR1
                        // for purchase, AP1 for sales.
                        businessObject = "AR1";
                        if (this.BookingType == BookingType.Sales)
                        {
                            businessObject = "AP1";
                        }

                        resultGetCustomer = await CheckCustomer(booking.Relation, businessObject);


                        if (resultGetCustomer.Valid)
                        {
                            //wel een customerRel
                            if (BookingType == BookingType.Purchase)
                            {
                                // inkoopboek mag er nog niet zijn
                                if (!resultGetCustomer.Result.CRED_SHOW)
                                {
                                    // The relation exists only on the other side: its account
                                    // number becomes the booking's customer card, and the update
                                    // writes CRED_SHOW as true to the object it was found in, so
                                    // it also shows as creditor.
                                    booking.CustomerCard = resultGetCustomer.Result.ACCT_NR;
                                    Result resultUpdateCustomer = await UpdateCustomer(booking, businessObject);
                                    if (!resultUpdateCustomer.Valid)
                                    {
                                        result.Valid = false;
                                        result.Errors.AddRange(resultUpdateCustomer.Errors);
                                    }
                                }
                            }
                            else
                            {
                                // For sales the same happens with DEB_SHOW; a relation that
                                // already shows on this side is left unchanged.
                                if (!resultGetCustomer.Result.DEB_SHOW)
                                {
                                    booking.CustomerCard = resultGetCustomer.Result.ACCT_NR;
                                    Result resultUpdateCustomer = await UpdateCustomer(booking, businessObject);
                                    if (!resultUpdateCustomer.Valid)
                                    {
                                        result.Valid = false;
                                        result.Errors.AddRange(resultUpdateCustomer.Errors);
                                    }
                                }
                            }
                        }
                        else
                        {
                            //fout relatie niet gevonden
                            Result resultAddCustomer = await AddCustomer(booking);
                            if (!resultAddCustomer.Valid)
                            {
                                // A failed creation makes the check invalid, so nothing is booked
                                // for a relation that does not exist.
                                result.Valid = false;
                                result.Errors.AddRange(resultAddCustomer.Errors);
                            }
                        }
                    }
                    // A relation whose update or creation failed is checked again next time.
                    if (!result.Valid)
                        CheckedCustomers.Remove(booking.Relation.Code);
                }
            }
            else
            {
                // A failing ledger or VAT check skips the relation step, and the errors of all
                // three checks are returned.
                result.Valid = false;
                result.Errors.AddRange(ledgerCustomercard.Result.Errors);
                result.Errors.AddRange(ledgerbookingrules.Result.Errors);
                result.Errors.AddRange(vatcodebookingrules.Result.Errors);
            }


            // The journal check is reported on its own, so its errors are added whatever the other
            // checks gave.
            if (!journalCode.Result.Valid)
            {
                result.Valid = false;
                result.Errors.AddRange(journalCode.Result.Errors);
            }


            return result;
        }

        /// <summary>
        /// Checks the rules one after another, so a VAT code repeated in the rules is requested
        /// once and then read from CheckedVatCodes; rules without Btw are skipped.
        /// </summary>
        private async Task<Result> CheckVatCodeBookingrules(List<BookingRule> bookingRules)
        {
            Result result = new Result { Valid = true };
            foreach (var bookingRule in bookingRules)
            {
                if(bookingRule.Btw != null)
                {
                    Result vatresult = await CheckVatCode(bookingRule.Btw.Code);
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
        /// Looks up the code in VA1 with an exact match on the value padded to two characters, so
        /// "A" is sent as "A ". The code counts as found when at least one VAT entry comes back;
        /// only the count is used.
        /// </summary>
        private async Task<Result> CheckVatCode(string vatcode)
        {
            Result result = new Result { Valid = true };

            if (CheckedVatCodes.ContainsKey(vatcode))
            {
                result.Valid = CheckedVatCodes[vatcode];
                if (!result.Valid)
                {
                    result.Errors.Add($"bij btwcode {vatcode}  niks gevonden");
                }
                return result;
            }

            var requestMessage = new RequestMessage()
            {
                BusinessObject = "VA1",
                FilterField = vatcode,
                SelectField = "VAT.VAT_CODE",
                WhereField = "VAT_CODE",
                FieldLength = 2
            };

            var request = await GetRequest(requestMessage);
            if (request.Valid)
            {
                VATResult vatResponse = JsonConvert.DeserializeObject<VATResult>(request.Result);
                if (vatResponse.VAT.Count == 0)
                {
                    result.Valid = false;
                    result.Errors.Add($"bij btwcode {vatcode}  niks gevonden");
                }

            }
            else
            {
                result.Valid = false;
                result.Errors.Add($"bij btwcode {vatcode} opvragen fout");
            }

            // Add cannot meet an existing key here, because a cached code returned early above and
            // the rules are checked one at a time.
            CheckedVatCodes.Add(vatcode, result.Valid);
            return result;
        }

        /// <summary>
        /// Looks up the journal in DJ1 by DJ_CODE padded to three characters and caches the result
        /// together with the journal's GROSS_FLG, which later decides whether line amounts include
        /// VAT.
        /// </summary>
        private async Task<Result> CheckJournalCode(string journalCode)
        {
            Result result = new Result { Valid = true };
            if (CheckedJournalCodes.ContainsKey(journalCode))
            {
                result.Valid = CheckedJournalCodes[journalCode].valid;
                if (!result.Valid)
                {
                    result.Errors.Add($"bij dagboek {journalCode} nummer niks gevonden");
                }
                return result;
            }
            var requestMessage = new RequestMessage()
            {
                BusinessObject = "DJ1",
                FilterField = journalCode,
                SelectField = "DAILY.DJ_CODE,DAILY.GROSS_FLG",
                WhereField = "DJ_CODE",
                FieldLength = 3
            };

            var request = await GetRequest(requestMessage);
            AccountViewJournal accountViewJournal = new AccountViewJournal();
            if (request.Valid)
            {
                DAILYResult dailyResponse = JsonConvert.DeserializeObject<DAILYResult>(request.Result);
                if (dailyResponse.DAILY.Count == 0)
                {
                    result.Valid = false;
                    result.Errors.Add($"bij dagboek {journalCode} nummer niks gevonden");
                }
                else
                {
                    accountViewJournal.GrossFlag = dailyResponse.DAILY[0].GROSS_FLG;
                }
            }
            else
            {
                result.Valid = false;
                result.Errors.Add($"bij dagboek  {journalCode} opvragen fout");

            }

            accountViewJournal.valid = result.Valid;
            // The entry is cached whether found or not; a journal that was not found stays invalid
            // in the cache and fails every later check on this instance.
            CheckedJournalCodes.Add(journalCode, accountViewJournal);


            return result;
        }

        /// <summary>
        /// Checks each rule's ledger in turn and collects the message of every failing ledger
        /// instead of stopping at the first.
        /// </summary>
        private async Task<Result> CheckLedgerBookingrules(List<BookingRule> bookingRules)
        {
            Result result = new Result { Valid = true };
            foreach (var bookingRule in bookingRules)
            {
                //booking rules ledger
                Result ledgerresult = await CheckLedger(bookingRule.Ledger);
                if (!ledgerresult.Valid)
                {
                    result.Valid = false;
                    result.Errors.AddRange(ledgerresult.Errors);
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up an account in GL1, padded to ten characters, and records whether it demands,
        /// rejects or allows a quantity and a weight. customerCard only changes the wording of the
        /// not-found message: Verkoopboek for sales, Inkoopboek for purchase.
        /// </summary>
        private async Task<Result> CheckLedger(string ledger, bool customerCard = false)
        {
            Result result = new Result { Valid = true };

            if (CheckedLedgerCodes.ContainsKey(ledger))
            {
                result.Valid = CheckedLedgerCodes[ledger].valid;
                if (!result.Valid)
                {
                    if (!customerCard)
                    {
                        result.Errors.Add($"Grootboek nummer {ledger} komt niet voor");
                    }
                    else
                    {
                        var errorBookingtype = "Verkoopboek";
                        if (BookingType == BookingType.Purchase)
                        {
                            errorBookingtype = "Inkoopboek";
                        }
                        result.Errors.Add($"{errorBookingtype} nummer {ledger} komt niet voor");
                    }
                }
                return result;
            }

            AccountViewLedger accountViewLedger = new AccountViewLedger();

            var requestMessage = new RequestMessage()
            {
                BusinessObject = "GL1",
                FilterField = ledger,
                SelectField = "LEDGER.ACCT_NR,LEDGER.QTY_MAND,LEDGER.WGT_MAND",
                WhereField = "ACCT_NR",
                FieldLength = 10
            };

            var request = await GetRequest(requestMessage);
            if (request.Valid)
            {
                LedgerResult ledgerResponse = JsonConvert.DeserializeObject<LedgerResult>(request.Result);
                if (ledgerResponse.LEDGER.Count == 0)
                {
                    result.Valid = false;
                    if (!customerCard)
                    {
                        result.Errors.Add($"Grootboek nummer {ledger} komt niet voor");
                    }
                    else
                    {
                        var errorBookingtype = "Verkoopboek";
                        if (BookingType == BookingType.Purchase)
                        {
                            errorBookingtype = "Inkoopboek";
                        }
                        result.Errors.Add($"{errorBookingtype} nummer {ledger} komt niet voor");
                    }
                }
                else
                {
                    // QTY_MAND and WGT_MAND arrive as doubles; truncated to int and lowered by one
                    // they give the enum value, so 3 becomes Optional.
                    accountViewLedger.Amount = (AccountviewledgerAmountWeightCodes)((Int32)ledgerResponse.LEDGER[0].QTY_MAND - 1);
                    accountViewLedger.Weight = (AccountviewledgerAmountWeightCodes)((Int32)ledgerResponse.LEDGER[0].WGT_MAND - 1);
                    // TryAdd, because the customer-card check and the rule checks run at the same
                    // time and may look up the same ledger; the first stored entry stays and a
                    // later one is dropped.
                    CheckedLedgerCodes.TryAdd(ledger, accountViewLedger);
                }
            }
            else
            {
                result.Valid = false;
                result.Errors.Add($"bij opvragen grootboek inkoopboek/verkoopboek {ledger} fout");
            }

            // Setting valid after TryAdd still reaches the cached entry, since the dictionary
            // holds this same object.
            accountViewLedger.valid = result.Valid;

            return result;
        }

        /// <summary>
        /// Looks up the relation code, padded to ten characters, in the given contact object and
        /// returns its CRED_SHOW, DEB_SHOW and ACCT_NR. A relation that is not found and a failed
        /// request both come back invalid, so DoChecks treats them alike.
        /// </summary>
        private async Task<CalvadorResult<AccountViewContact>> CheckCustomer(Relation relation, string businessObject)
        {
            CalvadorResult<AccountViewContact> result = new CalvadorResult<AccountViewContact> { Valid = true };

            var requestMessage = new RequestMessage()
            {
                BusinessObject = businessObject,
                FilterField = relation.Code,
                SelectField = "CONTACT.SUB_NR,CONTACT.CRED_SHOW,CONTACT.DEB_SHOW,CONTACT.ACCT_NR",
                WhereField = "SUB_NR",
                FieldLength = 10
            };

            var request = await GetRequest(requestMessage);
            if (request.Valid)
            {
                CustomerResult customerResponse = JsonConvert.DeserializeObject<CustomerResult>(request.Result);
                if (customerResponse.CONTACT.Count == 0)
                {
                    result.Valid = false;
                    result.Errors.Add($"bij klant {relation.Code} nummer niks gevonden");
                }
                else
                {
                    AccountViewContact accountViewContact = new AccountViewContact();

                    accountViewContact.CRED_SHOW = customerResponse.CONTACT[0].CRED_SHOW;
                    accountViewContact.DEB_SHOW = customerResponse.CONTACT[0].DEB_SHOW;
                    accountViewContact.ACCT_NR = customerResponse.CONTACT[0].ACCT_NR;
                    result.Result = accountViewContact;
                }
            }
            else
            {
                result.Valid = false;
                result.Errors.Add($"bij klant opvragen fout");
            }



            return result;
        }

        /// <summary>
        /// Creates the relation with POST in the object for the booking type, AP1 for purchase and
        /// AR1 for sales, using booking.CustomerCard as its ACCT_NR.
        /// </summary>
        private async Task<Result> AddCustomer(Booking booking)
        {


            Result result = new Result() { Valid = true };

            var businessObject = "AP1";
            if (this.BookingType == BookingType.Sales)
            {
                businessObject = "AR1";
            }
            string json = CreateCustomerAccountview(booking, businessObject);

            var postResult = await PostRequest(json);
            if (!postResult.Valid)
            {
                result.Valid = false;
                result.Errors.AddRange(postResult.Errors);
                result.Errors.Add($"fout bij aanmaken klant");
            }


            return result;
        }

        /// <summary>
        /// Writes the relation back with PUT to the object it was found in, adding DEB_SHOW or
        /// CRED_SHOW as true so it also appears on this booking's side.
        /// </summary>
        private async Task<Result> UpdateCustomer(Booking booking, string businessObject)
        {


            Result result = new Result() { Valid = true };

            string json = CreateCustomerAccountview(booking, businessObject, true);

            var postResult = await PutRequest(json);
            if (!postResult.Valid)
            {
                result.Valid = false;
                result.Errors.AddRange(postResult.Errors);
                result.Errors.Add($"fout bij updaten klant");
            }


            return result;
        }


        #endregion

        #region general requests

        /// <summary>
        /// Builds one accountviewdata GET with PageSize 1, the selected fields and an exact-match
        /// filter on WhereField. The filter value is padded with spaces to FieldLength and then
        /// URL-escaped, so journal "V" with length 3 is sent as "V%20%20". With getAll the filter
        /// is dropped and up to 1000 rows are asked for. The raw body is returned for the caller to
        /// deserialize.
        /// </summary>
        private async Task<CalvadorResult<string>> GetRequest(RequestMessage requestMessage, bool getAll = false)
        {
            CalvadorResult<string> result = new CalvadorResult<string>() { Valid = true };

            string uri = $"{Urls.ApiUrl}/accountviewdata?BusinessObject={requestMessage.BusinessObject}&PageSize=1&Fields={requestMessage.SelectField}&FilterControlSource1={requestMessage.WhereField}&FilterOperator1=EqualsExact&FilterValueType1=C&FilterValue1={Uri.EscapeDataString(FillLengthWithSpaces(requestMessage.FilterField, requestMessage.FieldLength))}&FilterIsListOfValues1=false";
            if (getAll)
            {
                uri = $"{Urls.ApiUrl}/accountviewdata?BusinessObject={requestMessage.BusinessObject}&PageSize=1000&Fields={requestMessage.SelectField}";
            }
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, uri);
            httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            httpRequestMessage.Headers.Add("x-company", Companyheader);
            var webResponse = await Client.SendAsync(httpRequestMessage);
            var responseString = await webResponse.Content.ReadAsStringAsync();

            // Only status 200 counts as success; any other status returns invalid without the
            // response body in the errors.
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                result.Result = responseString;
            }
            else
            {
                result.Valid = false;
                result.Errors.Add($"Er is iets fout gegaan bij het opvragen van webapi {requestMessage.BusinessObject}");
            }

            return result;
        }

        /// <summary>
        /// Sends the JSON document to accountviewdata with POST; any status other than 200 is a
        /// failure, and the response body is kept as the second error so the API's message reaches
        /// the user.
        /// </summary>
        private async Task<Result> PostRequest(string json)
        {
            Result result = new Result() { Valid = true };

            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, Urls.ApiUrl + "/accountviewdata");
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            requestMessage.Headers.Add("x-company", Companyheader);
            requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // send post
            var response = await Client.SendAsync(requestMessage);
            var responseString = await response.Content.ReadAsStringAsync();

            if (response.StatusCode != HttpStatusCode.OK)
            {
                result.Valid = false;
                result.Errors.Add($"Er is iets fout gegaan bij het sturen naar de webapi");
                result.Errors.Add(responseString);
            }
            return result;
        }

        /// <summary>
        /// Works like PostRequest but uses PUT; UpdateCustomer calls it to change an existing
        /// relation.
        /// </summary>
        private async Task<Result> PutRequest(string json)
        {
            Result result = new Result() { Valid = true };

            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Put, Urls.ApiUrl + "/accountviewdata");
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            requestMessage.Headers.Add("x-company", Companyheader);
            requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await Client.SendAsync(requestMessage);
            var responseString = await response.Content.ReadAsStringAsync();

            if (response.StatusCode != HttpStatusCode.OK)
            {
                result.Valid = false;
                result.Errors.Add($"Er is iets fout gegaan bij het sturen naar de webapi");
                result.Errors.Add(responseString);
            }
            return result;
        }

        #endregion

        #region webservice methods

        /// <summary>
        /// Pads on the right to the given length, so "AB" with 3 gives "AB "; a value already that
        /// long or longer is returned unchanged, not cut.
        /// </summary>
        private string FillLengthWithSpaces(string field, int length)
        {
            var nbOfSpaces = length - field.Length;
            for (int m = 0; m < nbOfSpaces; m++)
            {
                field += " ";
            }
            return field;
        }

        /// <summary>
        /// Copies each name and type into a Field in enumeration order; rows built for these
        /// definitions must list their values in that same order.
        /// </summary>
        private static List<Field> CreateDefinitionFields(Dictionary<string, string> input)
        {
            List<Field> newFields = new List<Field>();
            foreach (var item in input)
            {
                Field newField = new Field();
                newField.Name = item.Key;
                newField.FieldType = item.Value;
                newFields.Add(newField);
            }

            return newFields;
        }


        /// <summary>
        /// Serializes one DJ2 document: a DJ_PAGE header row, the DJ_LINE rows and, when the
        /// booking has an attachment, a USR_LINK table as second detail. The definitions and the
        /// data add the USR_LINK part under the same condition, so detail definitions and detail
        /// tables stay at matching positions.
        /// </summary>
        private string CreateDJPageAccountview(Booking booking)
        {

            bool attachement = booking.Attachment != null;

            AccountviewObject accountviewObject = new AccountviewObject
            {
                BusinessObject = "DJ2",
                BookDate = (DateTime)this.BookDate,
                Data = CreateDJPageAccountviewData(booking, attachement),
                Definations = CreateDJPageAccountviewDefinitions(attachement)
            };



            string jsonString = JsonConvert.SerializeObject(accountviewObject);

            return jsonString;
        }

        private Definition CreateUSR_LINKAccountviewDefinitions()
        {
            Definition newDefinition = new Definition("USR_LINK")
            {
                Fields = CreateDefinitionFields(USR_LINK_DefinitionsFields)
            };

            return newDefinition;
        }


        /// <summary>
        /// Detail definitions list DJ_LINE first and USR_LINK second, the same order as DetailData
        /// in CreateDJPageAccountviewData.
        /// </summary>
        private Definations CreateDJPageAccountviewDefinitions(bool attachement)
        {
            Definations d = new Definations();
            Definition definition = new Definition("DJ_PAGE")
            {
                Fields = CreateDefinitionFields(DJ_Page_DefinitionsFields)
            };

            Definition detailDefinition = new Definition("DJ_LINE")
            {
                Fields = CreateDefinitionFields(DJ_Line_DefinitionsFields)
            };

            d.Definition = definition;
            d.DetailDefinitions = new List<Definition>
                {
                    detailDefinition
                };

            if (attachement)
            {
                d.DetailDefinitions.Add(CreateUSR_LINKAccountviewDefinitions());
            }
            return d;
        }

        private DataTable CreateDJPageAccountviewData(Booking b, bool attachement)
        {
            // createTable
            DataTable dataTable = new DataTable();
            dataTable.Data = CreateDJPageAccountviewDataTable(b);
            dataTable.DetailData = new List<Table>();
            dataTable.DetailData.Add(CreateDJPageAccountviewDataDetailTable(b));
            if (attachement)
            {
                dataTable.DetailData.Add(CreateUSR_LINKAccountviewDataTable(b));
            }


            return dataTable;
        }

        /// <summary>
        /// RowId and HeaderId are both "0", tying the link to the single page row. The file name is
        /// DocumentPath, or a fixed default folder when none is configured, followed by invoice
        /// number, an underscore, description and .pdf, with every space removed, including those
        /// in the folder: invoice "F 12" with description "Rent May" ends in "F12_RentMay.pdf".
        /// FILE_DATA holds the attachment bytes as Base64.
        /// </summary>
        private Table CreateUSR_LINKAccountviewDataTable(Booking b)
        {
            Table table = new Table();
            Row row = new Row();
            row.Values.Add("0");
            row.Values.Add("0");
            var documentPath = string.IsNullOrEmpty(Config.DocumentPath) ? "c:\\_accountview\\Documents\\" : Config.DocumentPath;
            row.Values.Add($"{documentPath}{b.InvoiceNumber}_{b.Description}.pdf".Replace(" ", ""));
            row.Values.Add(Convert.ToBase64String(b.Attachment));
            table.Rows.Add(row);
            return table;
        }

        /// <summary>
        /// Builds the single DJ_PAGE row with RowId "0". TGT_BAL is the sum of every rule's
        /// exclusive price and VAT price, skipping null parts: a rule of 100 with VAT 21 plus a
        /// rule of 50 without VAT gives 171. TRN_DATE comes from InvoiceDate, while PERIOD is the
        /// month number of TransactionDate, so month 3 gives 3.
        /// </summary>
        private Table CreateDJPageAccountviewDataTable(Booking b)
        {
            Table table = new Table();
            Row row = new Row();
            row.Values.Add("0");
            row.Values.Add(b.JournalCode);
            row.Values.Add(b.Relation.Code);
            row.Values.Add(b.InvoiceNumber);
            row.Values.Add(b.Description);
            // Read from the cache filled by CheckJournalCode and added as a bool, so it serializes
            // as a JSON boolean.
            row.Values.Add(CheckedJournalCodes[b.JournalCode].GrossFlag);
            // InvoiceDate here and TransactionDate below are cast from nullable, so a booking
            // missing either throws InvalidOperationException.
            row.Values.Add(((DateTime)b.InvoiceDate).ToString("yyyy-MM-ddTHH:mm:ss"));

            decimal? totalPrice = 0;

            foreach (var bookingRule in b.BookingRules)
            {
                if(bookingRule.PriceExclusive != null)
                {
                    totalPrice = totalPrice + bookingRule.PriceExclusive;
                }               
                if (bookingRule.Btw?.Price != null)
                {
                    totalPrice = totalPrice + bookingRule.Btw.Price;
                }
            }
            var period = ((DateTime)b.TransactionDate).Month;

            row.Values.Add(totalPrice.ConvertToDotNumber());
            row.Values.Add(period);

            table.Rows.Add(row);
            return table;
        }

        /// <summary>
        /// Builds one DJ_LINE row per booking rule, with RowId counting up from 0 and HeaderId "0"
        /// pointing to the page row; every line carries the booking's description. AMOUNT is the
        /// exclusive price, plus the VAT price when the journal is gross: 100 with VAT 21 gives 121
        /// in a gross journal and 100 otherwise.
        /// </summary>
        private Table CreateDJPageAccountviewDataDetailTable(Booking b)
        {
            Table table = new Table();
            int i = 0;
            foreach (BookingRule bookingRule in b.BookingRules)
            {
                Row row = new Row();
                row.Values.Add(i.ToString());
                row.Values.Add("0");
                row.Values.Add(b.Description);

                // A missing price counts as 0, as in the header total in
                // CreateDJPageAccountviewDataTable.
                decimal bookingRulePrice = bookingRule.PriceExclusive ?? 0;
                if (CheckedJournalCodes[b.JournalCode].GrossFlag)
                {
                    if (bookingRule.Btw != null)
                    {
                        bookingRulePrice += (decimal)bookingRule.Btw.Price;
                    }
                }

                // The number text follows the current culture, and a comma decimal separator
                // becomes a point, so 12,50 is sent as 12.50.
                row.Values.Add(bookingRulePrice.ToString().Replace(",", "."));
                row.Values.Add(bookingRule.Ledger);
                // Without VAT, VAT_CODE and VAT_AMT are left empty, so TRN_QTY and TRN_WGT keep
                // their places in the row.
                if (bookingRule.Btw != null)
                {
                    row.Values.Add(bookingRule.Btw.Code);
                    row.Values.Add(bookingRule.Btw.Price.ToString().Replace(",", "."));
                }
                else
                {
                    row.Values.Add(string.Empty);
                    row.Values.Add(string.Empty);
                }
                
                // ledger controle
                if (CheckedLedgerCodes[bookingRule.Ledger].Amount == AccountviewledgerAmountWeightCodes.Required ||
                    CheckedLedgerCodes[bookingRule.Ledger].Amount == AccountviewledgerAmountWeightCodes.Optional)
                {
                    // Required and Optional ledgers get the rule's quantity; the lookup expects
                    // every rule's ledger in CheckedLedgerCodes, which holds only for ledgers
                    // CheckLedger found.
                    row.Values.Add(bookingRule.Amount.ConvertToDotNumber());

                }
                else
                {
                    // A ledger that rejects a quantity gets an empty TRN_QTY, so every row keeps
                    // the fields of the shared definition.
                    row.Values.Add(string.Empty);
                }

                // The weight follows the ledger's WGT_MAND in the same way the quantity follows
                // QTY_MAND.
                if (CheckedLedgerCodes[bookingRule.Ledger].Weight == AccountviewledgerAmountWeightCodes.Required || CheckedLedgerCodes[bookingRule.Ledger].Weight == AccountviewledgerAmountWeightCodes.Optional)
                {
                    row.Values.Add(bookingRule.Weight.ConvertToDotNumber());
                }
                else
                {
                    // Like TRN_QTY, a rejected weight is left empty.
                    row.Values.Add(string.Empty);
                }
                table.Rows.Add(row);
                i++;
            }


            return table;
        }


        /// <summary>
        /// Serializes a CONTACT document for the given contact object. With debtorCredtorEquals the
        /// definition gets one extra logical field and the row one extra value; UpdateCustomer is
        /// the only caller that passes true.
        /// </summary>
        private string CreateCustomerAccountview(Booking booking, string businessObject, bool debtorCredtorEquals = false)
        {
            AccountviewObject accountviewObject = new AccountviewObject
            {
                BookDate = (DateTime)this.BookDate,
                BusinessObject = businessObject,
                Definations = CreateCustomerAccountviewDefinitions(debtorCredtorEquals),
                Data = CreateCustomerAccountviewData(booking.Relation, booking.CustomerCard, debtorCredtorEquals)
            };

            string jsonString = JsonConvert.SerializeObject(accountviewObject);
            return jsonString;
        }

        private Definations CreateCustomerAccountviewDefinitions(bool debtorCredtorEquals = false)
        {
            Definations d = new Definations();
            Definition definition = new Definition("CONTACT")
            {
                Fields = CreateDefinitionFields(Customer_DefinitionsFields)
            };

            if (debtorCredtorEquals)
            {
                // Any BookingType other than Purchase gets DEB_SHOW, Purchase gets CRED_SHOW;
                // CreateCustomerAccountviewDataTable adds the matching value.
                definition.Fields.Add(this.BookingType != BookingType.Purchase ? new Field() { FieldType = "L", Name = "DEB_SHOW" } : new Field() { FieldType = "L", Name = "CRED_SHOW" });

            }
            d.Definition = definition;

            return d;
        }

        private static DataTable CreateCustomerAccountviewData(Relation relation, string customerCard, bool debtorCredtorEquals = false)
        {
            // createTable
            DataTable dataTable = new DataTable();
            dataTable.Data = CreateCustomerAccountviewDataTable(relation, customerCard, debtorCredtorEquals);

            return dataTable;
        }

        /// <summary>
        /// Values follow the Customer_DefinitionsFields order. ADDRESS1 joins street and house
        /// number with a space, so "Main" and "5" give "Main 5"; ACCT_NR is the customer card
        /// passed in.
        /// </summary>
        private static Table CreateCustomerAccountviewDataTable(Relation relation, string customerCard, bool debtorCredtorEquals = false)
        {
            Table table = new Table();
            Row row = new Row();
            row.Values.Add("0");
            row.Values.Add(relation.Code);
            row.Values.Add(relation.Street + " " + relation.HouseNumber);
            row.Values.Add(relation.Name);
            row.Values.Add(relation.BankAccount);
            row.Values.Add(relation.City);
            row.Values.Add(relation.Iban);
            row.Values.Add(relation.VatNumber);
            row.Values.Add(customerCard);
            row.Values.Add(relation.SearchCode);
            if (debtorCredtorEquals)
            {
                // This value is always true, since the branch runs only when the flag is set; it
                // fills the DEB_SHOW or CRED_SHOW field added to the definition.
                row.Values.Add(debtorCredtorEquals);
            }
            table.Rows.Add(row);

            return table;
        }

        #endregion

        #endregion

        #region Account View Class


        #region Request Class

        /// <summary>
        /// ApiUrl reads the AccountViewApiUrl app setting on every access and falls back to a fixed
        /// API address when the setting is absent.
        /// </summary>
        class AccountviewUrls
        {
            public string ApiUrl { get => System.Configuration.ConfigurationManager.AppSettings["AccountViewApiUrl"] ?? "https://www.accountview.net/api/v3"; }
            public string AuthUrl { get => "https://www.accountview.net/ams/authorize.aspx"; }
        }


        /// <summary>
        /// Holds the contact fields DoChecks uses to decide on an update: CRED_SHOW and DEB_SHOW
        /// tell on which side the relation shows, and ACCT_NR is its account.
        /// </summary>
        class AccountViewContact
        {
            public bool CRED_SHOW { get; set; }
            public bool DEB_SHOW { get; set; }
            public string ACCT_NR { get; set; }
            public bool valid = false;
        }

        /// <summary>
        /// Cached per ledger by CheckLedger; Amount and Weight decide whether detail rows send a
        /// value for TRN_QTY and TRN_WGT.
        /// </summary>
        class AccountViewLedger
        {
            public AccountviewledgerAmountWeightCodes Weight { get; set; }
            public AccountviewledgerAmountWeightCodes Amount { get; set; }
            public bool valid;

        }
        /// <summary>
        /// Cached per journal; GrossFlag goes into GROSS_FLG on the page row and decides whether
        /// line amounts include VAT.
        /// </summary>
        class AccountViewJournal
        {
            public bool GrossFlag { get; set; }
            public bool valid;
        }




        /// <summary>
        /// Parameters for GetRequest: SelectField lists the fields returned, WhereField the field
        /// filtered on, and FilterField the value, which is padded to FieldLength.
        /// </summary>
        class RequestMessage
        {

            public string BusinessObject { get; set; }
            public string SelectField { get; set; }
            public string WhereField { get; set; }
            public string FilterField { get; set; }
            public int FieldLength { get; set; }
        }

       
        #endregion

        #region Put class

        /// <summary>
        /// One column of a definition; FieldType is the one-letter type taken from the field
        /// dictionaries.
        /// </summary>
        class Field
        {
            public string Name { get; set; }
            public string FieldType { get; set; }
        }

        /// <summary>
        /// Named table definition; Name is set only through the constructor and is still serialized
        /// by Newtonsoft.
        /// </summary>
        class Definition
        {
            public Definition(string name)
            {
                Name = name;
            }
            public string Name { get; }
            public List<Field> Fields { get; set; }
        }

        /// <summary>
        /// Serialized as Definition and DetailDefinitions: the header table, then the detail tables
        /// in the same order as DataTable.DetailData.
        /// </summary>
        class Definations
        {
            [JsonProperty("Definition")]
            public Definition Definition { get; set; }
            [JsonProperty("DetailDefinitions")]
            public List<Definition> DetailDefinitions { get; set; }
        }

        /// <summary>
        /// Values are objects, so strings, bools and numbers keep their JSON types; their order
        /// must match the definition's fields.
        /// </summary>
        class Row
        {
            public List<object> Values { get; } = new List<object>();
        }
        class Table
        {
            public List<Row> Rows { get; } = new List<Row>();
        }

        /// <summary>
        /// Header rows go in Data, and DetailData holds one table per detail definition.
        /// </summary>
        class DataTable
        {
            [JsonProperty("Data")]
            public Table Data { get; set; }
            [JsonProperty("DetailData")]
            public List<Table> DetailData { get; set; }
        }

        /// <summary>
        /// Root of every posted or put document; the definitions are written as Table and the rows
        /// as TableData.
        /// </summary>
        class AccountviewObject
        {
            public DateTime BookDate { get; set; }
            public string BusinessObject { get; set; }
            [JsonProperty("Table")]
            public Definations Definations { get; set; }
            [JsonProperty("TableData")]
            public DataTable Data { get; set; }

        }

      

        /// <summary>
        /// Entry of the company list; Id is sent as x-company and Code is matched against
        /// Config.CompanyCode.
        /// </summary>
        class CompanyResult
        {
            public string Id { get; set; }
            public string Description { get; set; }
            public string Code { get; set; }

        }

        #endregion

        #region Response Classn
        #region customerResponse
        /// <summary>
        /// Deserialized from the CONTACT array that CheckCustomer asks for; only the first entry is
        /// read.
        /// </summary>
        public class CONTACT
        {
            public string ACCT_NR { get; set; }
            public int CONTACT_Id { get; set; }
            public bool CRED_SHOW { get; set; }
            public bool DEB_SHOW { get; set; }
        }

        public class CustomerResult
        {
            public IList<CONTACT> CONTACT { get; set; }
        }
        #endregion
        #region ledger
        /// <summary>
        /// QTY_MAND and WGT_MAND are doubles here and are cast to int in CheckLedger.
        /// </summary>
        public class LEDGER
        {
            public double QTY_MAND { get; set; }
            public double WGT_MAND { get; set; }
            public string ACCT_NR { get; set; }
        }

        public class LedgerResult
        {
            public IList<LEDGER> LEDGER { get; set; }
        }

        #endregion

        #region journal

        /// <summary>
        /// Only the first entry's GROSS_FLG is used.
        /// </summary>
        public class DAILY
        {
            public string DJ_CODE { get; set; }
            public bool GROSS_FLG { get; set; }
        }

        public class DAILYResult
        {
            public IList<DAILY> DAILY { get; set; }
        }

        #endregion

        #region vat
        public class Vat
        {

            public string ACCT_NR { get; set; }
        }

        /// <summary>
        /// CheckVatCode reads only how many VAT entries came back.
        /// </summary>
        public class VATResult
        {
            public IList<Vat> VAT { get; set; }
        }
        #endregion

        #endregion

        #endregion
    }


}
