/*
 * Builds an AVXML document of journal entries for one administration. Each booking given to
 * DoBookingService adds a relation transaction and a journal-entry transaction, both kept in
 * memory as XElements. The relation transaction is skipped when one with the same non-null code
 * was already added. CreateFile then puts a sign-on block built from the configuration around all
 * collected relation transactions, followed by all journal entries, and returns the UTF-8 bytes.
 * SetPeriod must be called before bookings are added, because the period is copied into each entry
 * as it is built. ValidateConfig checks the eight settings that end up in the output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using AccountancyBookingLibrary.Services.Configuration;
using ClosedXML.Excel;

namespace AccountancyBookingLibrary.Services.FileService
{
    /// <summary>
    /// Holds the collected transactions for one file between calls; CreateFile reads both lists
    /// without clearing them.
    /// </summary>
    internal class AbabFileService : BookingService, IFileService, IHasPeriod
    {
        #region private_properties
        private readonly AbabFileServiceConfig _config;
        /// <summary>
        /// Copied into the period element of each journal entry at the moment DoBookingService
        /// builds it; when it is null the element is written empty.
        /// </summary>
        private int? Period = null;
        #endregion

        // Autosoft dag boeken, relaties enz.
        #region private_properties
        private readonly List<XElement> BookingsRelations = new List<XElement>();
        /// <summary>
        /// Journal-entry transactions in the order the bookings arrived; CreateFile writes them
        /// after every relation transaction held in BookingsRelations.
        /// </summary>
        private readonly List<XElement> Bookings = new List<XElement>();
        /// <summary>
        /// One shared generator supplies the random suffix of each TRNUID.
        /// </summary>
        private readonly Random Random = new Random();
        #endregion
        #region constructor
        /// <summary>
        /// Each booking is later read through JournalCode, TransactionDate.Value and each rule's
        /// Amount.Value, the three values named by these Enable calls on the inherited Validation.
        /// </summary>
        public AbabFileService(AbabFileServiceConfig config)
        {
            Name = SoftwareService.Abab_XML_FileService;
            _config = config;

            Validation.EnableJournalCode();
            Validation.EnableTransactionDate();
            Validation.EnableAmountBookingRule();
        }
        #endregion
        #region private_methoden
        /// <summary>
        /// Checks the eight settings that CreateFile and the element builders write into the XML.
        /// It adds one Dutch error for each empty or null setting rather than stopping at the
        /// first, so every missing setting is reported in one pass.
        /// </summary>
        private Result ValidateConfig()
        {
            var result = new Result();
            result.Valid = true;
            if (string.IsNullOrEmpty(_config.CodeAdministration))
            {
                result.Valid = false;
                result.Errors.Add("In instellingen geen code administratien ingevuld");
            }
            if (string.IsNullOrEmpty(_config.CodeApplication))
            {
                result.Valid = false;
                result.Errors.Add("In instellingen geen code applicatie ingevuld");
            }
            if (string.IsNullOrEmpty(_config.CollectionAccountCreditor))
            {
                result.Valid = false;
                result.Errors.Add("In instellingen geen verzamelrekening crediteur ingevuld");
            }
            if (string.IsNullOrEmpty(_config.CollectionAccountDebtor))
            {
                result.Valid = false;
                result.Errors.Add("In instellingen geen verzamelrekening debiteur ingevuld");
            }
            if (string.IsNullOrEmpty(_config.ObjectCodeCreditor))
            {
                result.Valid = false;
                result.Errors.Add("In instellingen geen objectcode crediteur ingevuld");
            }
            if (string.IsNullOrEmpty(_config.ObjectCodeDebitor))
            {
                result.Valid = false;
                result.Errors.Add("In instellingen geen objectcode debiteur ingevuld");
            }
            if (string.IsNullOrEmpty(_config.ObjectCodeJournalEntries))
            {
                result.Valid = false;
                result.Errors.Add("In instellingen geen objectcode journaalposten ingevuld");
            }
            if (string.IsNullOrEmpty(_config.VersionApplication))
            {
                result.Valid = false;
                result.Errors.Add("In instellingen geen versie applicatie ingevuld");
            }
            return result;
        }
        private XElement FileFormatBooking(Booking booking)
        {
            return CreateBooking(booking);
        }
        #endregion

        /// <summary>
        /// Wraps ValidateConfig in a completed task; on failure its errors are copied into a fresh
        /// Result, and on success the Result is valid with no errors.
        /// </summary>
        public override Task<Result> ValidateConfigSettings()
        {
            var resultValue = new Result();
            resultValue.Valid = true;

            var result = ValidateConfig();
            if (!result.Valid)
            {
                resultValue.Valid = false;
                resultValue.Errors.AddRange(result.Errors);
            }

            return Task.FromResult(resultValue);
        }

        /// <summary>
        /// Produces one AVXML file from everything booked so far: a SIGNONMSGSRQ block taken from
        /// the configuration, then an EBUSMSGSRQ block holding the relation transactions before the
        /// journal entries.
        /// </summary>
        public FileResult CreateFile()
        {
            var returnValue = new FileResult();
            returnValue.Valid = true;

            try
            {
                // The custom format string itself starts with an underscore, so an administration
                // code "100" gives AbabVk_100__ followed by the local time as yyyyMMdd_HHmmss. A
                // booking type other than Sales or Purchase leaves FileName unset.
                switch (BookingType)
                {
                    case BookingType.Sales:
                        returnValue.FileName = string.Format("AbabVk_{0}_{1:_yyyyMMdd_HHmmss}", _config.CodeAdministration, DateTime.Now);
                        break;
                    case BookingType.Purchase:
                        returnValue.FileName = string.Format("AbabIk_{0}_{1:_yyyyMMdd_HHmmss}", _config.CodeAdministration, DateTime.Now);
                        break;
                }
                returnValue.FileExtension = "xml";

                XDocument xDoc = new XDocument();



                XElement root = new XElement("AVXML");

                XElement signonMessage = new XElement("SIGNONMSGSRQ");
                XElement sonrq = new XElement("SONRQ");
                // The sign-on time is UTC in the invariant culture's general format
                // (month/day/year, 24-hour time) and carries no zone marker.
                sonrq.Add(new XElement("DTCLIENT", DateTime.UtcNow.ToString(CultureInfo.InvariantCulture)));
                sonrq.Add(new XElement("ADMIN", _config.CodeAdministration));
                sonrq.Add(new XElement("APPID", _config.CodeApplication));
                sonrq.Add(new XElement("APPVER", _config.VersionApplication));
                signonMessage.Add(sonrq);
                root.Add(signonMessage);

                // Relation transactions come first in the document, ahead of the journal entries
                // that refer to them through sub_nr.
                XElement bookings = new XElement("EBUSMSGSRQ");
                foreach (XElement booking in BookingsRelations)
                {
                    bookings.Add(booking);
                }
                foreach (XElement booking in Bookings)
                {
                    bookings.Add(booking);
                }
                root.Add(bookings);

                xDoc.Add(root);


                // XDocument.ToString writes indented XML without an XML declaration, and
                // Encoding.UTF8.GetBytes adds no byte order mark.
                var xml = xDoc.ToString();

                returnValue.Bytes = Encoding.UTF8.GetBytes(xml);
            }
            catch (Exception e)
            {
                returnValue.Valid = false;
                returnValue.Errors.Add("Er is iets mis gegaan bij aanmaken van bestand");
            }


            return returnValue;
        }

        /// <summary>
        /// Records the booking's relation through CreateRelation, then appends its journal entry.
        /// The returned Result is always valid, so a failure here can only show up as an exception.
        /// </summary>
        protected override Task<Result> DoBookingService(Booking booking)
        {
            var result = new Result();
            result.Valid = true;

            // create relation node
            CreateRelation(booking.Relation);

            Bookings.Add(FileFormatBooking(booking));


            return Task.FromResult(result);
        }

        /// <summary>
        /// Must be called before the bookings it should apply to, because the value is copied into
        /// each entry when the entry is built, not when the file is made.
        /// </summary>
        public void SetPeriod(int? period)
        {
            Period = period;
        }


        #region booking_relation
        /// <summary>
        /// Purchase bookings use the creditor object code; every other type, Sales included, uses
        /// the debtor code.
        /// </summary>
        private XElement CreateBUSOBJRelation()
        {
            return new XElement("BUSOBJ",
                BookingType == BookingType.Purchase ? _config.ObjectCodeCreditor : _config.ObjectCodeDebitor);
        }
        /// <summary>
        /// Builds the relation row with ALLOWADD=YES. The relation code fills both recid, which
        /// CreateRelation searches on, and sub_nr, which journal entries refer to. The three po_
        /// elements are always empty, and a null property gives an empty element rather than being
        /// left out.
        /// </summary>
        private XElement CreateROWMODRQRelation(Relation relation)
        {
            var rowmodrq = new XElement("ROWMODRQ", new XAttribute("ALLOWADD", "YES"));

            rowmodrq.Add(new XElement("recid", relation.Code));
            rowmodrq.Add(new XElement("sub_nr", relation.Code));
            rowmodrq.Add(new XElement("src_code", relation.SearchCode)); // zoekcode
            rowmodrq.Add(new XElement("acct_name", relation.Name));
            rowmodrq.Add(new XElement("address1", relation.Street));
            rowmodrq.Add(new XElement("post_code", relation.ZipCode));
            rowmodrq.Add(new XElement("city", relation.City));
            rowmodrq.Add(new XElement("po_box"));
            rowmodrq.Add(new XElement("po_code"));
            rowmodrq.Add(new XElement("po_city"));
            rowmodrq.Add(new XElement("fax_bus", relation.Fax)); // fax
            rowmodrq.Add(new XElement("tel_bus", relation.Telephone)); // telefoon
            rowmodrq.Add(new XElement("mail_bus", relation.Email)); // mail
            rowmodrq.Add(new XElement("www_url", relation.WebsiteUrl)); // website
            rowmodrq.Add(new XElement("bank_acct", relation.BankAccount)); // bankrekening
            rowmodrq.Add(new XElement("vat_nr", relation.VatNumber)); // btw nummer
            // The collection account follows the same rule as the object code: creditor for
            // Purchase, debtor for any other type.
            rowmodrq.Add(new XElement("acct_nr",
                BookingType == BookingType.Purchase
                    ? _config.CollectionAccountCreditor
                    : _config.CollectionAccountDebtor));
            rowmodrq.Add(new XElement("coc_code", relation.Kvk)); //kvk-nummer
            rowmodrq.Add(new XElement("bnk_code1", relation.Bic)); //bic
            rowmodrq.Add(new XElement("iban_nr", relation.Iban)); //iban
            rowmodrq.Add(new XElement("disc_code", relation.PaymentTerm)); //betalingstermijn

            return rowmodrq;
        }
        /// <summary>
        /// Adds a relation transaction only when no entry in BookingsRelations has a recid equal to
        /// relation.Code, so repeated bookings for one relation write it once. A null code never
        /// matches, because an element's Value is never null. Since a matching code is never added
        /// a second time, SingleOrDefault never finds two matches.
        /// </summary>
        private void CreateRelation(Relation relation)
        {

            var bookRelation = BookingsRelations.Select(x => x.Element("ROWMODRQ"))
                .Select(x => x.Element("recid"))
                .SingleOrDefault(x => x.Value == relation.Code);

            if (bookRelation == null)
            {
                var busobjrq = new XElement("EBUSTRNRQ");
                busobjrq.Add(CreateTRNUID());
                busobjrq.Add(CreateBUSOBJRelation());
                busobjrq.Add(CreateROWMODRQRelation(relation));

                BookingsRelations.Add(busobjrq);
            }
        }
#endregion
        #region booking
        /// <summary>
        /// Builds one journal line per booking rule from the ledger, the booking's description, the
        /// VAT code and amount, and the net price. Numeric values set as XElement content are
        /// written through XmlConvert, independent of culture.
        /// </summary>
        private XElement CreateDJLINEBooking(BookingRule bookingRule, Booking booking)
        {
            var returnValue = new XElement("DJ_LINE");

            returnValue.Add(new XElement("acct_nr", bookingRule.Ledger));
            returnValue.Add(new XElement("trn_desc", booking.Description));
            returnValue.Add(new XElement("vat_code", bookingRule.Btw.Code));
            returnValue.Add(new XElement("amount", bookingRule.PriceExclusive.Value));
            returnValue.Add(new XElement("vat_amt", bookingRule.Btw.Price.Value));
            // "0.##" keeps at most two decimals and drops trailing zeros: 3 gives "3", 2.5 gives
            // "2.5", 1.234 gives "1.23". The decimal separator is a point, as in the other numbers.
            returnValue.Add(new XElement("trn_qty", string.Format(CultureInfo.InvariantCulture, "{0:0.##}", bookingRule.Amount.Value)));

            // When the rule has no weight, trn_wgt is left out entirely rather than written empty.
            if (bookingRule.Weight.HasValue)
            {
                returnValue.Add(new XElement("trn_wgt", bookingRule.Weight.Value));
            }


            return returnValue;
        }
        /// <summary>
        /// Builds the header of a journal entry. It holds the fixed .F. and FALSE flags, the period
        /// from SetPeriod, the transaction date, the description, the relation code that ties it to
        /// a relation row, the invoice number and the invoice total as tgt_bal. One DJ_LINE follows
        /// per rule, in rule order.
        /// </summary>
        private XElement CreateROWMODRQBooking(Booking booking)
        {
            var rowmodrq = new XElement("ROWMODRQ", new XAttribute("ALLOWADD", "YES"));
            rowmodrq.Add(new XElement("sys_val", ".F."));
            rowmodrq.Add(new XElement("period", Period)); 
            rowmodrq.Add(new XElement("trn_date", string.Format("{0:yyyy-MM-dd}", booking.TransactionDate.Value)));
            rowmodrq.Add(new XElement("gross_flg", "FALSE"));
            rowmodrq.Add(new XElement("hdr_desc", booking.Description));
            rowmodrq.Add(new XElement("sub_nr", booking.Relation.Code));
            rowmodrq.Add(new XElement("inv_nr", booking.InvoiceNumber));
            rowmodrq.Add(new XElement("tgt_bal", booking.InvoicePrice.Value));

            foreach (var bookingRule in booking.BookingRules)
            {
                rowmodrq.Add(CreateDJLINEBooking(bookingRule, booking));
            }

            return rowmodrq;
        }
        /// <summary>
        /// The journal code goes into the KEY attribute, and the journal-entry object code becomes
        /// the element text.
        /// </summary>
        private XElement CreateBUSOBJBooking(string bookcode)
        {
            return new XElement("BUSOBJ", new XAttribute("KEY", bookcode), _config.ObjectCodeJournalEntries);
        }
        /// <summary>
        /// Uses the same TRNUID, BUSOBJ, ROWMODRQ shape as a relation transaction, here carrying
        /// the journal entry.
        /// </summary>
        private XElement CreateBooking(Booking booking)
        {
            var busobjrq = new XElement("EBUSTRNRQ");
            busobjrq.Add(CreateTRNUID());
            busobjrq.Add(CreateBUSOBJBooking(booking.JournalCode));
            busobjrq.Add(CreateROWMODRQBooking(booking));

            return busobjrq;
        }


        #endregion

        #region trnuid
        /// <summary>
        /// The id is the current UTC tick count followed by an unpadded random number from 0 to
        /// 99999, so its length varies: ticks 1000 with random 42 give "100042", and with random 7
        /// give "10007".
        /// </summary>
        private XElement CreateTRNUID()
        {
            var random = Random.Next(0, 100000);
            return new XElement("TRNUID", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + random.ToString());
        }
        #endregion
    }

}
