/*
 * Submits bookings to a remote accounting SOAP service through a generated port client, after
 * checking that the booking's relation, ledgers and journal exist there. DoBookingService runs
 * Check first and imports the booking only when every check passes. On first use Check fills the
 * cached ledger and journal code lists from export requests, looks the relation up and creates it
 * when missing, then compares the booking's codes against the cached lists. Import and export
 * requests each carry the configured email, password, relation number and administration code, and
 * every method reports through an Entities.Result whose Valid flag and Errors list callers merge
 * upward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using AccountancyBookingLibrary.CashWeb;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Services.Configuration;
using AccountancyBookingLibrary.Services.WebService.CashUtility;
using AccountancyBookingLibrary.Utilities;
using System.Xml;

namespace AccountancyBookingLibrary.Services.WebService
{
    /// <summary>
    /// Overrides DoBookingService and ValidateConfigSettings from BookingService; one instance owns
    /// one client and one pair of code caches, so later bookings depend on what earlier ones on the
    /// same instance fetched.
    /// </summary>
    internal class CashWebservice : BookingService, IWebService
    {
        /// <summary>
        /// Created once in the constructor and used for every request this instance sends.
        /// </summary>
        private readonly CASHWebPortClient CashClient;
        /// <summary>
        /// Journal codes taken from the export; filled only while empty, so later bookings on this
        /// instance reuse the first fetched list without another request.
        /// </summary>
        private readonly List<string> ValidJournalcode;
        /// <summary>
        /// Ledger codes taken from the export, filled the same way; CheckLedgerCode tests both the
        /// booking's CustomerCard and each rule's Ledger against this list.
        /// </summary>
        private readonly List<string> ValidLedgercode;
        /// <summary>
        /// Supplies the credentials and administration code sent with every import and export, and
        /// the code ValidateConfigSettings looks for.
        /// </summary>
        private readonly CashWebserviceConfig Config;

        /// <summary>
        /// Falls back to a fixed https address when the CashUrl app setting is absent.
        /// </summary>
        public CashWebservice(CashWebserviceConfig config)
        {
            Name = SoftwareService.cash_WebService;
            Config = config;

            // An https address needs transport security, a plain http one (a local stand-in) none.
            // The large maximum message size allows for big export responses, such as full ledger
            // lists.
            string url = System.Configuration.ConfigurationManager.AppSettings["CashUrl"] ?? "https://www.cashweb.nl/?api/3.0";
            BasicHttpBinding binding = new BasicHttpBinding(url.StartsWith("https") ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None)
            {
                MaxReceivedMessageSize = 20000000
            };
            EndpointAddress endPoint = new EndpointAddress(url);
            CashClient = new CASHWebPortClient(binding, endPoint);

            // Both caches start empty, which makes the first Check fetch them.
            ValidJournalcode = new List<string>();
            ValidLedgercode = new List<string>();
        }

        /// <summary>
        /// Returns Valid only when Check passes and the import then succeeds; a failed Check means
        /// no booking import is sent at all. The errors of whichever step failed are copied into
        /// the result.
        /// </summary>
        protected override async Task<Entities.Result> DoBookingService(Booking booking)
        {
            Entities.Result bookingResult = new Entities.Result()
            {
                Valid = true
            };

            // Check may already have created the relation on the service, and that stays in place
            // even if the booking import below fails.
            Entities.Result check = await Check(booking);
            if (check.Valid)
            {

                Entities.Result resultBooking = await AddBookingAsync(booking);
                if (!resultBooking.Valid)
                {
                    bookingResult.Valid = false;
                    bookingResult.Errors.AddRange(resultBooking.Errors);
                }

            }
            else
            {
                bookingResult.Valid = false;
                bookingResult.Errors.AddRange(check.Errors);
            }

            return bookingResult;
        }

        /// <summary>
        /// Authenticates with the configured credentials, then uses the returned token to list
        /// administrations; response code 1 marks success for both calls. Valid becomes true only
        /// when some Code element's text equals Config.AdministrationCode exactly, with
        /// case-sensitive ordinal comparison. Each failing stage adds one error naming that stage,
        /// and the method returns at the first failure.
        /// </summary>
        public override async Task<Entities.Result> ValidateConfigSettings()
        {
            Entities.Result response = new Entities.Result { Valid = false };

            AuthenticateRequest authenticateRequest = new AuthenticateRequest { email = Config.Email, pass = Config.Password, relatie = Config.RelationNumber };
            AuthenticateResponse result = await CashClient.AuthenticateAsync(authenticateRequest);
            if (result.response.code == 1)
            {
                ListAdministrationsRequest admRequest = new ListAdministrationsRequest { token = result.token };
                ListAdministrationsResponse administrationsResult = await CashClient.ListAdministrationsAsync(admRequest);
                if (administrationsResult.response.code == 1)
                {
                    XmlDocument XMLdoc = new XmlDocument();
                    string EditResponse = administrationsResult.administrationList;
                    // When the text starts with this header and XML declaration, LoadXml would
                    // reject the leading non-XML text, so the exact string is cut out first;
                    // Replace leaves the text unchanged when the header is absent.
                    EditResponse = EditResponse.Replace(@"Content-type: text/xml <?xml version=""1.0"" encoding=""UTF-8""?>", "");
                    XMLdoc.LoadXml(EditResponse);

                    // "//Code" finds Code elements at any depth. An empty result gets its own
                    // message, separate from the case where codes exist but none match.
                    XmlNodeList nodes = XMLdoc.SelectNodes("//Code");
                    if (nodes.Count > 0)
                    {
                        foreach (XmlNode node in nodes)
                        {
                            if (Config.AdministrationCode == node.InnerText)
                            {
                                response.Valid = true;
                                break;
                            }
                        }
                        // The wrong code is reported once, and only when no code matched.
                        if (!response.Valid)
                        {
                            response.Errors.Add("Fout bij opvragen webservice: Onjuiste administratiecode");
                        }
                    }
                    else
                    {
                        response.Errors.Add("Fout bij opvragen webservice: Geen administratie gevonden");
                    }
                }
                else
                {
                    response.Errors.Add("Fout bij opvragen webservice: lijst administraties");
                }
            }
            else
            {
                response.Errors.Add("Ongeldige inloggevens(Gebruikersnaam/Wachtwoord/Relatienummer)");
            }

            return response;
        }

        /// <summary>
        /// Imports the relation as XML built by CashXmlImportData; success needs both response code
        /// 1 and a transaction error string equal to string.Empty. Any other error text is decoded
        /// from Base64 and added after a fixed message.
        /// </summary>
        private async Task<Entities.Result> AddCustomerAsync(Entities.Relation relation)
        {
            Entities.Result response = new Entities.Result() { Valid = false };

            ImportRequest importRequest = new ImportRequest
            {
                relatie = Config.RelationNumber,
                pass = Config.Password,
                email = Config.Email,
                administration = new Administration() { admCode = Config.AdministrationCode, admMap = "" },
                importData = CashXmlImportData.CreateImportDataRelation(relation),
                formaat = 1
            };
            ImportResponse importResponse = await CashClient.ImportAsync(importRequest);
            if (importResponse.response.code == 1)
            {
                if (importResponse.transaction.err == string.Empty)
                {
                    response.Valid = true;
                }
                else
                {
                    response.Errors.Add("Fout bj aanmaken klant");
                    response.Errors.Add(importResponse.transaction.err.FromBase64());
                }
            }
            else
            {
                response.Errors.Add("Fout bij opvragen webservice: klant toevoegen");
            }

            return response;
        }

        /// <summary>
        /// Exports the record for one customer code and counts the F0101 elements: exactly one
        /// means found, while zero or several both report the customer as not found. Example: code
        /// "C1" sends export data "0101|C1".
        /// </summary>
        private async Task<Entities.Result> GetCustomerAsync(string customerCode)
        {
            Entities.Result response = new Entities.Result() { Valid = false };

            ExportRequest exportRequest = new ExportRequest
            {
                relatie = Config.RelationNumber,
                pass = Config.Password,
                email = Config.Email,
                exportData = "0101|" + customerCode,
                administration = new Administration() { admCode = Config.AdministrationCode, admMap = "" },
                formaat = 1
            };
            ExportResponse result = await CashClient.ExportAsync(exportRequest);
            if (result.response.code == 1)
            {
                XmlDocument XMLdoc = new XmlDocument();
                // Decoded here with Convert.FromBase64String and UTF-8; malformed Base64 makes
                // Convert throw a FormatException instead of producing an error result.
                byte[] data = Convert.FromBase64String(result.exportResult);
                string EditResponse = Encoding.UTF8.GetString(data);
                EditResponse = EditResponse.Replace(@"Content-type: text/xml <?xml version=""1.0"" encoding=""UTF-8""?>", "");
                XMLdoc.LoadXml(EditResponse);
                XmlNodeList nodes = XMLdoc.SelectNodes("//F0101");
                if (nodes.Count == 1)
                {
                    response.Valid = true;
                }
                else
                {
                    response.Errors.Add("Klant niet gevonden");
                }
            }
            else
            {
                response.Errors.Add("Fout bij opvragen webservice: klant opvragen");
            }

            return response;
        }

        /// <summary>
        /// Looks the relation up first and imports it only when the lookup fails. When that import
        /// succeeds, Valid is true but Errors still holds the lookup's not-found message, so
        /// callers must go by Valid rather than by an empty error list.
        /// </summary>
        private async Task<Entities.Result> CheckCustomerAsync(Entities.Relation relation)
        {
            Entities.Result response = new Entities.Result() { Valid = false };

            Entities.Result responseGet = await GetCustomerAsync(relation.Code);
            if (responseGet.Valid)
            {
                response.Valid = true;
            }
            else
            {
                response.Errors.AddRange(responseGet.Errors);

                // Any lookup failure, including a failed export call, leads to an import attempt.
                Entities.Result responseAdd = await AddCustomerAsync(relation);
                if (responseAdd.Valid)
                {
                    response.Valid = true;
                }
                else
                {
                    response.Errors.AddRange(responseAdd.Errors);
                }
            }

            return response;
        }

        /// <summary>
        /// Works like AddCustomerAsync, but the import data is built from the booking and the
        /// inherited BookingType.
        /// </summary>
        private async Task<Entities.Result> AddBookingAsync(Booking booking)
        {
            Entities.Result response = new Entities.Result() { Valid = false };

            ImportRequest importRequest = new ImportRequest
            {
                relatie = Config.RelationNumber,
                pass = Config.Password,
                email = Config.Email,
                administration = new Administration() { admCode = Config.AdministrationCode, admMap = "" },
                importData = CashXmlImportData.CreateImportDataBooking(booking, BookingType),
                formaat = 1
            };
            ImportResponse importResponse = await CashClient.ImportAsync(importRequest);
            if (importResponse.response.code == 1)
            {
                if (importResponse.transaction.err == string.Empty)
                {
                    response.Valid = true;
                }
                else
                {
                    response.Errors.Add("Fout bj aanmaken boeking");
                    response.Errors.Add(importResponse.transaction.err.FromBase64());
                }
            }
            else
            {
                response.Errors.Add("Fout bij opvragen webservice: boeking toevoegen");
            }

            return response;
        }

        /// <summary>
        /// Fills ValidJournalcode from the F0901 elements of the export. When the list is already
        /// filled it sends no request and returns Valid false with no errors; Check calls it only
        /// while the list is empty, so that path is not reached from there.
        /// </summary>
        private async Task<Entities.Result> GetJournaalCodeAsync()
        {
            Entities.Result response = new Entities.Result() { Valid = false };

            if (ValidJournalcode.Count == 0)
            {
                ExportRequest exportRequest = new ExportRequest
                {
                    relatie = Config.RelationNumber,
                    pass = Config.Password,
                    email = Config.Email,
                    exportData = "0901",
                    administration = new Administration() { admCode = Config.AdministrationCode, admMap = "" },
                    formaat = 1
                };
                ExportResponse result = await CashClient.ExportAsync(exportRequest);
                if (result.response.code == 1)
                {
                    XmlDocument XMLdoc = new XmlDocument();
                    string EditResponse = result.exportResult.FromBase64();
                    EditResponse = EditResponse.Replace(@"Content-type: text/xml <?xml version=""1.0"" encoding=""UTF-8""?>", "");
                    XMLdoc.LoadXml(EditResponse);

                    XmlNodeList nodes = XMLdoc.SelectNodes("//F0901");
                    if (nodes.Count > 0)
                    {
                        response.Valid = true;
                        foreach (XmlNode node in nodes)
                        {
                            // Stores the element's InnerText, the joined text of all its
                            // descendants; CheckJournalCode compares against it by exact string
                            // equality.
                            ValidJournalcode.Add(node.InnerText);
                        }
                    }
                    else
                    {
                        response.Errors.Add("Fout bij opvragen webservice: dagboek opvragen geen dagboeken gevonden");
                    }
                }
                else
                {
                    response.Errors.Add("Fout bij opvragen webservice: dagboek opvragen");
                }
            }

            return response;
        }

        /// <summary>
        /// A synchronous list test wrapped in a completed task, so Check can handle it like the
        /// asynchronous customer check. Valid is true exactly when the code is in the list; an
        /// empty cache makes every code fail.
        /// </summary>
        private Task<Entities.Result> CheckJournalCode(string journalCode)
        {
            Entities.Result response = new Entities.Result() { Valid = false };

            if (!ValidJournalcode.Contains(journalCode))
            {
                response.Errors.Add("Dagboek " + journalCode + " bestaat niet");
            }

            if (response.Errors.Count == 0)
                response.Valid = true;

            return Task.FromResult(response);
        }

        /// <summary>
        /// Unlike GetJournaalCodeAsync it has no empty-list guard and appends to ValidLedgercode on
        /// every call, so it relies on Check calling it only while the list is empty; a second call
        /// would add each code again.
        /// </summary>
        private async Task<Entities.Result> GetLedgerCodeAsync()
        {
            Entities.Result response = new Entities.Result() { Valid = false };

            ExportRequest exportRequest = new ExportRequest
            {
                relatie = Config.RelationNumber,
                pass = Config.Password,
                email = Config.Email,
                exportData = "0201",
                administration = new Administration() { admCode = Config.AdministrationCode, admMap = "" },
                formaat = 1
            };
            ExportResponse result = await CashClient.ExportAsync(exportRequest);
            if (result.response.code == 1)
            {
                XmlDocument XMLdoc = new XmlDocument();
                string EditResponse = result.exportResult.FromBase64();
                EditResponse = EditResponse.Replace(@"Content-type: text/xml <?xml version=""1.0"" encoding=""UTF-8""?>", "");
                XMLdoc.LoadXml(EditResponse);

                XmlNodeList nodes = XMLdoc.SelectNodes("//F0201");
                if (nodes.Count > 0)
                {
                    response.Valid = true;
                    foreach (XmlNode node in nodes)
                    {
                        ValidLedgercode.Add(node.InnerText);
                    }
                }
                else
                {
                    response.Errors.Add("Fout bij opvragen webservice: grootboek opvragen Geen grootboeken gevonden");
                }
            }
            else
            {
                response.Errors.Add("Fout bij opvragen webservice: grootboek opvragen");
            }

            return response;
        }

        /// <summary>
        /// Tests CustomerCard and then every rule's Ledger, adding one error per missing code. A
        /// booking with two unknown rule ledgers therefore yields two errors, and a booking with no
        /// rules is checked on CustomerCard alone.
        /// </summary>
        private Task<Entities.Result> CheckLedgerCode(Booking booking)
        {
            Entities.Result response = new Entities.Result() { Valid = false };

            if (!ValidLedgercode.Contains(booking.CustomerCard))
            {
                response.Errors.Add("Grootboek " + booking.CustomerCard + " bestaat niet");
            }
            foreach (var bookingRule in booking.BookingRules)
            {
                if (!ValidLedgercode.Contains(bookingRule.Ledger))
                {
                    response.Errors.Add("Grootboek " + bookingRule.Ledger + " bestaat niet");
                }
            }

            if (response.Errors.Count == 0)
                response.Valid = true;

            return Task.FromResult(response);
        }

        /// <summary>
        /// Errors from a failed cache fill are added to response, but the checks still run. With an
        /// empty cache, CheckLedgerCode and CheckJournalCode then fail, so Valid stays false and
        /// their own errors follow the fetch errors.
        /// </summary>
        private async Task<Entities.Result> Check(Booking booking)
        {
            Entities.Result response = new Entities.Result { Valid = false };

            // If an earlier fetch failed, the list is still empty and this booking retries the
            // fetch.
            if (ValidLedgercode.Count == 0)
            {
                Entities.Result getLedger = await GetLedgerCodeAsync();
                if (!getLedger.Valid)
                {
                    response.Errors.AddRange(getLedger.Errors);
                }

            }

            if (ValidJournalcode.Count == 0)
            {
                Entities.Result getJournal = await GetJournaalCodeAsync();
                if (!getJournal.Valid)
                {
                    response.Errors.AddRange(getJournal.Errors);
                }
            }


            // Only the customer check does network work; the two code checks return already
            // completed tasks.
            var customer = CheckCustomerAsync(booking.Relation);
            var ledger = CheckLedgerCode(booking);
            var journal = CheckJournalCode(booking.JournalCode);

            var tasks = new[] { customer, ledger, journal };

            // Awaiting WhenAll first means the Result reads below do not block; an exception
            // thrown in the customer check surfaces here.
            await Task.WhenAll(tasks);

            if (customer.Result.Valid && ledger.Result.Valid && journal.Result.Valid)
            {
                response.Valid = true;
            }
            else
            {
                // Errors are appended in customer, ledger, journal order; a customer check that
                // passed after creating the relation still contributes its lookup message when
                // another check failed.
                foreach (var task in tasks)
                {
                    response.Errors.AddRange(task.Result.Errors);
                }
            }
            return response;
        }
    }
}
