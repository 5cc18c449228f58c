/*
 * Builds XML journal files and relation files for import. Each booking given to DoBookingService
 * becomes one head line for the relation followed by one line per booking rule, collected in
 * JournalRegelKoppen. CreateFile nests all of them under the single JOURNAALPOST, which the first
 * booking creates, and wraps that in KING_JOURNAAL/BOEKINGSGANGEN/BOEKINGSGANG. SetBookDate must
 * be called with a value before the first booking, because the posting date is taken from it at
 * that point. CreateRelationFile is separate from the booking flow and writes a debtor or creditor
 * list, depending on BookingType.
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
    class KingBusinessSoftwareFileService : BookingService, IFileService, IRelationService, IHasBookDate
    {
        /// <summary>
        /// Shared pieces for the booking being converted, set in CreateJOURNAALRegels and reused by
        /// every line of that booking. XContainer.Add clones an element that already has a parent,
        /// so each line gets its own copy.
        /// </summary>
        private XElement JR_VALUTACODE;
        private XElement JR_OMSCHRIJVING;
        private XElement JR_FACTUURNUMMER;
        private XElement JR_FACTUURDATUM;
        /// <summary>
        /// The one posting that holds every line of the file. It is created with the first
        /// booking's CustomerCard as journal code and the book date; later bookings reuse it, so
        /// their CustomerCard does not change it.
        /// </summary>
        private XElement JOURNAALPOST;

        private readonly List<XElement> JournalRegelKoppen = new List<XElement>();
        private DateTime? BookDate;

        /// <summary>
        /// With bookingService false, none of these checks are turned on.
        /// </summary>
        public KingBusinessSoftwareFileService(bool bookingService = true)
        {
            Name = SoftwareService.KingBusinessSoftware_XML_FileService;
            if (bookingService)
            {
                Validation.EnableCustomerCard();
                Validation.EnableDescription();
                Validation.EnableAmountBookingRule();
                Validation.EnableAmountBooking();
                Validation.EnableTransactionDate();
            }
        }
        protected List<XElement> FileFormatBooking(Booking booking)
        {
            return CreateJOURNAALRegels(booking);
        }

        /// <summary>
        /// If no booking was processed, JOURNAALPOST is still null, the Add below throws, and the
        /// result comes back invalid with the error message. No XML declaration is written here,
        /// and BG_OMSCHRIJVING and BG_DEFINITIEF stay empty.
        /// </summary>
        public FileResult CreateFile()
        {
            FileResult result = new FileResult();
            result.Valid = true;
            try
            {
                XNamespace xmlnsXsd = "http://www.w3.org/2001/XMLSchema";
                XNamespace xmlnsXsi = "http://www.w3.org/2001/XMLSchema-instance";

                switch (BookingType)
                {
                    case BookingType.Sales:
                        result.FileName = "KingBusiness-vk";
                        break;
                    case BookingType.Purchase:
                        result.FileName = "KingBusiness-ik";
                        break;
                }

                result.FileExtension = "xml";

                XDocument doc = new XDocument();
                XElement root = new XElement("KING_JOURNAAL");
                XElement boekingsgangen = new XElement("BOEKINGSGANGEN");
                XElement boekingsgang = new XElement("BOEKINGSGANG");
                XElement omschrijving = new XElement("BG_OMSCHRIJVING");
                XElement definitief = new XElement("BG_DEFINITIEF");
                XElement journaalposten = new XElement("JOURNAALPOSTEN");
                XElement journaalregels = new XElement("JOURNAALREGELS");
                foreach (var item in this.JournalRegelKoppen)
                {
                    journaalregels.Add(item);
                }
                // Lines of all bookings go into one JOURNAALREGELS of the single posting.
                this.JOURNAALPOST.Add(journaalregels);
                journaalposten.Add(this.JOURNAALPOST);
                boekingsgang.Add(omschrijving);
                boekingsgang.Add(definitief);
                boekingsgang.Add(journaalposten);
                boekingsgangen.Add(boekingsgang);
                root.Add(boekingsgangen);
                doc.Add(root);
                var body = doc.ToString();
                result.Bytes = Encoding.UTF8.GetBytes(body);
            }
            catch (Exception)
            {
                result.Valid = false;
                result.Errors.Add("Er is iets mis gegaan bij aanmaken van bestand");
            }

            return result;
        }

        /// <summary>
        /// Always returns a valid result. A missing book date or other required value throws from
        /// the conversion instead.
        /// </summary>
        protected override Task<Result> DoBookingService(Booking booking)
        {
            Result result = new Result();
            result.Valid = true;
            this.JournalRegelKoppen.AddRange(this.FileFormatBooking(booking));

            return Task.FromResult(result);
        }

        public void SetBookDate(DateTime? bookDate)
        {
            BookDate = bookDate;
        }

        private static XElement CreateJR_REKENINGNUMMER(string relationCode)
        {
            return new XElement("JR_REKENINGNUMMER", relationCode);
        }

        private static XElement CreateJP_BOEKDATUM(DateTime invoiceDate)
        {
            return new XElement("JP_BOEKDATUM", $"{invoiceDate:yyyy-MM-dd}");
        }

        private static XElement CreateJR_BOEKDATUM(DateTime invoiceDate)
        {
            return new XElement("JR_BOEKDATUM", $"{invoiceDate:yyyy-MM-dd}");
        }

        /// <summary>
        /// The head line side is DEB for sales and any other non-purchase type, and CRED for
        /// purchases. CreateJR_BOEKZIJDERegel and the VAT sub-account use the opposite side, so the
        /// relation line and the ledger lines sit on opposite sides.
        /// </summary>
        private static XElement CreateJR_BOEKZIJDEKopRegel(BookingType bookingtype)
        {
            var debitOrCredit = bookingtype == BookingType.Purchase ? "CRED" : "DEB";
            return new XElement("JR_BOEKZIJDE", debitOrCredit);
        }

        private static XElement CreateJR_BOEKZIJDERegel(BookingType bookingtype)
        {
            var debitOrCreditRegel = bookingtype == BookingType.Purchase ? "DEB" : "CRED";
            return new XElement("JR_BOEKZIJDE", debitOrCreditRegel);
        }

        private static XElement CreateJR_VALUTACODE()
        {
            return new XElement("JR_VALUTACODE", "EUR");
        }

        private static XElement CreateJR_VALUTABEDRAG(decimal price)
        {
            return new XElement("JR_VALUTABEDRAG", price);
        }

        private static XElement CreateJR_OMSCHRIJVING(string description)
        {
            return new XElement("JR_OMSCHRIJVING", description);
        }

        /// <summary>
        /// A null invoice number becomes an empty element instead of being left out.
        /// </summary>
        private static XElement CreateJR_FACTUURNUMMER(string invoiceNumber, BookingType type)
        {
            return new XElement("JR_FACTUURNUMMER", invoiceNumber ?? "");
        }

        private static XElement CreateJR_FACTUURDATUM(DateTime invoiceDate)
        {
            return new XElement("JR_FACTUURDATUM", $"{invoiceDate:yyyy-MM-dd}");
        }

        private static XElement CreateJR_AANTAL(decimal amount)
        {
            // Same format as the rule quantity: at most two decimals, trailing zeros dropped, with a
            // decimal point.
            return new XElement("JR_AANTAL",
                string.Format(CultureInfo.InvariantCulture, "{0:0.##}", amount));
        }

        /// <summary>
        /// VAT sub-account attached to a rule line: btw.Card is written as the VAT code and
        /// btw.Price as the amount, on the same side as the rule line.
        /// </summary>
        private XElement CreateHULPREKENING(Btw btw)
        {
            XElement hulprekening = new XElement("HULPREKENING");
            hulprekening.Add(new XElement("HULP_SOORT", "BTW"));
            hulprekening.Add(new XElement("HULP_BTWCODE", btw.Card));
            var debitOrCredit = base.BookingType == BookingType.Purchase ? "DEB" : "CRED";
            hulprekening.Add(new XElement("HULP_BOEKZIJDE", debitOrCredit));
            hulprekening.Add(new XElement("HULP_VALUTACODE", "EUR"));
            hulprekening.Add(new XElement("HULP_VALUTABEDRAG", btw.Price));
            return hulprekening;
        }

        /// <summary>
        /// Rule line: the ledger account, the side opposite the head line, PriceExclusive as
        /// amount, then the booking-wide description, invoice number and date, the rule quantity,
        /// and a VAT sub-account only when the rule has Btw. PriceExclusive and Amount must have
        /// values.
        /// </summary>
        private XElement CreateJOURNAALREGEL(BookingRule bookingRule)
        {
            XElement journaalregel = new XElement("JOURNAALREGEL");
            journaalregel.Add(CreateJR_REKENINGNUMMER(bookingRule.Ledger));
            journaalregel.Add(CreateJR_BOEKZIJDERegel(base.BookingType));
            journaalregel.Add(this.JR_VALUTACODE);

            journaalregel.Add(CreateJR_VALUTABEDRAG(bookingRule.PriceExclusive.Value));
            journaalregel.Add(this.JR_OMSCHRIJVING);
            journaalregel.Add(this.JR_FACTUURNUMMER);
            journaalregel.Add(this.JR_FACTUURDATUM);
            journaalregel.Add(CreateJR_AANTAL(bookingRule.Amount.Value));
            if (bookingRule.Btw != null)
            {
                journaalregel.Add(CreateHULPREKENING(bookingRule.Btw));
            }

            return journaalregel;
        }

        /// <summary>
        /// Head line on the relation's code, with the full InvoicePrice and the booking's Amount as
        /// quantity. For example, a sales invoice of 121.00 with one rule of 100.00 and VAT 21.00
        /// gives a DEB head line of 121.00 and a CRED rule line of 100.00 with a CRED VAT
        /// sub-account of 21.00.
        /// </summary>
        private XElement CreateJOURNAALREGELKop(Booking booking)
        {
            XElement journaalregel = new XElement("JOURNAALREGEL");
            journaalregel.Add(CreateJR_REKENINGNUMMER(booking.Relation.Code));
            journaalregel.Add(CreateJR_BOEKZIJDEKopRegel(base.BookingType));
            journaalregel.Add(this.JR_VALUTACODE);
            journaalregel.Add(CreateJR_VALUTABEDRAG(booking.InvoicePrice.Value));

            journaalregel.Add(this.JR_OMSCHRIJVING);
            journaalregel.Add(this.JR_FACTUURNUMMER);
            journaalregel.Add(this.JR_FACTUURDATUM);
            journaalregel.Add(CreateJR_AANTAL(booking.Amount.Value));
            return journaalregel;
        }

        /// <summary>
        /// Returns the head line first, then the rule lines in rule order. The shared fields are
        /// replaced for each booking before any of its lines are built, so lines do not pick up the
        /// previous booking's description or invoice data.
        /// </summary>
        private List<XElement> CreateJOURNAALRegels(Booking booking)
        {
            List<XElement> Kopjournaalregels = new List<XElement>();
            if (this.JOURNAALPOST == null)
            {
                this.JOURNAALPOST = new XElement("JOURNAALPOST");
                this.JOURNAALPOST.Add(new XElement("JP_DAGBOEKCODE", booking.CustomerCard));
                // BookDate.Value throws if SetBookDate was not called with a value before the
                // first booking.
                this.JOURNAALPOST.Add(CreateJP_BOEKDATUM(this.BookDate.Value));
            }
            this.JR_VALUTACODE = CreateJR_VALUTACODE();
            this.JR_OMSCHRIJVING = CreateJR_OMSCHRIJVING(booking.Description);
            this.JR_FACTUURNUMMER = CreateJR_FACTUURNUMMER(booking.InvoiceNumber, base.BookingType);
            // Sales use the invoice date; every other type uses the transaction date.
            this.JR_FACTUURDATUM = CreateJR_FACTUURDATUM(base.BookingType == BookingType.Sales ? booking.InvoiceDate.Value : booking.TransactionDate.Value);

            Kopjournaalregels.Add(this.CreateJOURNAALREGELKop(booking));
            foreach (var item in booking.BookingRules)
            {
                Kopjournaalregels.Add(this.CreateJOURNAALREGEL(item));
            }

            return Kopjournaalregels;
        }

        //RELATIE BESTAND
        public Task<FileResult> CreateRelationFile(List<Relation> relations)
        {
            // Builds the whole file synchronously and returns a completed task. Only Sales and
            // Purchase set a file name.
            FileResult result = new FileResult();
            result.Valid = true;
            result.FileExtension = "xml";
            switch (BookingType)
            {
                case BookingType.Sales:
                    result.FileName = "KingBusiness-deb";
                    break;
                case BookingType.Purchase:
                    result.FileName = "KingBusiness-cred";
                    break;
            }
            try
            {
                XDocument doc = new XDocument();
                doc.Declaration = new XDeclaration("1.0", "utf-8", null);
                // Sales produce KING_DEBITEUREN/DEBITEUREN/DEBITEUR; every other type, purchases
                // included, produces the creditor names.
                XElement kingcred = BookingType == BookingType.Sales ? new XElement("KING_DEBITEUREN") : new XElement("KING_CREDITEUREN");
                XElement cred = BookingType == BookingType.Sales ? new XElement("DEBITEUREN") : new XElement("CREDITEUREN");

                foreach (Relation relation in relations)
                {
                    XElement cre = BookingType == BookingType.Sales ? new XElement("DEBITEUR") : new XElement("CREDITEUR");
                    cre.Add(new XElement("NAW_NUMMER", relation.Code));
                    cre.Add(new XElement("NAW_ZOEKCODE", relation.SearchCode));
                    cre.Add(new XElement("NAW_BETALINGSCONDITIE", 1));
                    cre.Add(new XElement("NAW_VALUTACODE", "Eur"));
                    cre.Add(new XElement("NAW_BTWCODE", 1));
                    cre.Add(new XElement("NAW_TAALCODE", "N"));
                    // The VAT number element is written only when one is present, with dots
                    // removed, e.g. "NL.123" becomes "NL123".
                    if (!String.IsNullOrEmpty(relation.VatNumber))
                    {
                        cre.Add(new XElement("NAW_BTWNUMMER", relation.VatNumber.Replace(".", string.Empty)));
                    }
                    XElement ADRESVEST = new XElement("NAW_VESTIGINGADRES");
                    ADRESVEST.Add(new XElement("ADR_NAAM1", relation.Name));
                    ADRESVEST.Add(new XElement("ADR_STRAAT", relation.Street));
                    ADRESVEST.Add(new XElement("ADR_HUISNUMMER", relation.HouseNumber));
                    ADRESVEST.Add(new XElement("ADR_POSTCODE", relation.ZipCode));
                    ADRESVEST.Add(new XElement("ADR_WOONPLAATS", relation.City));
                    ADRESVEST.Add(new XElement("ADR_LAND", relation.Country));
                    ADRESVEST.Add(new XElement("ADR_EMAIL", relation.Email));
                    ADRESVEST.Add(new XElement("ADR_TELEFOON", relation.Telephone));
                    ADRESVEST.Add(new XElement("ADR_TELEFAX", relation.Fax));
                    cre.Add(ADRESVEST);
                    cred.Add(cre);
                }
                kingcred.Add(cred);
                doc.Add(kingcred);
                // XDocument.ToString leaves out the declaration, so the declaration set above is
                // written in front by hand, giving version 1.0 with utf-8 encoding.
                var file = doc.Declaration + "\r\n" + doc.ToString();
                result.Bytes = Encoding.UTF8.GetBytes(file);
            }
            catch (Exception)
            {
                // Any failure inside the try, such as a null relations list, ends in an invalid
                // result instead of an exception.
                result.Valid = false;
                result.Errors.Add("Er is iets fout gegaan bij aanmaken van klantenbestand");
            }
            return Task.FromResult(result);
        }
    }
}
