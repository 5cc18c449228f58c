/*
 * Books accounting entries through a remote SOAP web service. ValidateConfigSettings logs in and
 * stores the returned session ID in a field, and every later request carries that ID. The login
 * also starts a timer that keeps the session alive until Logout or Dispose. For each booking,
 * DoBookingService runs three lookups at once: the relation, every ledger and the journal. A
 * missing relation is created. Only when all three lookups pass does it send one journal entry per
 * booking rule, stamped with the period and year set earlier through SetPeriod and SetPeriodYear.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.MuisWebReference;

namespace AccountancyBookingLibrary.Services.WebService
{
    internal class MuisWebservice : BookingService, IWebService, IDisposable, IHasPeriod, IHasPeriodYear, ILogOut
    {
        /// <summary>
        /// Sent as the environment code on every request, and fixed for the life of the instance.
        /// </summary>
        private readonly string AdministrationKey;
        private readonly ws1SoapClient MuisClient;
        /// <summary>
        /// Sent as the partner key on every request, together with AdministrationKey.
        /// </summary>
        private readonly string SubscriptionKey = "abcdefghijklmnopqrstuvwxyz";
        /// <summary>
        /// Null until a successful login. Every request reads it when it is built, so calls made
        /// before ValidateConfigSettings succeeds go out without a session.
        /// </summary>
        private string SessionID;
        /// <summary>
        /// Keep-alive timer. It is replaced on each successful login and disposed by Logout and by
        /// Dispose.
        /// </summary>
        private Timer Timer;
        /// <summary>
        /// Written only through SetPeriod, and read unchanged into the PN column of every entry
        /// row. PeriodYear works the same way for the JR column.
        /// </summary>
        private int? Period;
        private int? PeriodYear;

        public MuisWebservice(string administratieCode)
        {
            this.Name = SoftwareService.Muis_Webservice;
            this.AdministrationKey = administratieCode;

            // Transport security for an https endpoint; a plain http address (a local stand-in)
            // gets none, as this binding would reject it.
            string url = System.Configuration.ConfigurationManager.AppSettings["MuisUrl"] ?? "https://cloudswitch.imuisonline.com/ws1.asmx";
            var binding = new BasicHttpBinding(url.StartsWith("https") ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            var endpointAddress = new EndpointAddress(url);
            this.MuisClient = new ws1SoapClient(binding, endpointAddress);

            this.Validation.EnableJournalCode();
            this.Validation.EnableBookNumber();
            this.Validation.EnableBtwCode();
            this.Validation.DisableBtwCard();
        }

        /// <summary>
        /// Logs in with the partner key and environment code, and reports Valid only when the
        /// service accepts them. A failed login adds an error and leaves any earlier session ID and
        /// timer untouched.
        /// </summary>
        public override async Task<Result> ValidateConfigSettings()
        {
            Result response = new Result();
            // Starts false so that only the success branch can make the result valid.
            response.Valid = false;

            LoginResponse loginResult = await this.MuisClient.LoginAsync(new LoginRequest()
            {
                PartnerKey = this.SubscriptionKey,
                Omgevingscode = this.AdministrationKey
            });
            if (loginResult.LoginResult)
            {
                response.Valid = true;
                this.SessionID = loginResult.SessionId;

                // Due time zero sends the first keep-alive at once, then every 25 minutes. Calling
                // this method again stops the previous timer before it is replaced.
                this.Timer?.Dispose();
                // The "tick..." state object is handed to KeepSessionAlive, which ignores it.
                this.Timer = new Timer(this.KeepSessionAlive, "tick...", TimeSpan.Zero,
                    TimeSpan.FromMinutes(25));
            }
            else
            {
                response.Errors.Add("Een foutieve administratiesleutel ingevuld");
            }

            return response;
        }

        /// <summary>
        /// Runs the checks first. A failed check returns its collected errors and sends nothing.
        /// Otherwise the result takes on CreateBooking's errors and validity. Valid starts true and
        /// is cleared only by one of the two failure branches.
        /// </summary>
        protected override async Task<Result> DoBookingService(Booking booking)
        {
            Result bookingResult = new Result();
            bookingResult.Valid = true;

            Result check = await this.Check(booking);
            if (check.Valid)
            {
                Result resultBooking = await this.CreateBooking(booking);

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
        /// The value stays in effect for every later booking on this instance until it is set
        /// again.
        /// </summary>
        public void SetPeriod(int? period)
        {
            this.Period = period;
        }

        public void SetPeriodYear(int? year)
        {
            this.PeriodYear = year;
        }

        /// <summary>
        /// Sends each booking rule as a separate request, so a booking with three rules makes three
        /// calls. The header values (journal, relation, book number, date, description and invoice
        /// number) repeat on every row. Only the ledger, BTW code, amount and BTW amount change
        /// from rule to rule. The loop stops at the first rejected rule, and any rules already
        /// accepted before it stay booked.
        /// </summary>
        private async Task<Result> CreateBooking(Booking booking)
        {
            Result response = new Result();
            response.Valid = true;

            foreach (BookingRule br in booking.BookingRules)
            {
                // A fresh DataSet and table are built for each rule because a DataTable can belong
                // to only one DataSet at a time. Adding the same table to a second set throws.
                DataSet input = new DataSet();

                DataTable inputTable = new DataTable();
                inputTable.TableName = "BOE";
                inputTable.Columns.Add("JR", typeof(string));
                inputTable.Columns.Add("PN", typeof(string));
                inputTable.Columns.Add("DAGB", typeof(string));
                inputTable.Columns.Add("REK", typeof(string));
                inputTable.Columns.Add("TEGREK", typeof(string));
                inputTable.Columns.Add("BTW", typeof(string));
                inputTable.Columns.Add("BEDRBOEK", typeof(string));
                inputTable.Columns.Add("BEDRBTW", typeof(string));
                inputTable.Columns.Add("DAT", typeof(string));
                inputTable.Columns.Add("OMSCHR", typeof(string));
                inputTable.Columns.Add("BOEKSTUK", typeof(string));
                inputTable.Columns.Add("FACT", typeof(string));

                // The table holds exactly one row, so each request describes a single rule.
                DataRow row = inputTable.NewRow();
                row["JR"] = this.PeriodYear;
                row["PN"] = this.Period;
                row["DAGB"] = booking.JournalCode;
                row["REK"] = booking.Relation.Code;
                row["TEGREK"] = br.Ledger;
                row["BTW"] = br.Btw.Code;
                row["BEDRBOEK"] = br.PriceExclusive;
                row["BEDRBTW"] = br.Btw.Price;
                row["BOEKSTUK"] = booking.BookNumber;
                // Formats the date as a two-digit day, a two-digit month and a four-digit year.
                // The hyphens are literal characters, so the separator does not depend on the
                // current culture.
                row["DAT"] = string.Format("{0:dd-MM-yyyy}", booking.InvoiceDate);
                row["OMSCHR"] = booking.Description;
                row["FACT"] = booking.InvoiceNumber;

                inputTable.Rows.Add(row);
                input.Tables.Add(inputTable);

                CreateJournaalpostResponse resultMuis =
                    await this.MuisClient.CreateJournaalpostAsync(new CreateJournaalpostRequest()
                    {
                        PartnerKey = this.SubscriptionKey,
                        Omgevingscode = this.AdministrationKey,
                        SessionId = this.SessionID,
                        Journaalpost = input
                    });

                // On rejection, both a fixed message and the service's own error text are added
                // before the loop ends.
                if (!resultMuis.CreateJournaalpostResult)
                {
                    response.Errors.Add("Fout bij aanmaken journalpost");
                    response.Errors.Add(resultMuis.Foutmelding);
                    response.Valid = false;
                    break;
                }
            }

            return response;
        }

        /// <summary>
        /// Makes sure the relation exists: it is looked up first and created only when the lookup
        /// fails. The lookup's errors are copied in even when the creation then succeeds. In that
        /// case Valid stays true while Errors is not empty, and Check ignores those messages
        /// because it reads errors only when some result is invalid.
        /// </summary>
        private async Task<Result> CheckCustomerAsync(Relation relation)
        {
            Result response = new Result();
            response.Valid = true;

            Result customer = await this.CheckCustomerCodeAsync(relation.Code);

            if (!customer.Valid)
            {
                foreach (string error in customer.Errors)
                {
                    response.Errors.Add(error);
                }

                // Runs whenever the lookup is not valid. That includes a failed request, not only
                // a code that was not found.
                Result newCustomer = await this.AddCustomerAsync(relation);

                if (!newCustomer.Valid)
                {
                    foreach (string error in newCustomer.Errors)
                    {
                        response.Errors.Add(error);
                    }

                    response.Valid = false;
                }
            }

            return response;
        }

        /// <summary>
        /// Looks up one relation by number and reports Valid false when the returned count is zero
        /// or the request itself fails.
        /// </summary>
        private async Task<Result> CheckCustomerCodeAsync(string code)
        {
            Result response = new Result();
            response.Valid = true;
            string customerType = "CRE";

            // Sales bookings search DEB, and every other booking type searches CRE.
            // AddCustomerAsync chooses the same way, so a newly created record lands in the table
            // this lookup reads.
            if (this.BookingType == BookingType.Sales)
            {
                customerType = "DEB";
            }

            // Passed to the service as Records, but the count below is read from the Records of
            // the response.
            DataSet output = new DataSet();

            DataSet input = new DataSet();
            DataTable inputTable = new DataTable();
            // Each column's DefaultValue carries one query parameter. The single NewRow added
            // below takes all these defaults, so one row holds the whole selection.
            inputTable.Columns.Add("TABLE", typeof(string)).DefaultValue = customerType;
            // The selected fields are written as one string with a tab between field names.
            inputTable.Columns.Add("SELECTFIELDS", typeof(string)).DefaultValue = "NR\tNAAM";
            inputTable.Columns.Add("WHEREFIELDS", typeof(string)).DefaultValue = "NR";
            inputTable.Columns.Add("WHEREOPERATORS", typeof(string)).DefaultValue = "=";
            inputTable.Columns.Add("WHEREVALUES", typeof(string)).DefaultValue = code;
            inputTable.Columns.Add("ORDERBY", typeof(string)).DefaultValue = "NR";
            inputTable.Columns.Add("MAXRESULT", typeof(string)).DefaultValue = "0";
            inputTable.Columns.Add("PAGESIZE", typeof(string)).DefaultValue = "10000";
            inputTable.Columns.Add("SELECTPAGE", typeof(string)).DefaultValue = "1";
            inputTable.Rows.Add(inputTable.NewRow());
            input.Tables.Add(inputTable);

            GetStamtabelRecordsResponse resultMuis = await this.MuisClient.GetStamtabelRecordsAsync(
                new GetStamtabelRecordsRequest()
                {
                    PartnerKey = this.SubscriptionKey,
                    Omgevingscode = this.AdministrationKey,
                    Selectie = input,
                    Records = output,
                    SessionId = this.SessionID
                });

            if (resultMuis.GetStamtabelRecordsResult)
            {
                // Reads the count from the RECORDCOUNT field of the first row of the first
                // returned table. A response without such a row does not reach the zero check.
                int recordcount = resultMuis.Records.Tables[0].Rows[0].Field<int>("RECORDCOUNT");
                if (recordcount == 0)
                {
                    response.Errors.Add("Klantcode niet gevonden");
                }
            }
            else
            {
                response.Errors.Add("Fout bij opvragen klant neem contact op");
                response.Errors.Add(resultMuis.Foutmelding);
            }

            // Valid is derived at the end from whether any error was collected, whichever branch
            // added it.
            if (response.Errors.Count != 0)
            {
                response.Valid = false;
            }

            return response;
        }

        /// <summary>
        /// Creates the relation as a two-table DataSet. METADATA names the target table, and DATA
        /// holds one row of the relation's fields, filled by the same default-value pattern as the
        /// lookups. On rejection it returns Valid false with both a fixed message and the service's
        /// text.
        /// </summary>
        private async Task<Result> AddCustomerAsync(Relation relation)
        {
            Result response = new Result();
            response.Valid = true;
            string customerType = this.BookingType == BookingType.Sales ? "DEB" : "CRE";

            DataSet input = new DataSet();

            DataTable meta = new DataTable();
            meta.TableName = "METADATA";
            meta.Columns.Add("TABLE", typeof(string)).DefaultValue = customerType;
            meta.Rows.Add(meta.NewRow());

            DataTable inputTable = new DataTable();
            inputTable.TableName = "DATA";
            inputTable.Columns.Add("NR", typeof(string)).DefaultValue = relation.Code;
            inputTable.Columns.Add("ZKSL", typeof(string)).DefaultValue = relation.SearchCode;
            inputTable.Columns.Add("NAAM", typeof(string)).DefaultValue = relation.Name;
            inputTable.Columns.Add("STRAAT", typeof(string)).DefaultValue = relation.Street;
            inputTable.Columns.Add("HNR", typeof(string)).DefaultValue = relation.HouseNumber;
            inputTable.Columns.Add("POSTCD", typeof(string)).DefaultValue = relation.ZipCode;
            inputTable.Columns.Add("PLAATS", typeof(string)).DefaultValue = relation.City;
            inputTable.Columns.Add("LAND", typeof(string)).DefaultValue = relation.Country;
            inputTable.Columns.Add("TEL", typeof(string)).DefaultValue = relation.Telephone;
            inputTable.Columns.Add("FAX", typeof(string)).DefaultValue = relation.Fax;
            inputTable.Columns.Add("EMAIL", typeof(string)).DefaultValue = relation.Email;
            inputTable.Columns.Add("BNKIBAN", typeof(string)).DefaultValue = relation.Iban;
            
            // Dots are removed from the VAT number, so "12.34.56" becomes "123456". The result is
            // written back to the relation, which changes the caller's object as well. A null or
            // empty number is left as it is.
            if (!string.IsNullOrEmpty(relation.VatNumber))
            {
                relation.VatNumber = relation.VatNumber.Replace(".", "");
            }
            inputTable.Columns.Add("BTWNR", typeof(string)).DefaultValue = relation.VatNumber;
            inputTable.Columns.Add("KVKNR", typeof(string)).DefaultValue = relation.Kvk;
            inputTable.Rows.Add(inputTable.NewRow());

            // METADATA is added before DATA, so it is the first table in the set.
            input.Tables.Add(meta);
            input.Tables.Add(inputTable);

            CreateStamTabelRecordResponse resultMuis = await this.MuisClient.CreateStamTabelRecordAsync(
                new CreateStamTabelRecordRequest()
                {
                    PartnerKey = this.SubscriptionKey,
                    Omgevingscode = this.AdministrationKey,
                    SessionId = this.SessionID,
                    Stamtabel = input
                });

            if (!resultMuis.CreateStamTabelRecordResult)
            {
                response.Errors.Add("Fout bij aanmaken klant");
                response.Errors.Add(resultMuis.Foutmelding);
                response.Valid = false;
            }

            return response;
        }

        /// <summary>
        /// Checks every rule's ledger with one lookup per rule against GRB. Unlike CreateBooking it
        /// does not stop at the first problem, so every missing ledger is reported. A ledger shared
        /// by two rules is looked up twice. An empty rule list makes no request and stays valid.
        /// </summary>
        private async Task<Result> GetLedgerCodeAsync(List<BookingRule> bookingRules)
        {
            Result response = new Result();
            response.Valid = true;

            foreach (BookingRule bookingrule in bookingRules)
            {
                DataSet output = new DataSet();
                DataSet input = new DataSet();
                DataTable inputTable = new DataTable();
                inputTable.Columns.Add("TABLE", typeof(string)).DefaultValue = "GRB";
                inputTable.Columns.Add("SELECTFIELDS", typeof(string)).DefaultValue = "NR\tOMSCHR";
                inputTable.Columns.Add("WHEREFIELDS", typeof(string)).DefaultValue = "NR";
                inputTable.Columns.Add("WHEREOPERATORS", typeof(string)).DefaultValue = "=";
                inputTable.Columns.Add("WHEREVALUES", typeof(string)).DefaultValue = bookingrule.Ledger;
                inputTable.Columns.Add("ORDERBY", typeof(string)).DefaultValue = "NR";
                inputTable.Columns.Add("MAXRESULT", typeof(string)).DefaultValue = "2";
                inputTable.Columns.Add("PAGESIZE", typeof(string)).DefaultValue = "10000";
                inputTable.Columns.Add("SELECTPAGE", typeof(string)).DefaultValue = "1";
                inputTable.Rows.Add(inputTable.NewRow());
                input.Tables.Add(inputTable);

                GetStamtabelRecordsResponse resultMuis = await this.MuisClient.GetStamtabelRecordsAsync(
                    new GetStamtabelRecordsRequest()
                    {
                        PartnerKey = this.SubscriptionKey,
                        Omgevingscode = this.AdministrationKey,
                        Selectie = input,
                        Records = output,
                        SessionId = this.SessionID
                    });

                if (resultMuis.GetStamtabelRecordsResult)
                {
                    // Uses the same count extraction as the relation lookup. A zero count adds a
                    // message that names the ledger.
                    int recordcount = resultMuis.Records.Tables[0].Rows[0].Field<int>("RECORDCOUNT");
                    if (recordcount == 0)
                    {
                        response.Errors.Add("grootboek " + bookingrule.Ledger + " niet gevonden");
                    }
                }
                else
                {
                    response.Errors.Add("Fout bij opvragen grootboek neem contact op");
                    response.Errors.Add(resultMuis.Foutmelding);
                }
            }

            if (response.Errors.Count != 0)
            {
                response.Valid = false;
            }

            return response;
        }

        /// <summary>
        /// Uses the same single-row lookup pattern against DAGBOEK for the booking's journal code.
        /// It is valid only when the request succeeds and the count is not zero.
        /// </summary>
        private async Task<Result> GetJournalCodeAsync(string journalCode)
        {
            Result response = new Result();
            response.Valid = true;

            DataSet output = new DataSet();
            DataSet input = new DataSet();
            DataTable inputTable = new DataTable();
            inputTable.Columns.Add("TABLE", typeof(string)).DefaultValue = "DAGBOEK";
            inputTable.Columns.Add("SELECTFIELDS", typeof(string)).DefaultValue = "NR\tOMSCHR";
            inputTable.Columns.Add("WHEREFIELDS", typeof(string)).DefaultValue = "NR";
            inputTable.Columns.Add("WHEREOPERATORS", typeof(string)).DefaultValue = "=";
            inputTable.Columns.Add("WHEREVALUES", typeof(string)).DefaultValue = journalCode;
            inputTable.Columns.Add("ORDERBY", typeof(string)).DefaultValue = "NR";
            inputTable.Columns.Add("MAXRESULT", typeof(string)).DefaultValue = "2";
            inputTable.Columns.Add("PAGESIZE", typeof(string)).DefaultValue = "10000";
            inputTable.Columns.Add("SELECTPAGE", typeof(string)).DefaultValue = "1";
            inputTable.Rows.Add(inputTable.NewRow());
            input.Tables.Add(inputTable);

            GetStamtabelRecordsResponse resultMuis = await this.MuisClient.GetStamtabelRecordsAsync(
                new GetStamtabelRecordsRequest()
                {
                    PartnerKey = this.SubscriptionKey,
                    Omgevingscode = this.AdministrationKey,
                    Selectie = input,
                    Records = output,
                    SessionId = this.SessionID
                });

            if (resultMuis.GetStamtabelRecordsResult)
            {
                int recordcount = resultMuis.Records.Tables[0].Rows[0].Field<int>("RECORDCOUNT");

                if (recordcount == 0)
                {
                    response.Errors.Add("dagboek " + journalCode + " niet gevonden");
                }
            }
            else
            {
                response.Errors.Add("Fout bij opvragen dagboek neem contact op");
                response.Errors.Add(resultMuis.Foutmelding);
            }

            if (response.Errors.Count != 0)
            {
                response.Valid = false;
            }

            return response;
        }

        /// <summary>
        /// Starts all three checks before awaiting any, so their requests run concurrently on the
        /// same session. Because they run independently, the relation may be created even when the
        /// ledger or journal check fails.
        /// </summary>
        private async Task<Result> Check(Booking booking)
        {
            Result response = new Result();
            response.Valid = false;

            Task<Result> customer = this.CheckCustomerAsync(booking.Relation);
            Task<Result> ledger = this.GetLedgerCodeAsync(booking.BookingRules);
            Task<Result> journalcode = this.GetJournalCodeAsync(booking.JournalCode);

            var tasks = new[]
            {
                customer, ledger, journalcode
            };

            // If any check throws, WhenAll rethrows the exception and Check passes it on to
            // DoBookingService. Otherwise every task has finished, and reading Result below does
            // not block.
            await Task.WhenAll(tasks);

            // When all three checks pass, no errors are copied. Any messages left in a valid
            // result, such as a lookup miss followed by a successful creation, are dropped.
            if (customer.Result.Valid && ledger.Result.Valid && journalcode.Result.Valid)
            {
                response.Valid = true;
            }
            else
            {
                // Errors are collected in a fixed order: relation, then ledgers, then journal.
                foreach (var task in tasks)
                {
                    response.Errors.AddRange(task.Result.Errors);
                }
            }

            return response;
        }

        //keep alive
        private async void KeepSessionAlive(object state)
        {
            // A failed keep-alive is left to the next request, which then meets the ended session;
            // an exception escaping this timer callback would end the process.
            try
            {
                // Reads SessionID at each tick, so it always sends the current session. The
                // response is not inspected.
                KeepSessionResponse keepsession = await this.MuisClient.KeepSessionAsync(new KeepSessionRequest()
                {
                    PartnerKey = this.SubscriptionKey,
                    Omgevingscode = this.AdministrationKey,
                    SessionId = this.SessionID
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Always reports Valid regardless of the service's answer. The keep-alive timer stops; a
        /// new login starts it again.
        /// </summary>
        public async Task<Result> Logout()
        {
            Result response = new Result();
            response.Valid = true;
            // The timer stops before the logout request, so later ticks do not send the session
            // being ended.
            this.Timer?.Dispose();

            // The response is not inspected, and SessionID keeps its old value until the next
            // login replaces it.
            LogoutResponse logoutResult = await this.MuisClient.LogoutAsync(new LogoutRequest()
            {
                PartnerKey = this.SubscriptionKey,
                Omgevingscode = this.AdministrationKey,
                SessionId = this.SessionID
            });

            return response;
        }

        /// <summary>
        /// Because this is an explicit interface implementation, Dispose is reachable only through
        /// IDisposable, for example in a using statement or after a cast. It stops the timer and
        /// aborts the client channel without logging out.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Timer?.Dispose();
            this.MuisClient.Abort();
        }
    }
}
