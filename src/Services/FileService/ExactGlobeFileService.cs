/*
 * Collects bookings and turns them into one XML document of general-ledger entries. Each booking
 * passed to DoBookingService is converted at once by CreateGLEntry into a GLEntry element and kept
 * in Bookings. CreateFile later wraps all kept entries in eExact/GLEntries and returns them as
 * UTF-8 bytes. While a booking is converted, the pieces of each line are stored in the private
 * XElement properties, and CreateFinEntryLine builds one FinEntryLine from whatever they hold at
 * that moment, so they must be filled before each call. SetPeriod must be called before the
 * bookings it should apply to, because the period is read during conversion and not in CreateFile.
 */
using AccountancyBookingLibrary.Entities;
using AccountancyBookingLibrary.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AccountancyBookingLibrary.Services.FileService
{
    class ExactGlobeFileService : BookingService, IFileService, IHasPeriod
    {
        /// <summary>
        /// When true, each entry line also gets a Costcenter built from the rule's project code and
        /// description.
        /// </summary>
        private readonly bool ExportByProjectRace;
        /// <summary>
        /// Converted GLEntry elements, in the order the bookings arrived; CreateFile reads them.
        /// </summary>
        private readonly List<XElement> Bookings = new List<XElement>();
        private int? Period;

        /// <summary>
        /// Working slots for the booking and rule being converted. CreateGLEntry sets Date,
        /// FinYear, FinPeriod, the relation element and FinReferences once per booking, and the
        /// rest once per rule.
        /// </summary>
        private XElement Date { get; set; }
        private XElement FinYear { get; set; }
        private XElement FinPeriod { get; set; }
        private XElement GlAccount { get; set; }
        private XElement Debtor { get; set; }
        private XElement Creditor { get; set; }
        private XElement FinReferences { get; set; }
        private XElement Quantity { get; set; }
        private XElement Amount { get; set; }
        private XElement Costcenter { get; set; }

        public ExactGlobeFileService(bool exportByProjectRace)
        {
            Name = SoftwareService.ExactGlobe_XML_FileService;
            this.ExportByProjectRace = exportByProjectRace;
            // Turns on these checks of the inherited Validation object for this export.
            Validation.EnableJournalCode();
            Validation.EnableAmountBookingRule();
            Validation.EnableDescription();
            Validation.EnableCustomerCard();
        }

        private XElement FileFormatBooking(Booking booking)
        {
            return CreateGLEntry(booking);
        }

        /// <summary>
        /// Only Sales and Purchase set a file name. Any exception while building is caught and
        /// returned as an invalid result with an error message instead of being thrown.
        /// </summary>
        public FileResult CreateFile()
        {
            FileResult result = new FileResult();
            result.Valid = true;
            try
            {
                switch (BookingType)
                {
                    case BookingType.Sales:
                        result.FileName = "ExactGlobeVk";
                        break;
                    case BookingType.Purchase:
                        result.FileName = "ExactGlobeIk";
                        break;
                }

                result.FileExtension = "xml";

                XNamespace xmlnsXsd = "http://www.w3.org/2001/XMLSchema";
                XNamespace xmlnsXsi = "http://www.w3.org/2001/XMLSchema-instance";
                XDocument doc = new XDocument();
                doc.Declaration = new XDeclaration("1.0", "utf-8", null);
                // The root element carries only the xsi and xsd namespace declarations; the
                // entries themselves are in no namespace.
                XElement xmlFile = new XElement("eExact",
                    new XAttribute(XNamespace.Xmlns + "xsi", xmlnsXsi),
                    new XAttribute(XNamespace.Xmlns + "xsd", xmlnsXsd));


                XElement lines = new XElement("GLEntries");
                foreach (var item in this.Bookings)
                {
                    lines.Add(item);
                }
                xmlFile.Add(lines);
                doc.Add(xmlFile);
                // XDocument.ToString leaves out the declaration, so a version-only header is
                // written by hand in front of the body.
                var header = "<?xml version=\"1.0\"?>\r\n";
                var body = doc.ToString();
                result.Bytes = Encoding.UTF8.GetBytes(header + body);
            }
            catch (Exception)
            {
                result.Valid = false;
                result.Errors.Add("Er is iets mis gegaan bij aanmaken van bestand");
            }
            return result;
        }

        /// <summary>
        /// The returned result is always valid. A missing required value in the booking throws from
        /// CreateGLEntry instead of being reported here.
        /// </summary>
        protected override Task<Result> DoBookingService(Booking booking)
        {
            Result result = new Result();
            result.Valid = true;
            this.Bookings.Add(this.FileFormatBooking(booking));

            return Task.FromResult(result);
        }

        public void SetPeriod(int? period)
        {
            Period = period;
        }

        private static XElement CreateDate(DateTime invoiceDate)
        {
            return new XElement("Date", $"{invoiceDate:yyyy-MM-dd}");
        }

        private static XElement CreateFinYear(DateTime invoiceDate)
        {
            return new XElement("FinYear",
                new XAttribute("number", invoiceDate.Year.ToString()));
        }

        private static XElement CreateFinPeriod(int? period)
        {
            return new XElement("FinPeriod",
                period.HasValue ? new XAttribute("number", period) : null);
        }

        private static XElement CreateFinReferences(string invoiceNumber)
        {
            XElement finReferences = new XElement("FinReferences");
            finReferences.Add(new XElement("YourRef", invoiceNumber));

            return finReferences;
        }

        private static XElement CreateGLAccount(string ledger, string description)
        {
            XElement glAccount = new XElement("GLAccount",
                new XAttribute("code", ledger));
            glAccount.Add(new XElement("Description", description));

            return glAccount;
        }

        private static XElement CreateQuantity(decimal amount)
        {
            // At most two decimals, with trailing zeros dropped and a decimal point, e.g. 2.50
            // becomes "2.5".
            return new XElement("Quantity", amount.ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Puts the absolute value on one side and "0.00" on the other, with the filled side first.
        /// For example, 121.00 gives Debit 121.00 then Credit 0.00, and -121.00 gives Credit 121.00
        /// then Debit 0.00. Zero counts as debit. Currency is fixed to EUR, and the VAT code
        /// follows the amounts.
        /// </summary>
        private static XElement CreateAmountWithCheck(decimal price, string btwCode)
        {
            XElement credit = new XElement("Credit");
            XElement debit = new XElement("Debit");
            XElement amount = new XElement("Amount");
            amount.Add(new XElement("Currency",
                new XAttribute("code", "EUR")));
            if (price < 0)
            {
                credit.Add(Math.Abs(price));
                debit.Add("0.00");
                amount.Add(credit);
                amount.Add(debit);
            }
            else
            {
                debit.Add(Math.Abs(price));
                credit.Add("0.00");
                amount.Add(debit);
                amount.Add(credit);
            }

            amount.Add(new XElement("VAT",
                new XAttribute("code", btwCode)));
            return amount;
        }

        private static XElement CreateCostcenter(string code, string description)
        {
            XElement costcenter = new XElement("Costcenter",
                new XAttribute("code", code));
            costcenter.Add(new XElement("Description", description));

            return costcenter;
        }

        private XElement CreateJournal(string journalCode, string description, string ledger)
        {
            // Purchase journals get type I; every other booking type gets V.
            var type = this.BookingType == BookingType.Purchase ? "I" : "V";
            XElement journal = new XElement("Journal",
                new XAttribute("code", journalCode),
                new XAttribute("type", type));
            journal.Add(CreateGLAccount(ledger, description));
            return journal;
        }

        private static XElement CreateDebtor(string relationCode, string relationName)
        {
            XElement debtor = new XElement("Debtor",
                new XAttribute("code", relationCode),
                new XAttribute("number", relationCode));

            debtor.Add(new XElement("Name", relationName));
            return debtor;
        }

        private static XElement CreateCreditor(string relationCode, string relationName)
        {
            XElement creditor = new XElement("Creditor",
                new XAttribute("code", relationCode),
                new XAttribute("number", relationCode));

            creditor.Add(new XElement("Name", relationName));
            return creditor;
        }

        /// <summary>
        /// number is the 1-based position of the rule within its booking. XContainer.Add clones an
        /// element that already has a parent, so the same stored element can be placed in every
        /// line of a booking.
        /// </summary>
        private XElement CreateFinEntryLine(int number)
        {
            XElement finEntryLine = new XElement("FinEntryLine",
                new XAttribute("number", number));
            finEntryLine.Add(this.Date);
            finEntryLine.Add(this.FinYear);
            finEntryLine.Add(this.FinPeriod);
            finEntryLine.Add(this.GlAccount);
            // Purchase lines carry the Creditor and all other types the Debtor, matching the
            // element CreateGLEntry filled.
            finEntryLine.Add(BookingType == BookingType.Purchase ? this.Creditor : this.Debtor);
            if (this.ExportByProjectRace)
                finEntryLine.Add(this.Costcenter);
            finEntryLine.Add(this.Quantity);
            finEntryLine.Add(this.Amount);
            finEntryLine.Add(this.FinReferences);
            return finEntryLine;
        }

        /// <summary>
        /// Builds one GLEntry for a booking: a Journal header whose GLAccount uses the booking's
        /// CustomerCard as its code, then one FinEntryLine per booking rule. InvoiceDate must have
        /// a value, and so must PriceExclusive, Btw.Price and Amount for each rule, or Value
        /// throws.
        /// </summary>
        private XElement CreateGLEntry(Booking booking)
        {
            XElement entry = new XElement("GLEntry");
            XElement journal = CreateJournal(booking.JournalCode, booking.Description, booking.CustomerCard);
            entry.Add(journal);
            this.Date = CreateDate(booking.InvoiceDate.Value);
            this.FinYear = CreateFinYear(booking.InvoiceDate.Value);
            // Period comes from SetPeriod and is shared by all bookings; when null the number
            // attribute is left out.
            this.FinPeriod = CreateFinPeriod(Period);
            if (BookingType == BookingType.Purchase)
            {
                this.Creditor = CreateCreditor(booking.Relation.Code, booking.Relation.Name);
            }
            else
            {
                this.Debtor = CreateDebtor(booking.Relation.Code, booking.Relation.Name);
            }
            this.FinReferences = CreateFinReferences(booking.InvoiceNumber);

            for (int i = 0; i < booking.BookingRules.Count; i++)
            {
                this.GlAccount = CreateGLAccount(booking.BookingRules[i].Ledger, booking.Description);
                // Gross amount of the rule, e.g. 100.00 exclusive plus 21.00 VAT gives 121.00; its
                // sign then picks debit or credit.
                decimal bedrag = booking.BookingRules[i].PriceExclusive.Value + booking.BookingRules[i].Btw.Price.Value;
                this.Amount = CreateAmountWithCheck(bedrag, booking.BookingRules[i].Btw.Code);
                this.Quantity = CreateQuantity(booking.BookingRules[i].Amount.Value);
                if (this.ExportByProjectRace)
                {
                    // Costcenter is refreshed only when the flag is set, which is also the only
                    // case in which CreateFinEntryLine reads it.
                    this.Costcenter = CreateCostcenter(booking.BookingRules[i].ProjectCode, booking.BookingRules[i].ProjectDescription);
                }

                entry.Add(CreateFinEntryLine(i + 1));
            }
            return entry;
        }
    }
}
